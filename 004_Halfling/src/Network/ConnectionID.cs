using System;
using Halfling.Serialization;

namespace Halfling.Network
{
	/// <summary>
	/// Represents a unique identification for a connection, which is a combination of the MessengerID and the connecting party's SessionID.
	/// </summary>
	[SerializeContent(Explicit = true)]
	public partial struct ConnectionID
	{
		/// <summary>
		/// Initializes an instance of <see cref="ConnectionID"/> with the specified messenger ID and session ID.
		/// </summary>
		/// <param name="messengerID">The unique identifier of the messenger associated with this connection ID.</param>
		/// <param name="sessionID">The connection's unique identifier.</param>
		public ConnectionID(int messengerID, short sessionID)
		{
			// MessengerID and SessionID are assigned only here in the shown code, so a default
			// instance holds zero for both.
			MessengerID = messengerID;
			SessionID = sessionID;
		}

		/// <summary>
		/// Determines whether the specified object is equal to this <see cref="ConnectionID"/>.
		/// </summary>
		/// <param name="obj">The object to compare with this <see cref="ConnectionID"/>.</param>
		/// <returns>TRUE if the specified object is a <see cref="ConnectionID"/> and is equal to the current <see cref="ConnectionID"/>.</returns>
		public override bool Equals(object obj)
		{
			// The pattern match unboxes only a ConnectionID, so null and any other type yield
			// false without throwing.
			return obj is ConnectionID cid && Equals(cid);
		}

		/// <summary>
		/// Determines whether the specified <see cref="ConnectionID" /> is equal to this <see cref="ConnectionID" />.
		/// </summary>
		/// <param name="cid">The <see cref="ConnectionID" /> to compare with this <see cref="ConnectionID" />.</param>
		/// <returns>TRUE if the specified <see cref="ConnectionID" /> is equal to this <see cref="ConnectionID" />.</returns>
		public bool Equals(ConnectionID cid)
		{
			// Equality uses both fields, the same ones used by GetHashCode and CompareTo. Any
			// field added later must be added to all three.
			return (MessengerID == cid.MessengerID)
				&& (SessionID == cid.SessionID);
		}

		/// <summary>
		/// Returns the hash code for this <see cref="ConnectionID"/>
		/// </summary>
		/// <returns>32-bit hash code for this <see cref="ConnectionID"/> object.</returns>
		public override int GetHashCode()
		{
			// Mixing the fields with a seed and multiplier, instead of XOR, keeps (a, b) and (b,
			// a) from colliding. It also stops equal fields from cancelling to zero. For example,
			// (1, 2) gives (17*23+1)*23+2 = 9018.
			int hashCode = 17;
			// Arithmetic is unchecked by default, so the running product may wrap past int range
			// without throwing. Equal IDs still always produce equal hashes, which keeps this
			// consistent with Equals.
			hashCode = hashCode * 23 + MessengerID.GetHashCode();
			hashCode = hashCode * 23 + SessionID.GetHashCode();
			return hashCode;
		}

		/// <summary>
		/// Performs a comparison of this <see cref="ConnectionID" />'s MessengerID and SessionID with the specified <see cref="ConnectionID" />'s MessengerID and SessionID.
		/// </summary>
		/// <param name="cid">The <see cref="ConnectionID" /> to compare.</param>
		/// <returns>Less than 0 if this <see cref="ConnectionID" />'s MessengerID and SessionID is less than the specified <see cref="ConnectionID" />'s MessengerID and SessionID.
		/// Greater than 0 if this <see cref="ConnectionID" />'s MessengerID and SessionID is greater than the specified <see cref="ConnectionID" />'s MessengerID and SessionID.
		/// 0 if this <see cref="ConnectionID" />'s MessengerID and SessionID is equal to the specified <see cref="ConnectionID" />'s MessengerID and SessionID.</returns>
		public int CompareTo(ConnectionID cid)
		{
			int result = MessengerID.CompareTo(cid.MessengerID);

			// Messenger ID is the primary key and session ID breaks ties only, so IDs sort grouped
			// by messenger. For example, (1, 500) sorts before (2, 0).
			return result != 0 ? result : SessionID.CompareTo(cid.SessionID);
		}

		/// <summary>
		/// Returns a <see cref="string" /> that represents this <see cref="ConnectionID" />.
		/// </summary>
		/// <returns>A <see cref="string" /> that represents this <see cref="ConnectionID" />.</returns>
		public override string ToString()
		{
			// The doubled braces emit literal braces around the text, for example
			// {MessengerID=3,SessionID=7}.
			return $"{{MessengerID={MessengerID},SessionID={SessionID}}}";
		}

		/// <summary>
		/// Determines whether two specified <see cref="ConnectionID">ConnectionIDs</see> are the same.
		/// </summary>
		/// <param name="cid1">The first <see cref="ConnectionID"/> to compare.</param>
		/// <param name="cid2">The second <see cref="ConnectionID"/> to compare.</param>
		/// <returns>TRUE if <paramref name="cid1"/> is equal to <paramref name="cid2"/>, else FALSE.</returns>
		public static bool operator ==(ConnectionID cid1, ConnectionID cid2) => cid1.Equals(cid2);

		/// <summary>
		/// Determines whether two specified <see cref="ConnectionID">ConnectionIDs</see> are different.
		/// </summary>
		/// <param name="cid1">The first <see cref="ConnectionID"/> to compare.</param>
		/// <param name="cid2">The second <see cref="ConnectionID"/> to compare.</param>
		/// <returns>TRUE if <paramref name="cid1"/> is not equal to <paramref name="cid2"/>, else FALSE.</returns>
		public static bool operator !=(ConnectionID cid1, ConnectionID cid2) => !cid1.Equals(cid2);

		/// <summary>
		/// The ID of the messenger associated with this connection ID.
		/// </summary>
		[Serialize]
		public readonly int MessengerID;

		/// <summary>
		/// The connection's unique identifier within its messenger.
		/// </summary>
		[Serialize]
		public readonly short SessionID;
	}
}
