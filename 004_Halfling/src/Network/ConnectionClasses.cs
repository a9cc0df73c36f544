using System;
using Halfling.Serialization;
using Halfling.Messaging;

namespace Halfling.Network
{
	[SerializeContent(Explicit=true)]
	public partial struct ConnectionID
	{
		public ConnectionID(int messengerID, short sessionID)
		{
			MessengerID = messengerID;
			SessionID = sessionID;
		}

		public override bool Equals(object obj)
		{
			// Boxed values of any other type, or null, compare unequal.
			return (((obj is ConnectionID)) && (Equals((ConnectionID) (obj))));
		}
		public bool Equals(ConnectionID cid)
		{
			return (((MessengerID == cid.MessengerID)) && ((SessionID == cid.SessionID)));
		}
		public override int GetHashCode()
		{
			// Hash seeds 17 and folds each field with multiplier 23, so equal IDs (same
			// MessengerID and SessionID) always hash alike, as Equals requires.
			int hash = 17;
			hash = ((23*(hash)) + MessengerID.GetHashCode());
			hash = ((23*(hash)) + SessionID.GetHashCode());

			return hash;
		}

		/// <summary>
		/// Orders by MessengerID first, then SessionID, giving a total order consistent with
		/// Equals.
		/// </summary>
		public int CompareTo(ConnectionID cid)
		{
			int comp = MessengerID.CompareTo(cid.MessengerID);
			
			if (comp == 0)
				// If the messenger ids are equal then compare the session ids
				return SessionID.CompareTo(cid.SessionID);
			else
				return comp;
		}

		public override string ToString()
		{
			// Doubled braces emit literal braces, e.g. "{MessengerID=3,SessionID=1}".
			return String.Format("{{MessengerID={0},SessionID={1}}}",MessengerID,SessionID);
		}

		public static bool operator==(ConnectionID cid1, ConnectionID cid2)
		{
			return cid1.Equals(cid2);
		}
		public static bool operator!=(ConnectionID cid1, ConnectionID cid2)
		{
			return (cid1.Equals(cid2) == false);
		}
	}

	public abstract class LocalConnection : Connection
	{
		protected LocalConnection(ConnectionID id, Messenger localMessenger) : base(id, localMessenger)
		{
		}
	}
}
