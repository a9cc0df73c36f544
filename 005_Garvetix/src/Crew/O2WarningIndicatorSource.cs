/*
 * Supplies an on-screen oxygen warning indicator placed at a space crew's location. Its radius,
 * size and sprite are read from that crew's rules on every access. Whether it shows depends on the
 * crew's soul belonging to the local player.
 */
using System;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Crew
{
  internal class O2WarningIndicatorSource : ObjectIndicatorSource
  {
    private readonly SpaceCrew _sc;

    public override Vector2 WorldLocation => this._sc.Location;

    public override float WorldRadius => this._sc.Rules.Radius;

    public override float UISize => this._sc.Rules.OxygenWarningSprite.Size.X;

    public override Color ArrowColor => WidgetRules.Instance.BadTextColor;

    public override int Sort => -1;

    public override ObjectID SortTiebreaker => this._sc.UniqueID;

    public override bool ShowDistance => false;

    /// <summary>
    /// Interactions are switched off, and unlike the distance warning this class defines no click
    /// handlers.
    /// </summary>
    public override bool AllowInteractions => false;

    public O2WarningIndicatorSource(SpaceCrew sc)
    {
      if (sc == null)
        throw new ArgumentNullException(nameof (sc));
      this._sc = sc;
    }

    public override bool? ShouldShowA(
      out bool allowOffScreen,
      out bool isPingable)
    {
      allowOffScreen = true;
      isPingable = false;
      return new bool?(this._sc.Soul.IsLocalPlayerCrew);
    }

    public override void GetIcons(
      out ISprite normal,
      out ISprite highlighted,
      out ISprite pressed)
    {
      // The same sprite is used for all three states, so the icon does not change sprite when it
      // is highlighted or pressed.
      normal = this._sc.Rules.OxygenWarningSprite;
      highlighted = this._sc.Rules.OxygenWarningSprite;
      pressed = this._sc.Rules.OxygenWarningSprite;
    }
  }
}
