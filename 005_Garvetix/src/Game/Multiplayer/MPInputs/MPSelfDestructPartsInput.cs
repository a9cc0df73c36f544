/*
 * Self-destructs a list of ship parts for multiplayer play, with every part using the same
 * Duration (default 1). In Execute, unless force is set, a part is skipped when it has no ship,
 * when its ship is not in the sim, or when the player fails a permission check. Which permission
 * check applies depends on the game mode. Skipped parts do not stop the loop, so the remaining
 * parts are still processed.
 */
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using Garvetix.Ships;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SelfDestructParts")]
    internal class MPSelfDestructPartsInput : MPInput
    {
        public override bool IsEmpty
        {
            get
            {
                // Matches the error case in Execute, so empty inputs can be caught before they
                // run.
                return Parts.Count == 0;
            }
        }

        [Serialize(ReadContentOnly = true)]
        public List<Part> Parts { get; } = new List<Part>();

        [Serialize]
        public Time Duration { get; set; } = 1f;

        public MPSelfDestructPartsInput()
        {
        }

        public MPSelfDestructPartsInput(Part part)
        {
            Parts.Add(part);
        }

        public MPSelfDestructPartsInput(IEnumerable<Part> parts)
        {
            Parts.AddRange(parts);
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // An input with no parts is treated as an error, not as a no-op.
            if (Parts.Count == 0)
            {
                throw new Exception("Expecte at least one part.");
            }
            for (int i = 0; i < Parts.Count; i++)
            {
                Part part = Parts[i];
                if (!force)
                {
                    // A null part, or a part with no ship, is skipped here. With force set, this
                    // check does not run.
                    if (part?.Ship == null)
                    {
                        continue;
                    }
                    // If the mode allows unlimited self-destruct, IsCommandableBy is the check;
                    // otherwise CanExecuteCommandsFrom is required.
                    if ((!game.Sim.Mode.AllowUnlimitedSelfDestruct()) ? (!part.Ship.Commands.CanExecuteCommandsFrom(playerIndex)) : (!part.Ship.Commands.IsCommandableBy(playerIndex)))
                    {
                        continue;
                    }
                    if (!part.Ship.ExistsInSim(game.Sim))
                    {
                        continue;
                    }
                }
                // Every part that passes the checks gets the same Duration, passed as the second
                // argument.
                part.SelfDestruct(0f, Duration);
            }
        }
    }
}
