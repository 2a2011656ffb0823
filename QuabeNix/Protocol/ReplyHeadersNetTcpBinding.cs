using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace QuabeNix.Protocol
{

// Mono's WCF client never sets OperationContext.IncomingMessage on a reply, so after a call made inside an
// OperationContextScope, OperationContext.Current.IncomingMessageHeaders is null. This binding adds (on Mono only)
// a pass-through element on top of the channel stack that fills it in whenever a reply comes out of the channel.
public class ReplyHeadersNetTcpBinding : NetTcpBinding
{
    public override BindingElementCollection CreateBindingElements()
    {
        var c = base.CreateBindingElements();
        if (Type.GetType("Mono.Runtime") != null) c.Insert(0, new ReplyHeadersElement());
        return c;
    }

    class ReplyHeadersElement : BindingElement
    {
        public override BindingElement Clone() => this;
        public override T GetProperty<T>(BindingContext ctx) => ctx.GetInnerProperty<T>();
        public override bool CanBuildChannelFactory<T>(BindingContext ctx) => ctx.CanBuildInnerChannelFactory<T>();
        public override IChannelFactory<T> BuildChannelFactory<T>(BindingContext ctx) =>
            (IChannelFactory<T>)new Proxy(ctx.BuildInnerChannelFactory<T>(), typeof(IChannelFactory<T>)).GetTransparentProxy();
    }

    // Forwards every call to the real factory/channel; wraps channels it creates; a Message coming back is a reply.
    class Proxy : RealProxy, IRemotingTypeInfo
    {
        static readonly PropertyInfo IncomingMessage = typeof(OperationContext).GetProperty("IncomingMessage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        readonly object target;
        public Proxy(object target, Type type) : base(type) { this.target = target; }
        public string TypeName { get => target.GetType().FullName; set { } }
        public bool CanCastTo(Type t, object o) => t.IsInstanceOfType(target);

        public override IMessage Invoke(IMessage m)
        {
            var call = (IMethodCallMessage)m;
            var args = call.Args;
            object ret;
            try { ret = call.MethodBase.Invoke(target, args); }
            catch (TargetInvocationException e) { return new ReturnMessage(e.InnerException, call); }
            if (ret is IChannel && call.MethodName == "CreateChannel") ret = new Proxy(ret, ((MethodInfo)call.MethodBase).ReturnType).GetTransparentProxy();
            SetReply(ret as Message);                                                      // Receive, Request, End*
            var ps = call.MethodBase.GetParameters();
            for (int i = 0; i < ps.Length; i++) if (ps[i].IsOut) SetReply(args[i] as Message);  // TryReceive
            return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
        }

        static void SetReply(Message reply)   // same as the IClientMessageInspector version
        {
            var oc = OperationContext.Current;
            if (reply == null || oc == null || oc.IncomingMessageHeaders != null) return;
            var copy = Message.CreateMessage(reply.Version, reply.Headers.Action);
            for (int i = 0; i < reply.Headers.Count; i++)
                if (copy.Headers.FindHeader(reply.Headers[i].Name, reply.Headers[i].Namespace) < 0) copy.Headers.CopyHeaderFrom(reply.Headers, i);
            IncomingMessage.SetValue(oc, copy);
        }
    }
}
}
