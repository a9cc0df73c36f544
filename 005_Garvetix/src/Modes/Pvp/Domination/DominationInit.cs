/*
 * Carries the settings for one Domination match and turns them into a running game. The public
 * constructor builds it from lobby values, and the reader constructor builds it from serialized
 * data. CreateGame hands this object to a DominationGameModeManager that is created for the new
 * GameRoot.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System.Collections.Generic;

namespace Garvetix.Modes.Pvp.Domination
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Domination")]
	class DominationInit : PvpInit
	{
		[Serialize] public int MapStyleIndex;
		[Serialize] public int MaxFleetValue;
		[Serialize] public int MinShipValue;
		[Serialize] public int TeamFunds;
		[Serialize] public int BasicIncome;
		[Serialize] public int CapturePointIncome;
		[Serialize] public bool ShareTeamFunds;
		[Serialize] public bool AllowChangeShips;
		[Serialize] public bool AllowModifyShips;
		[Serialize] public bool AllowRepairShips;
		[Serialize] public bool AllowIllegalShips;


		/// <summary>
		/// The style is looked up in the global rules on every access, so MapStyleIndex must be a
		/// valid index into MapStyles or this throws.
		/// </summary>
		public DominationMapRules MapStyle => GameApp.Rules.DominationMode.MapStyles[MapStyleIndex];


		/// <summary>
		/// Most match options go straight to the base. The two literal arguments, false and 0, are
		/// the same for every Domination match rather than taken from the caller.
		/// </summary>
		public DominationInit(List<MPPlayerInit> players, ulong randSeed, int teams, float gameSpeed, GameSpeedControl gameSpeedControl, Time timeLimit, float perimeterDistance,
			bool initToMax, bool fogOfWar, bool friendlyFire, int mapStyleIndex, int maxFleetValue, int minShipValue, int teamFunds,
			int basicIncome, int capturePointIncome, bool shareTeamFunds, bool allowChangeShips,
			bool allowModifyShips, bool allowRepairShips, bool allowIllegalShips)
			: base(players, randSeed, teams, gameSpeed, gameSpeedControl, timeLimit, perimeterDistance, false,
				  initToMax, fogOfWar, 0, friendlyFire)
		{
			MapStyleIndex = mapStyleIndex;
			MaxFleetValue = maxFleetValue;
			MinShipValue = minShipValue;
			TeamFunds = teamFunds;
			BasicIncome = basicIncome;
			CapturePointIncome = capturePointIncome;
			ShareTeamFunds = shareTeamFunds;
			AllowChangeShips = allowChangeShips;
			AllowModifyShips = allowModifyShips;
			AllowRepairShips = allowRepairShips;
			AllowIllegalShips = allowIllegalShips;
		}

		[GenericConstructor]
		public DominationInit(GenericSerialReader reader)
			: base(reader)
		{ }


		public override GameRoot CreateGame(NetManagerFactory netManager)
		{
			// The manager is built inside a callback that receives the new game, so it gets both
			// the game and these settings.
			return new GameRoot(g => new DominationGameModeManager(g, this), netManager);
		}

	}
}
