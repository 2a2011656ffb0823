/*
 * Disposable client contract that sends one agent message and returns the reply.
 */
using System;
using System.ServiceModel;

using QuabeNix.Data;
using QuabeNix.AllaLia;

namespace QuabeNix.ZALVOTOInventory
{
	interface IAgentClient
		: IDisposable
	{
		IAgentMessage SendMessage(IAgentMessage message);
	}
}
