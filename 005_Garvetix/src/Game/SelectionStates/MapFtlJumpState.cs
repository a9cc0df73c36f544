/*
 * Lets the player choose a galaxy-map node to jump to. It draws a course preview and fuel tooltip
 * for the hovered node and, on click, queues a destination request for the fleet. The fleet is the
 * human player's significant ships with FTL drives, gathered fresh on each draw and each plot. If
 * any ship cannot afford the jump, a confirmation dialog is awaited before the request is queued.
 */
using Halfling.Pooling;
using static Garvetix.Input.Inputs.General;
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Halfling.Timing;
using Halfling;
using Halfling.Graphics;
using Halfling.Gui.Dialogs;
using Garvetix.Gui;
using Garvetix.Localization;
using MPInputs = Garvetix.Game.Multiplayer.MPInputs;

namespace Garvetix.Game.SelectionStates;

internal class MapFtlJumpState : BaseSelectionState
{
    public MapRules Rules => base.Game.Map.Rules;

    public Time TimeActivated { get; private set; }

    public MapFtlJumpState(GameRoot game)
        : base(game)
    {
    }

    public override void OnSelected()
    {
        TimeActivated = App.Clock.Time;
    }

    public override void DrawMapUnderlay(float scale)
    {
        // Nothing is drawn while Gui.Reacted is set; the overlay follows the same rule.
        if (!base.Game.Gui.Reacted)
        {
            MapNode Node = base.Map.Nodes.GetNodeUnderCursor();
            if (Node != null && base.Map.Nodes.CanJumpTo(Node))
            {
                base.Map.Nodes.DrawCoursePath(Node);
            }
            else
            {
                // For an empty or unreachable spot, a half-transparent straight line runs from the
                // current node to the mouse instead of a full course path.
                base.Map.Nodes.DrawCourseLine(base.Game.CurrentMapNode.Location, base.Map.WorldMouseLoc, new Color(1f, 1f, 1f, 0.5f));
            }
        }
    }

    public override void DrawMapOverlay(float scale)
    {
        if (base.Game.Gui.Reacted)
        {
            return;
        }
        using TempList<Ship> TempList = TempList<Ship>.Alloc();
        GetShipsToJump(TempList);
        if (TempList.Count == 0)
        {
            return;
        }
        using TempDictionary<Ship, int> FuelCostPerShip = TempDictionary<Ship, int>.Alloc();
        MapNode Node = base.Map.Nodes.GetNodeUnderCursor();
        int TotalFuelCost;
        bool AffordableForEveryShip;
        float distance;
        // The two cost overloads differ: for a jumpable node the map supplies the distance;
        // otherwise it is measured straight from the current node to the mouse. That way the
        // tooltip still previews cost for invalid spots while the cursor shows invalid.
        if (Node != null && base.Map.Nodes.CanJumpTo(Node))
        {
            TotalFuelCost = base.Map.GetTotalFtlJumpFuelCost(TempList, Node, out AffordableForEveryShip, out distance, FuelCostPerShip);
            base.Game.Cursor = base.Game.Gui.Rules.FtlJumpCursor;
        }
        else
        {
            distance = base.Game.CurrentMapNode.Location.DistanceTo(base.Map.WorldMouseLoc);
            TotalFuelCost = base.Map.GetTotalFtlJumpFuelCost(TempList, distance, out AffordableForEveryShip, FuelCostPerShip);
            base.Game.Cursor = WidgetRules.Instance.InvalidCursor;
        }
        using (TempStringBuilder.Alloc(out var Sb))
        {
            // A single ship shows the distance and its cost against its own fuel. Several ships
            // get one line each, plus a total formatted with whether every ship can afford it.
            if (TempList.Count == 1)
            {
                Ship Ship = TempList[0];
                Ship Ship2 = Ship;
                int FuelAvailable = Ship2.Ftl.GetTotalFuel();
                Sb.AppendLine(Strings.FormatText("GalaxyMap/JumpDistanceFmt", distance));
                Sb.Append(TotalFuelCost.ToXmlFuelCostAndAvailableString(FuelAvailable));
            }
            else
            {
                foreach (Ship Ship in TempList)
                {
                    int FuelCost = FuelCostPerShip.GetCount(Ship);
                    int FuelAvailable2 = Ship.Ftl.GetTotalFuel();
                    Sb.AppendLine($"{Ship.Metadata.XmlShipName}: {FuelCost.ToXmlFuelCostAndAvailableString(FuelAvailable2)}");
                }
                Sb.Append(Strings.FormatText("GalaxyMap/TotalFuelCostFmt", TotalFuelCost.ToXmlFuelCostString(AffordableForEveryShip)));
            }
            DrawTextUnderCursor(Sb.ToString());
        }
    }

    public override void Input()
    {
        // Acts on press of UIClick, whereas the local jump state acts on release.
        if (UIClick.WasPressed)
        {
            MapNode Node = base.Map.Nodes.GetNodeUnderCursor();
            if (Node != null && base.Map.Nodes.CanJumpTo(Node))
            {
                PlotCourse(Node);
            }
            else
            {
                base.Game.Gui.PlayErrorSound();
            }
        }
    }

    /// <summary>
    /// Because this is async void, Input returns at once while the dialog is pending. The temporary
    /// list and dictionary stay alive across the await because their using scopes span it. Costs
    /// are recomputed here rather than taken from the overlay.
    /// </summary>
    private async void PlotCourse(MapNode dest)
    {
        using TempList<Ship> Ships = TempList<Ship>.Alloc();
        GetShipsToJump(Ships);
        using TempDictionary<Ship, int> FuelCostPerShip = TempDictionary<Ship, int>.Alloc();
        base.Map.GetTotalFtlJumpFuelCost(Ships, dest, out var AffordableForEveryShip, out var _, FuelCostPerShip);
        if (!AffordableForEveryShip)
        {
            TwoButtonDialog.DialogResponse response;
            using (TempStringBuilder.Alloc(out var Sb))
            {
                Sb.AppendLine(Strings.GetText("GalaxyMap/InsufficientFuel"));
                Sb.AppendLine();
                foreach (Ship Ship in Ships)
                {
                    int FuelCost = FuelCostPerShip[Ship];
                    int FuelAvailable = Ship.Ftl.GetTotalFuel();
                    Sb.AppendLine($"{Ship.Metadata.XmlShipName}: {FuelCost.ToXmlFuelCostAndAvailableString(FuelAvailable)}");
                }
                response = await TwoButtonDialog.Show(Sb.ToString());
            }
            // Option2 cancels; any other response goes on to queue the jump even though some ships
            // lack fuel.
            if (response == TwoButtonDialog.DialogResponse.Option2)
            {
                return;
            }
        }
        // A single input names only the node; no per-ship commands are built, unlike the local
        // jump.
        MPInputs.MPSetDestinationMapNodeInput Input = new MPInputs.MPSetDestinationMapNodeInput(dest);
        base.Game.NetManager.EnqueueInput(Input);
        base.Game.Gui.StateSelectionManager.ClearSelected();
    }

    private void GetShipsToJump(List<Ship> ships)
    {
        // Appends without clearing, so each caller passes a freshly allocated list.
        ships.AddRange(base.Sim.Ships.HumanPlayerSignificantShips.Where((Ship s) => s.Ftl.HasFtlDrives));
    }
}
