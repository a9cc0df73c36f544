/*
 * Holds the settings that a multiplayer versus match starts from. A constructor fills each field
 * from its matching argument. Reflective serialization writes these fields because each one is
 * marked explicitly.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using System.Collections.Generic;

#nullable enable
namespace Garvetix.Modes.MPVersus
{
    [ReflectiveSerialization(Explicit = true)]
    internal class MPVersusInit
    {
        [Serialize] public List<MPPlayerInit> Players;
        [Serialize] public ulong RandSeed;
        [Serialize] public float GameSpeed;
        [Serialize] public Halfling.Timing.Time TimeLimit;
        [Serialize] public float DestructionGoal;
        [Serialize] public float FleetDistance;
        [Serialize] public float PerimeterDistance;
        [Serialize] public bool InitToMax;
        [Serialize] public bool FogOfWar;

        /// <summary>
        /// Lazily yields, in list order, the entries of Players whose IsAIPlayer is false. Each
        /// enumeration walks Players again, so later changes to the list show up in the result.
        /// </summary>
        public IEnumerable<MPPlayerInit> HumanPlayers {
            get {
                foreach (MPPlayerInit player in Players) {
                    if (!player.IsAIPlayer)
                        yield return player;
                }
            }
        }


        public MPVersusInit(List<MPPlayerInit> players, ulong randSeed, float gameSpeed, Halfling.Timing.Time timeLimit,
            float destructionGoal, float fleetDistance, float perimeterDistance, bool initToMax, bool fogOfWar)
        {
            // The list is stored by reference and not copied, so later changes the caller makes to
            // it also affect Players and HumanPlayers.
            this.Players = players;
            this.RandSeed = randSeed;
            this.GameSpeed = gameSpeed;
            this.TimeLimit = timeLimit;
            this.DestructionGoal = destructionGoal;
            this.FleetDistance = fleetDistance;
            this.PerimeterDistance = perimeterDistance;
            this.InitToMax = initToMax;
            this.FogOfWar = fogOfWar;
        }
    }
}
