using System;

namespace Halfling.Network
{
    /// <summary>
    /// Names a networked object across all messengers of a session: the messenger that owns it and the
    /// object's index among that owner's objects.
    /// </summary>
    public readonly struct NetObjectID : IEquatable<NetObjectID>
    {
        public NetObjectID(MessengerID ownerID, int objectIndex)
        {
            OwnerID = ownerID;
            ObjectIndex = objectIndex;
        }

        public MessengerID OwnerID { get; }

        public int ObjectIndex { get; }

        public bool Equals(NetObjectID other) => OwnerID == other.OwnerID && ObjectIndex == other.ObjectIndex;

        public override bool Equals(object? obj) => obj is NetObjectID other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(OwnerID, ObjectIndex);

        public override string ToString() => $"{OwnerID}:{ObjectIndex}";

        public static bool operator ==(NetObjectID left, NetObjectID right) => left.Equals(right);

        public static bool operator !=(NetObjectID left, NetObjectID right) => !left.Equals(right);
    }
}
