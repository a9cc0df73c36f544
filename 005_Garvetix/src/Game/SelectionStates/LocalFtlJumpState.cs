/*
 * Lets the player pick an in-system FTL jump target and turns a click on it into one local jump
 * command per qualifying selected ship. The target can be a ship or stasis landmark from the UI
 * command context, or a valid ship under the cursor. GetDestination supplies the target and its
 * ObjectID, GetJumpingShips filters the selected ships against it, and the fuel-cost query decides
 * whether a click is accepted. Every input and draw call recomputes all of these. On deselection
 * the camera is refocused from the saved targets, location and zoom.
 */
using Garvetix.Simulation.Cameras;
using Halfling.Pooling;
using static Garvetix.Input.Inputs.Game;
using static Garvetix.Input.Inputs.General;
using Garvetix.Game.Gui;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling;
using Halfling.Graphics;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships.Commands;
using MPInputs = Garvetix.Game.Multiplayer.MPInputs;

namespace Garvetix.Game.SelectionStates;

internal class LocalFtlJumpState : BaseSelectionState
{
    /// <summary>
    /// Ships the camera refocuses on at deselection; the list is emptied after every deselection.
    /// </summary>
    private readonly List<Ship> _restoreFocusTargets = new List<Ship>();

    /// <summary>
    /// When set, the next deselection skips the camera restore; it is reset on every deselection,
    /// so it affects only one.
    /// </summary>
    private bool _skipNextZoomRestore;

    private float _restoreCamZoom;

    private Vector2 _restoreCamLoc;

    public GameGuiRules Rules => base.Game.Gui.Rules;

    public override IndicatorInteractionsMode AllowIndicatorInteractions => IndicatorInteractionsMode.Partial;

    public LocalFtlJumpState(GameRoot game)
        : base(game)
    {
    }

    public override void OnDeselected()
    {
        if (!base.Game.Gui.ShipGui.HasOpenToolbox && !_skipNextZoomRestore)
        {
            // Vanished ships are dropped first because the count below picks the focus mode; if
            // none remain, the camera falls back to the stored fixed location.
            _restoreFocusTargets.RemoveAll((Ship ft) => !ft.ExistsInSim(base.Sim));
            switch (_restoreFocusTargets.Count)
            {
                case 0:
                    base.Sim.Camera.ViewController.FocusOn(new FixedPointFocusTarget(_restoreCamLoc));
                    break;
                case 1:
                    base.Sim.Camera.ViewController.FocusOn(_restoreFocusTargets[0]);
                    break;
                default:
                    base.Sim.Camera.ViewController.FocusOn(_restoreFocusTargets, append: false);
                    break;
            }
            base.Sim.Camera.ViewController.FRTargetZoomScale = _restoreCamZoom;
        }
        _skipNextZoomRestore = false;
        _restoreFocusTargets.Clear();
    }

    public override void Input()
    {
        Vector2? dest = GetDestination(out var destID);
        bool fuelAffordable = false;
        if (dest.HasValue)
        {
            // Only the affordability flag is used here. Without a destination fuelAffordable stays
            // false, so the cursor shows invalid.
            base.Sim.GetTotalFtlJumpFuelCost(GetJumpingShips(dest), dest.Value, out fuelAffordable);
        }
        base.Game.Cursor = (dest.HasValue && fuelAffordable) ? Rules.FtlJumpCursor : WidgetRules.Instance.InvalidCursor;
        if (UseTool.WasReleased)
        {
            if (dest.HasValue && fuelAffordable)
            {
                PlotFtlJump(dest.Value, destID);
            }
            else
            {
                base.Game.Gui.PlayErrorSound();
            }
        }
    }

    public override void NoInput()
    {
        Vector2? dest = GetDestination(out var destID);
        if (dest.HasValue)
        {
            base.Sim.GetTotalFtlJumpFuelCost(GetJumpingShips(dest), dest.Value, out var fuelAffordable);
            if (fuelAffordable)
            {
                base.Game.Cursor = Rules.FtlJumpCursor;
                // Unlike Input, this path reacts to UIClick rather than UseTool. When there is
                // neither a destination nor a UI command context, it leaves the cursor unchanged.
                if (UIClick.WasReleased)
                {
                    PlotFtlJump(dest.Value, destID);
                }
            }
            else
            {
                base.Game.Cursor = WidgetRules.Instance.InvalidCursor;
                if (UIClick.WasReleased)
                {
                    base.Game.Gui.PlayErrorSound();
                }
            }
        }
        else if (base.Game.Gui.UICommandContext != null)
        {
            base.Game.Cursor = WidgetRules.Instance.InvalidCursor;
            if (UIClick.WasReleased)
            {
                base.Game.Gui.PlayErrorSound();
            }
        }
    }

    public override void DrawUnderlay()
    {
        Vector2? dest = GetDestination(out var _);
        // With no valid target, lines still follow the mouse and are drawn at half alpha.
        Vector2 destLoc = dest ?? base.Sim.WorldMouseLoc;
        float scale = base.Sim.Camera.WorldUniformScale;
        foreach (Ship jumpingShip in GetJumpingShips(dest))
        {
            // The dash offset is the negated clock time times pulse speed and camera scale, so the
            // line pattern moves continuously over time.
            Rules.FtlJumpLine.Draw(jumpingShip.WorldCenter, destLoc, dest.HasValue ? Color.White : new Color(1f, 1f, 1f, 0.5f), scale, (float)(-App.Clock.Time) * Rules.FtlJumpLinePulseSpeed * scale);
        }
    }

