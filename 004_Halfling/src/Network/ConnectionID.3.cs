using System;
using Halfling.Serialization;

namespace Halfling.Network
{
  [SerializeContent(Explicit = true)]
  public partial struct ConnectionID
  {
    public ConnectionID(int messengerID, short sessionID)
    {
      this.MessengerID = messengerID;
      this.SessionID = sessionID;
    }

    /// <summary>
    /// A boxed ConnectionID compares by value; any other type, or null, is unequal.
    /// </summary>
    public override bool Equals(object obj) => obj is ConnectionID && this.Equals((ConnectionID) obj);

    public bool Equals(ConnectionID cid) => this.MessengerID == cid.MessengerID && (int) this.SessionID == (int) cid.SessionID;

    public override int GetHashCode()
    {
      var num = 17;
      var hashCode1 = this.MessengerID.GetHashCode();
      var num1 = num * 23 + hashCode1;
      var hashCode2 = this.SessionID.GetHashCode();
      // Hash mixes both fields, so IDs equal under Equals always hash alike; keep this in step
      // with Equals if fields change.
      return num1 * 23 + hashCode2;
    }

    public int CompareTo(ConnectionID cid)
    {
      var num = this.MessengerID.CompareTo(cid.MessengerID);
      // Orders by messenger first, then session, so all sessions of one messenger sort together.
      return num != 0 ? num : this.SessionID.CompareTo(cid.SessionID);
    }

    public override string ToString() => string.Format("{{MessengerID={0},SessionID={1}}}", (object) this.MessengerID, (object) this.SessionID);

    public static bool operator ==(ConnectionID cid1, ConnectionID cid2) => cid1.Equals(cid2);

    public static bool operator !=(ConnectionID cid1, ConnectionID cid2) => !cid1.Equals(cid2);
  }
}
