using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace QuabeNix.Protocol
{
	/// <summary>
	/// A net.tcp binding whose replies reach OperationContext.Current.IncomingMessageHeaders after a call made inside an
	/// OperationContextScope. Mono's client never sets them; on Mono a pass-through element on top of the channel stack
	/// fills them in whenever a reply comes out of the channel.
	/// </summary>
	public class ReplyHeadersNetTcpBinding : NetTcpBinding
	{
		public override BindingElementCollection CreateBindingElements()
		{
			var elements = base.CreateBindingElements();
			if(Type.GetType("Mono.Runtime") != null)
				elements.Insert(0, new ReplyHeadersElement());
			return elements;
		}

		class ReplyHeadersElement : BindingElement
		{
			public override BindingElement Clone() => this;

			public override T GetProperty<T>(BindingContext context) => context.GetInnerProperty<T>();

			public override bool CanBuildChannelFactory<T>(BindingContext context) => context.CanBuildInnerChannelFactory<T>();

			public override IChannelFactory<T> BuildChannelFactory<T>(BindingContext context)
			{
				return (IChannelFactory<T>)new Proxy(context.BuildInnerChannelFactory<T>(), typeof(IChannelFactory<T>)).GetTransparentProxy();
			}
		}

		/// <summary>
		/// Forwards every call to the real factory or channel, and wraps the channels that it creates; a message that
		/// comes back is a reply.
		/// </summary>
		class Proxy : RealProxy, IRemotingTypeInfo
		{
			static readonly PropertyInfo IncomingMessage = typeof(OperationContext).GetProperty("IncomingMessage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			readonly object Target;

			public Proxy(object target, Type type)
				: base(type)
			{
				this.Target = target;
			}

			public string TypeName
			{
				get => this.Target.GetType().FullName;
				set { }
			}

			public bool CanCastTo(Type type, object value) => type.IsInstanceOfType(this.Target);

			public override IMessage Invoke(IMessage message)
			{
				var call = (IMethodCallMessage)message;
				var arguments = call.Args;
				object result;
				try
				{
					result = call.MethodBase.Invoke(this.Target, arguments);
				}
				catch(TargetInvocationException error)
				{
					return new ReturnMessage(error.InnerException, call);
				}
				if(result is IChannel && call.MethodName == "CreateChannel")
					result = new Proxy(result, ((MethodInfo)call.MethodBase).ReturnType).GetTransparentProxy();
				// Receive, Request and End* return the reply; TryReceive gives it in an out parameter.
				SetReply(result as Message);
				var parameters = call.MethodBase.GetParameters();
				for(int index = 0; index < parameters.Length; index++)
				{
					if(parameters[index].IsOut)
						SetReply(arguments[index] as Message);
				}
				return new ReturnMessage(result, arguments, arguments.Length, call.LogicalCallContext, call);
			}

			/// <summary>
			/// Gives the current operation context a copy of the reply's headers, unless it has headers already.
			/// </summary>
			static void SetReply(Message reply)
			{
				var context = OperationContext.Current;
				if(reply == null || context == null || context.IncomingMessageHeaders != null)
					return;
				var copy = Message.CreateMessage(reply.Version, reply.Headers.Action);
				for(int index = 0; index < reply.Headers.Count; index++)
				{
					if(copy.Headers.FindHeader(reply.Headers[index].Name, reply.Headers[index].Namespace) < 0)
						copy.Headers.CopyHeaderFrom(reply.Headers, index);
				}
				IncomingMessage.SetValue(context, copy);
			}
		}
	}
}
