using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts.Crew;
using Halfling.Collections;
using Halfling.Network;
using Halfling.Serialization;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    /// <summary>
    /// Input that moves crew, identified by SequenceID, to one crew source. When the source is
    /// full, it swaps out crew who are not in the set.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetCrewSource")]
    internal class MPSetCrewSourceInput : MPInput
    {
        [Serialize]
        public CrewSource CrewSource { get; private set; }

        [Serialize(ReadContentOnly = true)]
        public HashSet<int> CrewIDs { get; } = new HashSet<int>();

        public override bool IsEmpty
        {
            get
            {
                // A null source can come from deserialisation, because the private constructor
                // skips the checks.
                return CrewIDs.Count == 0 || CrewSource == null;
            }
        }

        private MPSetCrewSourceInput()
        {
        }

        public MPSetCrewSourceInput(IEnumerable<Crewman> crew, CrewSource source)
        {
            if (crew == null)
            {
                throw new ArgumentNullException(nameof(crew));
            }
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            CrewIDs.AddRange(crew.Select(c => c.SequenceID));
            CrewSource = source;
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // This ignores force, so even forced inputs need a live ship and command rights.
            if (CrewSource?.Ship == null || !CrewSource.Ship.ExistsInSim(game.Sim) || !CrewSource.Ship.Commands.CanExecuteCommandsFrom(playerIndex))
            {
                return;
            }
            foreach (var c in CrewSource.Ship.Crew)
            {
                if (CrewIDs.Contains(c.SequenceID) && c.CrewSource != CrewSource)
                {
                    // Free capacity means a plain move. The old source loses the crewman and the
                    // current job is dropped.
                    if (CrewSource.RemainingCapacity > 0)
                    {
                        c.CrewSource?.UnassignCrewman(c);
                        CrewSource.AssignCrewman(c);
                        c.Job?.UnassignCrewman(c);
                        // On a legally built ship, a crewman who can't walk to the new source is
                        // sent back to it.
                        if (c.Ship.IsConstructionLegal && !CrewSource.Part.IsPathContiguousWith(c.CurrentPart, c.CurrentCell))
                        {
                            c.ResetToSource();
                        }
                    }
                    else
                    {
                        // A full target can only swap with a crewman who has a source to trade
                        // back. Without one, the remaining IDs are abandoned.
                        if (c.CrewSource == null)
                        {
                            break;
                        }
                        // Takes the newest assignee outside the requested set, so requested crew
                        // are never swapped back out.
                        Crewman? crewmanToSwitch = CrewSource.AssignedCrew.LastOrDefault(c2 => !CrewIDs.Contains(c2.SequenceID));
                        if (crewmanToSwitch == null)
                        {
                            break;
                        }
                        // Saved before the unassigns below, because c.CrewSource changes once c is
                        // reassigned.
                        CrewSource previousSource = c.CrewSource;
                        crewmanToSwitch.CrewSource.UnassignCrewman(crewmanToSwitch);
                        c.CrewSource.UnassignCrewman(c);
                        CrewSource.AssignCrewman(c);
                        previousSource.AssignCrewman(crewmanToSwitch);
                        c.Job?.UnassignCrewman(c);
                        crewmanToSwitch.Job?.UnassignCrewman(crewmanToSwitch);
                        if (c.Ship.IsConstructionLegal && !CrewSource.Part.IsPathContiguousWith(c.CurrentPart, c.CurrentCell))
                        {
                            c.ResetToSource();
                        }
                        if (crewmanToSwitch.Ship.IsConstructionLegal && !previousSource.Part.IsPathContiguousWith(crewmanToSwitch.CurrentPart, crewmanToSwitch.CurrentCell))
                        {
                            crewmanToSwitch.ResetToSource();
                        }
                    }
                }
            }
        }
    }
}
