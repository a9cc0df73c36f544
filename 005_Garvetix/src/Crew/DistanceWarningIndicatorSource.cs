/*
 * Supplies an on-screen indicator for a crew member's distance warning. Its location, radius, size
 * and sprite are read from the crew soul each time they are asked for. Clicking it selects the
 * crew's home ship, and if that fails it focuses the camera on the crew itself.
 */
using System;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Crew
{
  internal class DistanceWarningIndicatorSource : ObjectIndicatorSource
  {
    private readonly CrewSoul _soul;

    public override Vector2 WorldLocation => _soul.Form.WorldVisualLocation;

    public override float WorldRadius => _soul.Rules.Radius;

    public override float UISize => _soul.Rules.DistanceWarningSprite.Size.X;

    public override Color ArrowColor => WidgetRules.Instance.BadTextColor;

    /// <summary>
    /// This is one below the oxygen warning's -1, so the two warnings on a crew member never share
    /// a Sort value; ties between crew members are settled by UniqueID.
    /// </summary>
    public override int Sort => -2;

    public override ObjectID SortTiebreaker => _soul.UniqueID;

    public override bool ShowDistance => false;

    public DistanceWarningIndicatorSource(CrewSoul soul)
    {
      if (soul == null)
        throw new ArgumentNullException(nameof (soul));
      this._soul = soul;
    }

    public override bool? ShouldShowA(
      out bool allowOffScreen,
      out bool isPingable)
    {
      allowOffScreen = true;
      isPingable = false;
      // The nullable result is never null here. The indicator shows only for the local player's
      // crew, may appear off-screen and is never pingable.
      return new bool?(this._soul.IsLocalPlayerCrew);
    }

    public override void GetIcons(
      out ISprite normal,
      out ISprite highlighted,
      out ISprite pressed)
    {
      normal = this._soul.Rules.DistanceWarningSprite;
      highlighted = this._soul.Rules.DistanceWarningSprite;
      pressed = this._soul.Rules.DistanceWarningSprite;
    }

    public override void OnClicked()
    {
      // If there is no home ship, or SelectShip returns false, control falls through to the camera
      // focus below.
      if (this._soul.HomeShip != null && Sim.PlayerInput.SelectShip(this._soul.HomeShip, false))
        return;
      this.OnFocusClicked();
    }

    public override void OnFocusClicked()
    {
      Sim.Camera.ViewController.FocusOn(this._soul, false, true, false, false, false, false, true, true);
    }
  }
}
