using System;
using Halfling.Serialization;
using Halfling.Messaging;

namespace Halfling.Network
{
	public abstract class LocalConnection : Connection
	{
		protected LocalConnection(ConnectionID id, Messenger localMessenger) : base(id, localMessenger)
		{
		}
	}
}
