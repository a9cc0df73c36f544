/*
 * Provides a part build toggle button in the shared image-button style that calls CycleMode on
 * every click to step to the next mode.
 */
namespace Garvetix.Game.Gui.Build
{
    #region Using Directives

    using System;
    using Garvetix.Gui;

    #endregion

    // Toggle button that advances to the next toggle choice when clicked
    internal class PartCycledBuildToggleButton : BasePartBuildToggleButton
    {
        #region Constructors and Destructors

        public PartCycledBuildToggleButton(PartToggleGuiRules rules) : base(rules, WidgetRules.Instance.ImageButton)
        {
            Clicked += OnClicked;
        }

        #endregion

        #region Methods

        private void OnClicked(object sender, EventArgs e)
        {
            CycleMode();
        }

        #endregion
    }
}
