/*
 * Moves a set of crew into one crew source on their home ship. Execute first refuses the whole
 * input unless the source's ship exists in the sim and the player may execute commands on it. It
 * then handles the crew in order. Crew from another home ship, or already at the source, are
 * skipped. While the source has room, the rest are simply reassigned. Once it is full, each
 * newcomer trades places with a crewman who is not in the set. Every moved crewman loses their
 * job, and is reset to their new source if construction is legal and they have no path to it.
 */
using Garvetix.Crew;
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
    /// Input that moves crew to one crew source. When the source is full, it swaps out crew who
    /// are not in the set.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetCrewSource")]
    internal class MPSetCrewSourceInput : MPInput
    {
        [Serialize]
        public CrewSource CrewSource { get; private set; }

        [Serialize(ReadContentOnly = true)]
        public List<CrewSoul> Crews { get; } = new List<CrewSoul>();

        public override bool IsEmpty
        {
            get
            {
                // The input counts as empty when it would move nothing: either no crew or no
                // target source.
                return Crews.Count == 0 || CrewSource == null;
            }
        }

        private MPSetCrewSourceInput()
        {
        }

        public MPSetCrewSourceInput(IEnumerable<CrewSoul> crew, CrewSource source)
        {
            if (crew == null)
            {
                throw new ArgumentNullException(nameof(crew));
            }
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            Crews.AddRange(crew);
            CrewSource = source;
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (CrewSource?.Ship == null || !CrewSource.Ship.ExistsInSim(game.Sim) || !CrewSource.Ship.Commands.CanExecuteCommandsFrom(playerIndex))
            {
                return;
            }
            // Crews is read, but not changed, while being iterated. The swap lookup below also
            // reads it to keep members of the set in the target.
            foreach (var c in Crews)
            {
                // Only crew whose home is the source's ship can be moved to it.
                if (c == null || c.HomeShip != CrewSource.Ship || c.CrewSource == CrewSource)
                {
                    continue;
                }
                // While there is room, the crewman leaves their old source (if they have one) and
                // joins the target. No one else is displaced.
                if (CrewSource.RemainingCapacity > 0)
                {
                    c.CrewSource?.UnassignCrew(c);
                    CrewSource.AssignCrew(c);
                    c.Job?.UnassignCrew(c);
                    if (c.HomeShip.IsConstructionLegal && !c.HasPathTo(CrewSource))
                    {
                        c.ResetToSource();
                    }
                }
                else
                {
                    // A full target can only swap with a crewman who has a source to trade
                    // back. Without one, the remaining crew are abandoned.
                    if (c.CrewSource == null)
                    {
                        break;
                    }
                    // Picks the last crewman in the target who is not part of this input, so crew
                    // being moved in are never pushed back out. Example: the target holds A, B and
                    // C, and only B is in the set, so C is swapped out.
                    CrewSoul? crewmanToSwitch = CrewSource.AssignedCrew.LastOrDefault(c2 => !Crews.Contains(c2));
                    if (crewmanToSwitch == null)
                    {
                        // If every crewman in the target belongs to the set, no swap is possible
                        // and the rest of the input is dropped.
                        break;
                    }
                    // Saved here because the next lines change c.CrewSource.
                    CrewSource previousSource = c.CrewSource;
                    crewmanToSwitch.CrewSource.UnassignCrew(crewmanToSwitch);
                    c.CrewSource.UnassignCrew(c);
                    CrewSource.AssignCrew(c);
                    // The displaced crewman takes the place the newcomer left, so a trade changes
                    // who is at each source but not how many.
                    previousSource.AssignCrew(crewmanToSwitch);
                    c.Job?.UnassignCrew(c);
                    crewmanToSwitch.Job?.UnassignCrew(crewmanToSwitch);
                    if (c.HomeShip.IsConstructionLegal && !c.HasPathTo(CrewSource))
                    {
                        c.ResetToSource();
                    }
                    // The displaced crewman is checked against the source they moved to, just as
                    // the newcomer is checked against the target.
                    if (crewmanToSwitch.HomeShip.IsConstructionLegal && !crewmanToSwitch.HasPathTo(previousSource))
                    {
                        crewmanToSwitch.ResetToSource();
                    }
                }
            }
        }
    }
}
