/*
 * A reward that grants nothing, has no text, adds no display lines and sorts as 0. It is
 * registered under two serial type names, so data written with either name loads as this type. Its
 * spawner always returns a new instance.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Garvetix.Game;
using Halfling.Gui.Components.Text;

namespace Garvetix.Modes.Career.Missions.Rewards
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "NoOp")]
    [SerialDerivedType(TypeName = "StationOperational")]
    [TrackMultipleReferences]
    [ReflectivePortableHashing(Explicit = true)]
    class NoOpReward : Reward
    {
        public override void GiveReward(GameRoot game) { }
        public override string GetRewardText(float lerpT, GameRoot game, Dictionary<int, int> implicitFame = null)
        {
            // A null text means there is nothing to show.
            return null;
        }
        public override int GetRewardSortValue(SortValueType valueType, GameRoot game, int implicitFame = 0)
        {
            return 0;
        }
        public override void GetDisplayLines(List<(ITextProvider, ITextProvider)> lines, GameRoot game, Dictionary<int, int> implicitFame = null)
        {

        }

        /// <summary>
        /// Integrity hash is not overridden here, so this constant is the only value hashed.
        /// </summary>
        protected override int GetTypeIntegrityHash()
        {
            return 0;
        }

        /// <summary>
        /// Only the NoOp name is registered for the spawner.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        [SerialDerivedType(TypeName = "NoOp")]
        [TrackMultipleReferences]
        [ReflectivePortableHashing(Explicit = true)]
        public class Spawner : RewardSpawner
        {
            public override Reward CreateReward(Mission mission, Halfling.Random.Rand rand, Generators.Simulation.SpawnedObjectCollection objects, Halfling.Geometry.Vector2 loc, Halfling.Range<int>? tierRange, Data.ID<Factions.FactionRules>? faction)
            {
                return new NoOpReward();
            }
        }
    }
}
