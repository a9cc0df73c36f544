/*
 * Carries the settings picked for a new career game and turns them into a running game. The
 * constructor copies each choice into a serialized field and passes the players and random seed to
 * GameInit. CreateGame builds a GameRoot whose mode factory hands this same object to a
 * CareerGameModeManager. The three difficulty indexes start at the position of the level whose
 * IsDefault is set in GameApp.Rules.CareerMode.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;
using Garvetix.Modes.Career.Map;
using Halfling.Collections;

namespace Garvetix.Modes.Career
{
    [
        SerialDerivedType("Career"),
        ReflectiveSerialization(Explicit = true)
    ]
    internal class CareerInit : GameInit
    {
        /// <summary>
        /// Serialized without Optional, unlike the difficulty indexes and Disable flags that follow
        /// it.
        /// </summary>
        [Serialize]
        public int MapSizeIndex;

        public override bool HasTeams => false;
        [Serialize(Optional = true)]
        public int CombatDifficultyIndex = GameApp.Rules.CareerMode.CombatDifficultyLevels.FindIndex((cdr) => cdr.IsDefault);
        [Serialize(Optional = true)]
        public int EconDifficultyIndex = GameApp.Rules.CareerMode.EconDifficultyLevels.FindIndex(edr => edr.IsDefault);
        [Serialize(Optional = true)]
        public int CrewScarcityIndex = GameApp.Rules.CareerMode.CrewScarcityLevels.FindIndex(csr => csr.IsDefault);

        [Serialize(Optional = true)]
        public bool DisableCrewConstruction;

        [Serialize(Optional = true)]
        public bool DisableExploration;

        [Serialize(Optional = true)]
        public bool DisableSalvaging;

        [Serialize(Optional = true)]
        public bool DisableNebulas;

        /// <summary>
        /// A nullable pair of a name and raw bytes, copied as given by the constructor.
        /// </summary>
        [Serialize]
        public (string Name, byte[] Data)? StarterShip;

        public CareerInit(List<MPPlayerInit> mpPlayers, int mapSizeIndex, int combatDifficultyIndex,
            int econDifficultyIndex, int crewScarcityIndex, bool disableCrewConstruction, bool disableExploration, bool disableSalvaging,
            bool disableNebulas, ulong randSeed, (string, byte[])? starterShip) : base(mpPlayers, randSeed)
        {
            MapSizeIndex = mapSizeIndex;
            CombatDifficultyIndex = combatDifficultyIndex;
            EconDifficultyIndex = econDifficultyIndex;
            CrewScarcityIndex = crewScarcityIndex;
            DisableCrewConstruction = disableCrewConstruction;
            DisableExploration = disableExploration;
            DisableSalvaging = disableSalvaging;
            DisableNebulas = disableNebulas;
            StarterShip = starterShip;
        }

        public override GameRoot CreateGame(NetManagerFactory netManager)
        {
            // The factory receives the game and pairs it with this init, so the manager reads its
            // settings from these fields.
            return new GameRoot(new GameModeFactory(g => new CareerGameModeManager(g, this)), netManager);
        }
    }
}
