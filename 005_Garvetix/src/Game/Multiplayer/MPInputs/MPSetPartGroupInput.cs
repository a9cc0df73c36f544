/*
 * Sets the membership of one numbered part control group on a ship. ExecuteLocalImmediate simply
 * runs Execute with the local player index and a default MessengerID, so the change applies
 * locally at once. Execute creates the group if it is missing, then replaces its contents with the
 * sent parts. Sending no parts leaves the group present but empty.
 */
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using System;
using Halfling.Collections;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetPartGroup")]
    internal class MPSetPartGroupInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public int Group { get; private set; }

        [Serialize(ReadContentOnly = true)]
        public List<PartSaveData> Parts { get; } = new List<PartSaveData>();

        protected MPSetPartGroupInput()
        {
        }

        public MPSetPartGroupInput(Ship ship, int group, IEnumerable<PartSaveData> parts = null)
        {
            if (ship == null)
            {
                throw new ArgumentNullException("ship");
            }
            Ship = ship;
            Group = group;
            if (parts != null)
            {
                Parts.AddRange(parts);
            }
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            // Uses the same permission check as the networked path, with force left false.
            Execute(game, game.LocalPlayerIndex, default(MessengerID));
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // With force, the IsCommandableBy check is skipped, but Ship must still be non-null.
            if (Ship != null && (Ship.Commands.IsCommandableBy(playerIndex) || force))
            {
                if (!Ship.Metadata.PartControlGroups.TryGetValue(Group, out HashSet<PartSaveData>? groupParts))
                {
                    // A missing group is created and stored before it is filled, so groupParts is
                    // always a set held in the dictionary.
                    Ship.Metadata.PartControlGroups.Add(Group, groupParts = new HashSet<PartSaveData>());
                }
                // Clearing before adding makes this a replacement, not a merge. Because the target
                // is a HashSet, duplicate entries in Parts collapse into one.
                groupParts.Clear();
                groupParts.AddRange(Parts);
            }
        }
    }
}
