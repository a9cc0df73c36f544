/*
 * Holds the match settings for the build battle mode and is serialized under the type name
 * "BuildBattle". The constructor passes the shared PvP options to PvpInit with several fixed
 * values, such as GameSpeedControl.Disabled, and stores the mode-specific ones in its own fields.
 * The time helpers turn the configured limits into real durations: each round's build time is
 * scaled by the global BuildGameSpeed rule, and the battle time by this game's GameSpeed.
 * CreateGame hands this same object to a new BuildBattleGameModeManager through the mode factory.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Pvp;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Pvp.BuildBattle
{
    [SerialDerivedType(TypeName = "BuildBattle")]
    [ReflectiveSerialization(Explicit = true)]
    class BuildBattleInit : PvpInit
    {
        /// <summary>
        /// Length of the per-round build-time and funds arrays; for example 4 teams with a 5 point
        /// limit need 4*4+1 = 17 rounds.
        /// </summary>
        public const int MAX_ROUNDS = 17;

        [Serialize]
        public int MapStyleIndex;

        [Serialize]
        public Time[] BuildTimeLimits;

        [Serialize]
        public Time BattleTimeLimit;

        [Serialize]
        public int[] FundsPerRound;

        [Serialize]
        public int AdditionalUnlockCost;

        [Serialize]
        public int CapturePointIncome;

        [Serialize]
        public int VictoryPointLimit;

        [Serialize]
        public bool MirrorTechOfferings;

        [Serialize]
        public bool AIControlledBattles;

        [Serialize]
        public bool AllowShipLoading;

        [Serialize]
        public float BattleGameSpeed;

        /// <summary>
        /// When Teams is 0, counts non-observer players as the sides instead. Example: 3 teams with
        /// VictoryPointLimit 5 give 3*(5-1)+1 = 13 rounds.
        /// </summary>
        public int GetMaxRoundsThisGame
        {
            get
            {
                int teams = this.Teams > 0 ? this.Teams : Players.Count(p => !p.IsObserver);
                return teams * (VictoryPointLimit-1) + 1;
            }
        }

        /// <summary>
        /// Game speed control is forced to Disabled in the base call, so the battle speed comes
        /// only from gameSpeed.
        /// </summary>
        public BuildBattleInit(List<MPPlayerInit> mpPlayers, ulong randSeed, int teams, Time[] buildTimeLimits, Time battleTimeLimit,
            int asteroidDensityIndex, int nebulasTypeIndex,
            float gameSpeed, float perimeterDistance, bool fogOfWar, float fleetDistance, bool friendlyFire,
            int[] fundsPerRound, int additionalUnlockCost, int capturePointIncome, int victoryPointLimit,
            bool mirrorTechOfferings, bool aiControlledBattles, bool allowShipLoading)
        : base(mpPlayers, randSeed, teams, gameSpeed, GameSpeedControl.Disabled, 1, asteroidDensityIndex, nebulasTypeIndex, perimeterDistance, true, fogOfWar, fleetDistance, friendlyFire, true, false)
        {
            this.BuildTimeLimits = buildTimeLimits;
            this.BattleTimeLimit = battleTimeLimit;
            this.FundsPerRound = fundsPerRound;
            this.AdditionalUnlockCost = additionalUnlockCost;
            this.CapturePointIncome = capturePointIncome;
            this.VictoryPointLimit = victoryPointLimit;
            this.MirrorTechOfferings = mirrorTechOfferings;
            this.AIControlledBattles = aiControlledBattles;
            this.AllowShipLoading = allowShipLoading;
        }

        /// <summary>
        /// round indexes BuildTimeLimits directly, so it must be below the array's length. Scaling
        /// uses the global rule's BuildGameSpeed, not the lobby's GameSpeed.
        /// </summary>
        public Time GetBuildTotalTime(int round)
        {
            return (BuildTimeLimits[round] * GameApp.Rules.BuildBattleMode.BuildGameSpeed);
        }

        public Time GetBattleTotalTime => (BattleTimeLimit * GameSpeed);

        /// <summary>
        /// 0 or more than 4 sides allow 3 points, 3–4 sides allow 5, and 1–2 sides allow 7. The
        /// config GUI passes the player count here when no teams are set.
        /// </summary>
        public static int GetMaxVictoryPointsForTeams(int teamCount)
        {
            if (teamCount == 0 || teamCount > 4)
            {
                return 3;
            }
            else if (teamCount >= 3)
            {
                return 5;
            }
            else
            {
                return 7;
            }


        }

        public override GameRoot CreateGame(NetManagerFactory netManager)
        {
            return new GameRoot(new GameModeFactory(g => new BuildBattleGameModeManager(g, this)), netManager);
        }
    }
}
