/*
 * Abstract connection base that derives its base MessengerID from a ConnectionID.
 */
using System;
using Halfling.Serialization;

namespace Halfling.Network
{
	public abstract class LocalConnection : Connection
	{
		/// <summary>
		/// Casts id.MessengerID to ulong to build that MessengerID.
		/// </summary>
		protected LocalConnection(ConnectionID id, Messenger localMessenger) : base(new MessengerID((ulong)id.MessengerID), localMessenger)
		{
		}
	}
}
