/*
 * Adds the goal-points number box and the ship-change toggle to the PvP match setup screen. The
 * box takes its range and default from the mode rules that the subclass supplies.
 */
using Halfling;
using Halfling.Gui;
using Garvetix.Localization;

namespace Garvetix.Modes.Pvp.Pointmatch
{
    abstract class PointmatchMPModeConfigGui : PvpMPModeConfigGui
    {
        protected readonly Wrapper<int> _goalPoints;

        protected readonly Wrapper<bool> _allowChangeShips;

        public PointmatchModeRules Rules
        {
            get { return this.GetPointmatchModeRules(); }
        }

        protected PointmatchMPModeConfigGui(IGameInfo gameInfo, string keyStringGroup, string rulesetGroup, Features features)
            : base(gameInfo, keyStringGroup, rulesetGroup, features)
        {
            // Rules calls the abstract GetPointmatchModeRules here, while the base constructor has
            // already run but the subclass constructor body has not, so overrides must not depend
            // on fields the subclass sets in its own constructor.
            _goalPoints = CreateSyncedNumberBox(Strings.KeyString(keyStringGroup + "/GoalPoints"),
                                                Strings.KeyString(keyStringGroup + "/GoalPointsTip"),
                                            Rules.MinGoalPoints, Rules.MaxGoalPoints, Rules.DefaultGoalPoints,
                                                "GoalPoints", null, 800);

            // The toggle starts as true, so changing ships is allowed unless the host turns it
            // off.
            _allowChangeShips = CreateSyncedToggleButton(Strings.KeyString(keyStringGroup + "/AllowChangeShips"),
                                                         Strings.KeyString(keyStringGroup + "/AllowChangeShipsTip"), true,
                                                         "AllowChangeShips", null, 850);
        }

        protected abstract PointmatchModeRules GetPointmatchModeRules();

        /// <summary>
        /// Sealed so the PvP base class and this class always see the same rules object; subclasses
        /// supply only GetPointmatchModeRules.
        /// </summary>
        protected sealed override PvpModeRules GetPvpModeRules()
        {
            return this.GetPointmatchModeRules();
        }
    }
}
