/*
 * Identifies a command by the issuing player's ID, which may be null, together with a sequence
 * number. Equality, hashing and ordering all use both fields.
 */
using System;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
struct CommandID : IEquatable<CommandID>, IComparable<CommandID> {
    [Serialize] public MessengerID? PlayerID;
    [Serialize] public int SequenceNum;
    
    public CommandID(MessengerID? playerID, int seqNum) {
        PlayerID = playerID;
        SequenceNum = seqNum;
    }

    /// <summary>
    /// A null player ID feeds the integrity hash the same value as MessengerID.Zero.
    /// </summary>
    public readonly void GetIntegrityHash(IntegrityHash iHash) {
        ((ulong)(PlayerID ?? MessengerID.Zero)).GetIntegrityHash(iHash);
        SequenceNum.GetIntegrityHash(iHash);
    }
    
    public bool Equals(CommandID other) {
        return Nullable.Equals(PlayerID, other.PlayerID) && SequenceNum == other.SequenceNum;
    }
    public override bool Equals(object obj) {
        return obj is CommandID id && Equals(id);
    }
    public override int GetHashCode() {
        return HashCode.Combine(PlayerID, SequenceNum);
    }
    /// <summary>
    /// A null player ID sorts before any player. Within one player, the sequence number decides, so
    /// {null, 5} &lt; {P, 1} &lt; {P, 2}.
    /// </summary>
    public int CompareTo(CommandID other) {
        if(PlayerID is {} playerID) {
            if(other.PlayerID is {} otherPlayerID) {
                var comparison = playerID.CompareTo(otherPlayerID);
                if(comparison != 0) return comparison;
            } else return 1;
        } else if(other.PlayerID is not null) return -1;

        return this.SequenceNum.CompareTo(other.SequenceNum);
    }

    /// <summary>
    /// A null player prints as NULL, for example {NULL, 3}.
    /// </summary>
    public readonly override string ToString() => $"{{{PlayerID?.ToString() ?? "NULL"}, {SequenceNum}}}";
    
    public static bool operator ==(CommandID left, CommandID right) => left.Equals(right);
    public static bool operator !=(CommandID left, CommandID right) => !left.Equals(right);
}
