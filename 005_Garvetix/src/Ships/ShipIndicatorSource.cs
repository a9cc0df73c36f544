/*
 * Supplies a ship's on-screen and minimap indicator: its position, colour, icons, sort order,
 * mouseover text and click handling. The constructor sets the active state and registers the
 * source as a component of the ship. Visibility is decided in two steps. ShouldShowA sets the
 * off-screen and ping flags and may return false or true outright. ShouldShowB, given whether the
 * centre is on screen, sets the _alpha fade that Color applies. While the local FTL jump selection
 * state is active, a valid FTL destination gets the FTL colour, the top sort, a pulse and
 * fuel-cost text.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using static Halfling.App;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Input;
using Halfling.Scene2D;

namespace Garvetix.Ships;

internal class ShipIndicatorSource : ObjectIndicatorSource
{
    /// <summary>
    /// Set by ShouldShowA and ShouldShowB; it scales only the alpha of the normal indicator colour.
    /// </summary>
    private float _alpha;

    public Ship Ship { get; }

    public override Vector2 WorldLocation => Ship.WorldCenter;
    public override float WorldRadius => Ship.WorldBoundingRadius;
    public override bool IsEnemy => Ship.IsEnemiesWithLocalPlayer;

    /// <summary>
    /// A ship that has a landmark never suppresses future auto-slow; any other ship keeps the base
    /// answer.
    /// </summary>
    public override bool SuppressFutureAutoSlow =>
        base.SuppressFutureAutoSlow && Landmark.GetLandmark(Ship) == null;

    public override Color Color
    {
        get
        {
            if (Game == null)
                return Color.Zero;

            // The FTL destination colour is returned without the _alpha fade.
            if (Game.Gui.GetSelectionState() is LocalFtlJumpState && IsValidFtlDestination())
                return Game.Gui.Rules.FtlPointColor;

            var color = Ship.SpecialShipIndicator?.IndicatorColor ?? Game.Mode.GetShipIndicatorColor(Ship);
            // For example, an _alpha of 0.25 keeps a quarter of the colour's alpha.
            color.A *= _alpha;
            return color;
        }
    }

    public override Direction IconRotation => Ship.SpecialShipIndicator?.IconRotation ?? Direction.Zero;

    public override Color TextColor => Color.Brighten();

    /// <summary>
    /// The special indicator decides when present; otherwise the default icon shows for empty
    /// blueprints or for ships outside the local player's sight.
    /// </summary>
    public override bool HasDefaultIcon =>
        Ship.SpecialShipIndicator?.ShowDefaultIcon ?? (IsEmptyBlueprints || !Ship.IsWithinSightOfLocalPlayer);

    public override bool HasCustomIcon => true;

    public override int Sort
    {
        get
        {
            if (Game == null)
                return Int32.MinValue;

            // Valid FTL destinations sort above everything, including the local player ship at
            // MaxValue - 1.
            if (Game.Gui.GetSelectionState() is LocalFtlJumpState && IsValidFtlDestination())
                return Int32.MaxValue;

            if (Ship.IsLocalPlayerShip)
                // Bias this to the player ship so it draws over larger icons (like enemies or hubs)
                return Int32.MaxValue - 1;

            return Ship.SpecialShipIndicator?.Sort ?? 0;
        }
    }

    /// <summary>
    /// Ties in Sort are broken by the ship's unique ID, so equal icons keep a fixed order.
    /// </summary>
    public override ObjectID SortTiebreaker => Ship.UniqueID;

    public override bool ShowPulse
    {
        get
        {
            // During FTL selection only valid destinations pulse, and the special indicator is not
            // consulted.
            if (Game.Gui.GetSelectionState() is LocalFtlJumpState)
                return IsValidFtlDestination();

            return Ship.SpecialShipIndicator?.ShowPulse ?? !Ship.IsWithinSightOfLocalPlayer;
        }
    }

    public override bool ShowOnMinimap => Ship.ShowOnMinimap;

    public override float? MinimapRadius
    {
        get
        {
            // The local player ship contributes its sight radius and other ships contribute 0;
            // null leaves the ship out of the minimap bounds.
            if (Ship.SpecialShipIndicator?.IncludeInMinimapBounds ?? true)
                return Ship.IsLocalPlayerShip ? Ship.Sensors.SightRadius : 0;
            else
                return null;
        }
    }

    public override ISprite MinimapSprite
    {
        get
        {
            if (Ship.IsAlliesWithLocalPlayer)
                return GameApp.Rules.Game.GameGui.Minimap.FriendlyPipSprite;

            if (Ship.IsEnemiesWithLocalPlayer)
                return GameApp.Rules.Game.GameGui.Minimap.EnemyPipSprite;

            return GameApp.Rules.Game.GameGui.Minimap.NeutralPipSprite;
        }
    }

    public override Color MinimapSpriteColor
    {
        get
        {
            return Ship.SpecialShipIndicator?.IndicatorColor ?? Game.Mode.GetShipIndicatorColor(Ship);
        }
    }

    /// <summary>
    /// Allied pips turn with the ship's rotation plus its flight direction; other pips use the base
    /// rotation.
    /// </summary>
    public override Direction MinimapSpriteRot => Ship.IsAlliesWithLocalPlayer 
        ? Ship.Rotation + (float)Ship.FlightDirection 
        : base.MinimapSpriteRot;

    public override CommandContext CommandContext { get; }
    public bool IsEmptyBlueprints
    {
        // True only for the local player ship with no parts that either has blueprint parts or may
        // not be culled by the mode, and only while no toolbox is open.
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get 
            => Ship.Parts.Count == 0 && (Ship.BlueprintParts.Count > 0 || !Sim.Mode.AllowCullShip(Ship)) 
                && Ship.IsLocalPlayerShip && !Game!.Gui.ShipGui.HasOpenToolbox;
    }

    public ShipIndicatorSource(Ship ship)
    {
        Ship = ship ?? throw new ArgumentNullException(nameof(ship));
        CommandContext = new CommandContext.ShipContext(ship);
        // RefreshActive runs before the source joins the ship's components; junk ships stay
        // inactive unless a special indicator exists.
        RefreshActive();
        ship.Components.Add(this);
    }

    public void RefreshActive() => SelfActive = !Ship.IsJunk || Ship.SpecialShipIndicator != null;

    public override bool? ShouldShowA(out bool allowOffScreen, out bool isPingable)
    {
        allowOffScreen = false;
        isPingable = false;
        if (Ship.Renderer.IsDoingFtlAnimation)
            return false;

        bool? isVisible = Ship.SpecialShipIndicator?.IsVisible;
        if (isVisible == false)
            return false;

        // Without a verdict from the special indicator: junk ships or ships off radar are hidden,
        // empty blueprints in sight show at full alpha, and insignificant ships are hidden.
        if (isVisible == null)
        {
            if (Ship.IsJunk || !Ship.IsWithinRadarOfLocalPlayer)
                return false;

            if (IsEmptyBlueprints && Ship.IsWithinSightOfLocalPlayer)
            {
                allowOffScreen = true;
                _alpha = 1;
                return true; // Show empty blueprints
            }

            if (!Ship.IsSignificant)
                return false;
        }

        // Off-screen display comes from the special indicator, else from the setting combined with
        // radar range; a valid FTL destination is always allowed off screen.
        allowOffScreen =
            (Ship.SpecialShipIndicator?.AllowOffScreen ?? (Settings.ShowOffScreenBlips && Ship.IsWithinRadarOfLocalPlayer)) || isFtlStateWithValidDest();
        isPingable = !Ship.IsJunk && Ship.IsSignificant && !Ship.IsLocalPlayerShip && 
            Ship.IsWithinRadarOfLocalPlayer;

        // A null result means this step made no decision, after the out flags are set.
        return null;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool isFtlStateWithValidDest() =>
            Game.Gui.GetSelectionState() is LocalFtlJumpState && IsValidFtlDestination();
    }

    public override bool ShouldShowB(bool isCenterOnScreen)
    {
        if (isCenterOnScreen && Ship.IsWithinSightOfLocalPlayer)
        {
            float worldRadius = Ship.SpecialShipIndicator?.ShipRadius ?? Ship.WorldBoundingRadius;
            // For example, a world radius of 40 under a uniform camera scale of 2 gives a screen
            // radius of 20, which is placed within ShipSizeThresholdRange to set the fade.
            float screenRadius = worldRadius / Sim.Camera.UniformScale;
            _alpha = 1 - Mathx.InverseLerp(Game.Gui.Rules.ObjectIndicators.ShipSizeThresholdRange, screenRadius);

            // Even with a centre on screen, the icon needs the zoomed-out setting or an FTL
            // destination, a screen radius no larger than the range's Max, a closed toolbox and no
            // select-tool selection.
            return (Settings.ShowZoomedOutBlips || isFtlStateWithValidDest())
                && screenRadius <= Game!.Gui.Rules.ObjectIndicators.ShipSizeThresholdRange.Max 
                && !Game.Gui.ShipGui.HasOpenToolbox 
                && !Ship.IsSelectedBySelectTool;
        }

        // Off-centre ships and ships out of sight always show at full alpha.
        _alpha = 1;
        return true;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool isFtlStateWithValidDest() =>
            Game.Gui.GetSelectionState() is LocalFtlJumpState && IsValidFtlDestination();
    }

    public override void GetIcons(out ISprite? normal, out ISprite? highlighted, out ISprite? pressed)
    {
        // When TryGetIcons succeeds the special indicator has filled all three icons; otherwise
        // dot sprites are picked by allegiance, allies first.
        if (Ship.SpecialShipIndicator?.TryGetIcons(out normal, out highlighted, out pressed) == true)
            return; // We've already got the icons we need

        var objectIndicators = GameApp.Rules.Game.GameGui.ObjectIndicators;
        if (Ship.IsAlliesWithLocalPlayer)
        {
            normal = objectIndicators.FriendlyShipDotNormalSprite;
            highlighted = objectIndicators.FriendlyShipDotHighlightedSprite;
            pressed = objectIndicators.FriendlyShipDotPressedSprite;
        }
        else if (Ship.IsEnemiesWithLocalPlayer)
        {
            normal = objectIndicators.EnemyShipDotNormalSprite;
            highlighted = objectIndicators.EnemyShipDotHighlightedSprite;
            pressed = objectIndicators.EnemyShipDotPressedSprite;
        }
        else
        {
            normal = objectIndicators.NeutralShipDotNormalSprite;
            highlighted = objectIndicators.NeutralShipDotHighlightedSprite;
            pressed = objectIndicators.NeutralShipDotPressedSprite;
        }
    }

    /// <summary>
    /// The ship's ghost, fitted into the icon, turned as it lies on screen and coloured by the
    /// indicator's input state, when the ship shows one (its special indicator decides, else a
    /// ship without the default icon does); then the special indicator's own drawing.
    /// </summary>
    public override void DrawCustomIcon(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale, InputState inputState)
    {
        var special = Ship.SpecialShipIndicator;
        if ((special?.ShowGhost ?? !HasDefaultIcon) && Ship.Parts.BoundingRect is { } partBounds)
        {
            var rules = GameApp.Rules.Game.GameGui.ObjectIndicators;
            // Pressed takes precedence over Highlighted when both input flags are set.
            Color factor = (inputState & InputState.Pressed) != 0 ? rules.ShipGhostPressedColorFactor
                : (inputState & InputState.Highlighted) != 0 ? rules.ShipGhostHighlightedColorFactor
                : rules.ShipGhostNormalColorFactor;
            Rect bounds = partBounds;
            // The icon's fit ratio is divided by the ship's own scale. For example, a 32x16 rect
            // over 64x64 part bounds gives min(0.5, 0.25) = 0.25 before that division.
            float scale = Mathx.Min(uiScreenRect.Width / bounds.Width, uiScreenRect.Height / bounds.Height) / Ship.UniformScale;
            // The ghost is turned by the ship's rotation minus the camera's, so it matches the
            // ship as seen on screen.
            Ship.Renderer.DrawShipGhost(uiScreenRect.Center, Ship.WorldRotation - Sim!.Camera.WorldRotation, Color * factor * colorScale, scale, bounds.Center);
        }
        // The special drawing comes after the ghost, so it lies on top and receives the current
        // _alpha.
        if (special?.HasSpecialIndicator == true)
            special.DrawSpecialIndicator(pixelRect, uiScreenRect, colorScale, _alpha);
    }

    public override string? GetMouseoverText()
    {
        Color? nameColor = default;
        if (Game.Gui.GetSelectionState() is LocalFtlJumpState && IsValidFtlDestination())
            nameColor = Game.Gui.Rules.FtlPointColor;

        string mouseoverText = Sim.Mode.GetShipMouseOverText(Ship, nameColor);
        string? nonMouseoverText = GetNonMouseoverText();
        // Any non-mouseover text, such as the FTL fuel cost, goes on its own line above the ship's
        // mouseover text.
        return nonMouseoverText != null ? $"{nonMouseoverText}\n{mouseoverText}" : mouseoverText;
    }

    public override string? GetNonMouseoverText()
    {
        if (Game.Gui.GetSelectionState() is LocalFtlJumpState jumpState
            && IsValidFtlDestination())
        {
            // The cost covers the ships the jump state would send to this ship's deterministic
            // centre, and the call also reports whether a downgraded FTL drive is strained.
            int fuelCost = Sim.GetTotalFtlJumpFuelCost(jumpState.GetJumpingShips(Ship.DetWorldCenter), Ship, 
                out bool isFtlDriveDowngradeStrained);
            return fuelCost.ToXmlFuelCostString(isFtlDriveDowngradeStrained);
        }

        return base.GetNonMouseoverText();
    }

    public override void OnClicked()
    {
        // The camera is focused instead of the selection being changed when focus-cursor mode is
        // on, when this ship is already the single selected ship, or when it cannot be selected.
        if (Inputs.View.FocusCursorMode || Sim.PlayerInput.GetSingleSelectedShip(true) == Ship || !Ship.IsSelectable)
        {
            Sim.Camera.ViewController.FocusOn(Ship, Inputs.Game.AppendSelection, true, false, true, false, false, 
                false, true);
            return;
        }
        
        // Without append the selection is replaced; with append, clicking an already selected ship
        // deselects it.
        if (!Inputs.Game.AppendSelection)
            Sim.PlayerInput.ClearSelectedShips();

        if (Inputs.Game.AppendSelection && Sim.PlayerInput.IsShipSelected(Ship))
            Sim.PlayerInput.DeselectShip(Ship);
        else
            Sim.PlayerInput.SelectShip(Ship);

        // The select sound plays after selecting and after deselecting alike.
        App.Audio.Play(Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
    }

    public override void OnFocusClicked()
    {
        Sim.Camera.ViewController.FocusOn(Ship, append: false, playSound: true,
            cancelOnArrival: (bool)Inputs.View.FocusCursorMode);
    }

    virtual public bool IsValidFtlDestination()
    {
        if (Game == null)
            return false;

        // Valid when the ship is a usable FTL point and at least one selected ship able to execute
        // commands has FTL drives and its bounding circle lies at least its LocalJumpMinDistance
        // from this ship's centre.
        return Ship.IsUsableFtlPointForLocalPlayer && Sim.PlayerInput.SelectedCommandExecutableShips
            .Any(s => s.Ftl.HasFtlDrives && s.DetWorldBoundingCircle.DistanceTo(Ship.DetWorldCenter) >= s.Rules.LocalJumpMinDistance);
    }
}