    public override void DrawGuiOverlay()
    {
        using TempDictionary<Ship, (int FuelCost, float Distance)> fuelCostPerShip = TempDictionary<Ship, (int, float)>.Alloc();
        Vector2? dest = GetDestination(out var _);
        using TempList<Ship> ships = TempList<Ship>.Alloc(GetJumpingShips(dest));
        if (ships.Count == 0)
        {
            return;
        }
        // Without a target, cost is previewed against the mouse position, so the tooltip still
        // shows distance and fuel over empty space. fuelCostPerShip receives each ship's cost and
        // distance.
        int totalFuelCost = ((!dest.HasValue) ? base.Sim.GetTotalFtlJumpFuelCost(ships, base.Sim.WorldMouseLoc, out var TooltipPassable, fuelCostPerShip) : base.Sim.GetTotalFtlJumpFuelCost(ships, dest.Value, out TooltipPassable, fuelCostPerShip));
        using TempStringBuilder _ = TempStringBuilder.Alloc(out var Sb);
        if (ships.Count == 1)
        {
            Ship Ship = ships[0];
            Ship Ship2 = Ship;
            int FuelAvailable = Ship2.Ftl.GetTotalFuel();
            // Distance is divided by 1000 before formatting, so 25000 reads as 25.
            float FuelDistance = fuelCostPerShip[Ship2].Distance / 1000f;
            Sb.AppendLine(Strings.FormatText("Hud/DistFmt", FuelDistance));
            Sb.Append(totalFuelCost.ToXmlFuelCostAndAvailableString(FuelAvailable));
        }
        else
        {
            foreach (Ship Ship in ships)
            {
                (int fuelCost, float distance) = fuelCostPerShip[Ship];
                int FuelAvailable2 = Ship.Ftl.GetTotalFuel();
                float FuelDistance2 = distance / 1000f;
                Sb.AppendLine($"{Ship.Metadata.XmlShipName}: {fuelCost.ToXmlFuelCostAndAvailableString(FuelAvailable2)} ({Strings.FormatText("Hud/DistFmt", FuelDistance2)})");
            }
            Sb.Append(Strings.FormatText("GalaxyMap/TotalFuelCostFmt", totalFuelCost.ToXmlFuelCostString(TooltipPassable)));
        }
        DrawTextUnderCursor(Sb.ToString());
    }

    public IEnumerable<Ship> GetJumpingShips(Vector2? dest)
    {
        // A lazy query, so each enumeration rereads the current selection. With no destination,
        // every selected command-executable ship with FTL drives qualifies. With a destination,
        // ships whose bounding circle lies closer to it than their LocalJumpMinDistance are left
        // out.
        return from s in base.Sim.PlayerInput.SelectedCommandExecutableShips
               where s.Ftl.HasFtlDrives && (!dest.HasValue || s.DetWorldBoundingCircle.DistanceTo(dest.Value) >= s.Rules.LocalJumpMinDistance)
               select s;
    }

    private void PlotFtlJump(Vector2 dest, ObjectID destID)
    {
        foreach (Ship jumpingShip in GetJumpingShips(dest))
        {
            // Each ship gets its own command with a freshly allocated local command ID, queued
            // through the network manager rather than applied directly.
            FtlLocalJumpCommand Com = new FtlLocalJumpCommand(jumpingShip, jumpingShip.Commands.AllocLocalCommandID(), destID);
            base.Game.NetManager.EnqueueInput(new MPInputs.MPEnqueueCommandsInput(Com));
        }
        base.Game.Gui.StateSelectionManager.ClearSelected();
        App.Audio.Play(GameApp.Rules.Game.GameGui.PlotCourseSound, AudioGroups.Interface);
    }

    private Vector2? GetDestination(out ObjectID destID)
    {
        // A ship is a valid target if it is a usable FTL point for at least one player who owns a
        // ship able to jump to its center. The set removes duplicate player indices before the
        // check.
        bool _IsValid(Ship dest)
        {
            using TempHashSet<int> PlayerIndices = TempHashSet<int>.Alloc(GetJumpingShips(dest.DetWorldCenter).Select((Ship s) => s.Metadata.PlayerIndex));
            return PlayerIndices.Any(dest.IsUsableFtlPointFor);
        }
        CommandContext uICommandContext = base.Game.Gui.UICommandContext;
        // Checked in order: ship context, landmark context, then ship under cursor. If a context
        // exists but its target fails, the cursor is not consulted and null is returned.
        if (uICommandContext is CommandContext.ShipContext ShipCtx)
        {
            if (_IsValid(ShipCtx.Ship))
            {
                destID = ShipCtx.Ship.UniqueID;
                return ShipCtx.Ship.DetWorldCenter;
            }
        }
        else if (uICommandContext is CommandContext.StasisLandmarkContext LandmarkCtx)
        {
            if (LandmarkCtx.Landmark.IsUsableFtlPointForLocalPlayer && !LandmarkCtx.Landmark.IsEnemy && GetJumpingShips(LandmarkCtx.Landmark.WorldLocation).Any())
            {
                // The destination ID is the spawner's reserved object ID, not one belonging to the
                // landmark.
                destID = LandmarkCtx.Landmark.StasisSpawner.ReservedObjectID;
                return LandmarkCtx.Landmark.WorldLocation;
            }
        }
        else if (base.Sim.PlayerInput.GetShipUnderCursor(_IsValid) is Ship Ship)
        {
            destID = Ship.UniqueID;
            return Ship.DetWorldCenter;
        }
        destID = default(ObjectID);
        return null;
    }
}
