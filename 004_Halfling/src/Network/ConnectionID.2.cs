using Halfling.Serialization;
using System;
using System.Net.Sockets;

namespace Halfling.Network
{
    /// <summary>
    /// Identifier for a Connection that is stable across multiple sessions
    /// </summary>
    [SerializeContent(Explicit = true)]
    public partial struct ConnectionID
    {
        /// <summary>
        /// Construct the connection identifier
        /// </summary>
        /// <param name="messengerID">ID of the Messenger on which the Connection was established</param>
        /// <param name="sessionID">Identifier of the session during which the Connection was established</param>
        public ConnectionID(int messengerID, short sessionID)
        {
            MessengerID = messengerID;
            SessionID = sessionID;
        }

        /// <summary>
        /// Check if the specified object is an identical Connection ID
        /// </summary>
        /// <param name="obj">The object to compare</param>
        public override bool Equals(object obj)
        {
            // A boxed ConnectionID unboxes to itself; any other object or null falls back to
            // default, so the type check on the next line is what makes non-ConnectionID objects
            // compare unequal.
            ConnectionID cid = obj as ConnectionID? ?? default(ConnectionID);
            return obj is ConnectionID && Equals(cid);
        }

        /// <summary>
        /// Check if the specified Connection ID is identical
        /// </summary>
        /// <param name="cid">The Connection ID to compare</param>
        public bool Equals(ConnectionID cid)
        {
            return MessengerID == cid.MessengerID &&
                   SessionID == cid.SessionID;
        }

        /// <summary>
        /// Get a hash for the Connection ID
        /// </summary>
        /// <returns>Hash</returns>
        public override int GetHashCode()
        {
            // Equal IDs give equal hashes because both fields used by Equals feed the hash;
            // overflow wraps silently in the default unchecked context.
            var hashCode = 17;
            hashCode = hashCode * 23 + MessengerID.GetHashCode();
            hashCode = hashCode * 23 + SessionID.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// Compare against another Connection ID
        /// This is used internally to provide strong ordering to Connections
        /// </summary>
        public int CompareTo(ConnectionID cid)
        {
            // MessengerID is compared first, so IDs sort by messenger and only ties fall through
            // to SessionID; (1,5) sorts before (2,0).
            int result = MessengerID.CompareTo(cid.MessengerID);
            if (result != 0)
                return result;
            return SessionID.CompareTo(cid.SessionID);
        }

        /// <summary>
        /// Convert to a string representation
        /// </summary>
        /// <returns>String representation</returns>
        public override string ToString()
        {
            // Doubled braces emit literal braces, giving text such as {MessengerID=3,SessionID=7}.
            return $"{{MessengerID={MessengerID},SessionID={SessionID}}}";
        }

        /// <summary>
        /// Check if two Connection IDs are identical
        /// </summary>
        public static bool operator ==(ConnectionID cid1, ConnectionID cid2)
        {
            // Delegates to Equals so the operators always agree with Equals and GetHashCode.
            return cid1.Equals(cid2);
        }

        /// <summary>
        /// Check if two Connection IDs are different
        /// </summary>
        public static bool operator !=(ConnectionID cid1, ConnectionID cid2)
        {
            return !cid1.Equals(cid2);
        }
    }
}
