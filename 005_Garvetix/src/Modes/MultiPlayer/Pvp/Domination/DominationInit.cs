/*
 * Holds the settings of one Domination match on top of the shared PvP setup. It is filled either
 * from lobby controls through the main constructor or through the reader constructor, and it hands
 * itself to a new DominationGameModeManager when the game starts. Only MapStyleIndex is stored for
 * the map; MapStyle resolves it against the global rules on each read.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;
using Time = Halfling.Timing.Time;

namespace Garvetix.Modes.MultiPlayer.Pvp.Domination
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Domination")]
    internal class DominationInit : PvpInit
    {
        /// <summary>
        /// Position in GameApp.Rules.DominationMode.MapStyles; an index past the end of that array
        /// makes MapStyle throw.
        /// </summary>
        [Serialize]
        public int MapStyleIndex;
        [Serialize]
        public int MaxFleetValue;
        [Serialize]
        public int TeamFunds;
        [Serialize]
        public int BasicIncome;
        [Serialize]
        public int CapturePointIncome;
        [Serialize]
        public bool ShareTeamFunds;
        [Serialize]
        public bool AllowChangeShips;
        [Serialize]
        public bool AllowIllegalShips;

        /// <summary>
        /// Not cached, so each read reflects whatever rules are loaded at that moment.
        /// </summary>
        public DominationMapRules MapStyle { get { return GameApp.Rules.DominationMode.MapStyles[MapStyleIndex]; } }

        /// <summary>
        /// Two base settings are fixed at false and 0f instead of being taken from callers; every
        /// other argument passes through unchanged.
        /// </summary>
        public DominationInit(
            List<MPPlayerInit> players,
            ulong randSeed,
            int teams,
            float gameSpeed,
            Time timeLimit,
            float perimeterDistance,
            bool initToMax,
            bool fogOfWar,
            bool friendlyFire,
            int mapStyleIndex,
            int maxFleetValue,
            int teamFunds,
            int basicIncome,
            int capturePointIncome,
            bool shareTeamFunds,
            bool allowChangeShips,
            bool allowIllegalShips)
            : base(players, randSeed, teams, gameSpeed, timeLimit, perimeterDistance, false, initToMax, fogOfWar, 0f, friendlyFire)
        {
            MapStyleIndex = mapStyleIndex;
            MaxFleetValue = maxFleetValue;
            TeamFunds = teamFunds;
            BasicIncome = basicIncome;
            CapturePointIncome = capturePointIncome;
            ShareTeamFunds = shareTeamFunds;
            AllowChangeShips = allowChangeShips;
            AllowIllegalShips = allowIllegalShips;
        }

        /// <summary>
        /// Adds nothing to the base reader constructor; no Domination field is assigned in its
        /// body.
        /// </summary>
        [GenericConstructor]
        public DominationInit(GenericSerialReader reader)
            : base(reader)
        { }

        /// <summary>
        /// A new manager is made on every call, given the game and this init.
        /// </summary>
        public override GameModeManager CreateGameModeManager(GameRoot game)
        {
            return new DominationGameModeManager(game, this);
        }
    }
}
