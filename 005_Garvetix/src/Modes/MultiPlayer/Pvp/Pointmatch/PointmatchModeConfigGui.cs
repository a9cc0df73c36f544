/*
 * Adds the point-match controls to the PvP setup screen: a synced number box for the goal score
 * and a synced toggle for allowing ship changes, both shown in the HUD. The number box takes its
 * range and default from the rules object the subclass returns, which also serves as the PvP rules
 * through the sealed override.
 */
using Garvetix.Localization;
using Halfling;

namespace Garvetix.Modes.MultiPlayer.Pvp.Pointmatch
{
	abstract class PointmatchModeConfigGui : PvpModeConfigGui
	{
		protected readonly Wrapper<int> _goalPoints;
		protected readonly Wrapper<bool> _allowChangeShips;

		public PointmatchModeRules Rules { get { return GetPointmatchModeRules(); } }
		protected abstract PointmatchModeRules GetPointmatchModeRules();

		protected PointmatchModeConfigGui(IGameInfo gameInfo, string keyStringGroup, string rulesetGroup, PvpModeConfigGui.Features features) :
			base(gameInfo, keyStringGroup, rulesetGroup, features)
		{
			// The box is limited to MinGoalPoints through MaxGoalPoints and starts at
			// DefaultGoalPoints. Sort keys 800 and 850 place these two controls in order among the
			// other settings.
			_goalPoints = CreateSyncedNumberBox(Strings.KeyString(keyStringGroup + "/GoalPoints"), Strings.KeyString(keyStringGroup + "/GoalPointsTip"),
				Rules.MinGoalPoints, Rules.MaxGoalPoints, Rules.DefaultGoalPoints, "GoalPoints", sortKey: 800,
				displayInHUD: true);
			_allowChangeShips = CreateSyncedToggleButton(Strings.KeyString(keyStringGroup + "/AllowChangeShips"), Strings.KeyString(keyStringGroup + "/AllowChangeShipsTip"), true,
				"AllowChangeShips", sortKey: 850, displayInHUD: true);
		}

		protected sealed override PvpModeRules GetPvpModeRules() { return GetPointmatchModeRules(); }
	}
}
