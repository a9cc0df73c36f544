using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Modes.Bounty;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Game.Multiplayer.MPInputs;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Dialogs;

namespace Garvetix.Game.Gui
{
	using DialogResponse =  ThreeButtonDialog.DialogResponse;

	internal class MapNodeFlyOut : WindowBox
	{
		/// <summary>
		/// The fly-out names the node, shows its planet when it has one, adds what the mode tells of
		/// the node, and offers the jumps that apply: viewing the sector (the current node, or one
		/// the mode lets the player enter freely), plotting a course to another node, and cancelling
		/// the course already plotted to it.
		/// </summary>
		public MapNodeFlyOut(MapNode node, GameRoot game)
		{
			if (node == null)
				throw new ArgumentNullException(nameof(node));
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			Node = node;
			Game = game;
			Width = 300f;
			TitleText = node.Name;
			AutoSize.AutoHeightMode = AutoSizeMode.Fill;
			ToolTipDisplay = game.Gui.ToolTipLabelRight;

			if (node.AttachedObject is MapPlanetObject)
			{
				var planet = new SimpleBox
				{
					NineSlice = { Flags = NineSliceFlags.None },
					DockMode = DockMode.Top,
					Height = 150f,
				};
				planet.Components.Add(new WidgetDelegatedRenderer(OnRenderPlanet, planet));
				DockedChildren.Add(planet);
			}

			game.Mode.AddCustomNodeFlyOutInfo(node, DockedChildren);

			if (node == game.CurrentMapNode || game.Mode.AllowFreeMapNodeSwitch(node))
			{
				var viewBtn = new Button { DockMode = DockMode.Top, Height = 40f, TextProvider = Strings.KeyString("GalaxyMap/ViewSector") };
				viewBtn.Clicked += OnViewSectorClicked;
				DockedChildren.Add(viewBtn);
			}
			if (node != game.CurrentMapNode)
			{
				var fuelCostPerShip = new Dictionary<Ship, int>();
				int total = game.Sim.GetTotalFtlJumpFuelCost(node, false, false, fuelCostPerShip);
				var plotBtn = new Button { DockMode = DockMode.Top, Height = 40f, TextProvider = Strings.KeyString("GalaxyMap/PlotCourse") };
				plotBtn.ToolTips.Text = GetFuelCostBreakdown(fuelCostPerShip, total);
				plotBtn.Clicked += OnPlotCourseClicked;
				DockedChildren.Add(plotBtn);
			}
			if (game.DestinationMapNode.Displayed == node)
			{
				var cancelBtn = new Button { DockMode = DockMode.Top, Height = 40f, TextProvider = Strings.KeyString("GalaxyMap/CancelJump") };
				cancelBtn.Clicked += OnCancelCourseClicked;
				DockedChildren.Add(cancelBtn);
			}

			Activated += OnActivated;
			Deactivated += OnDeactivated;
		}

		private string GetFuelCostBreakdown(Dictionary<Ship, int> fuelCostPerShip, int total)
		{
			StringBuilder builder = new StringBuilder();
			foreach ((Ship ship, int fuelCost) in fuelCostPerShip)
			{
				float ftlEff = ship.Ftl.FtlFuelCostEfficiency;
				builder.AppendLine(Strings.FormatText(
					"FuelCostBreakdown/FuelForShipFmt",
					ship.Metadata.XmlSafeShipName, ftlEff * 100f, fuelCost.ToXmlFuelString(16)));
			}
			builder.AppendLine();
			builder.Append(Strings.FormatText(
				"FuelCostBreakdown/TotalFuelUsedFmt", total.ToXmlFuelCostString(Game, null)));
			return builder.ToString();
		}

		private void OnActivated(object sender, EventArgs e)
		{
			// We wait a frame so we get up-to-date widget bounds and matrices which we need
			Game.Gui.AddOneTimePreInputOrDrawCallback(OnFirstInputOrDraw, int.MaxValue);
		}

		private static void OnDeactivated(object sender, EventArgs e)
		{
			// The buy-fuel default amount is cleared whenever the fly-out closes.
			BuyFuelDialog.DefaultFuelAmount = null;
		}

		private void OnFirstInputOrDraw(IGuiRoot root)
		{
			Vector2 worldPos = Game.Map.Viewport.TransformScreenPointFromWorld(Node.Location);
			Vector2 guiPoint = root.TransformToUI(worldPos);
			// Move to be near the node icon, but not covering the entire screen
			X = (guiPoint.X > root.RectProvider.ScreenRect.Center.X)
				? guiPoint.X - 100f - Size.X // Place to the left
				: guiPoint.X + 100f; // Place to the right
			// The minimum is floored at 50 so that on screens shorter than the fly-out plus
			// margins the upper bound never drops below the lower one. With a 600-high screen and
			// a 200-high fly-out, Y stays within 50 to 350.
			Y = Mathx.Clamp(guiPoint.Y - Size.Y / 2f, 50f, Mathx.Max(root.RectProvider.ScreenRect.Height - Size.Y - 50f, 50f));
		}

		private void OnRenderPlanet(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
		{
			MapPlanetObject mapPlanetObj = (MapPlanetObject)Node.AttachedObject;
			// Drawing uses the shorter side of a centered square so the planet is not stretched.
			float minWh = Mathx.Min(uiScreenRect.Width, uiScreenRect.Height);
			Rect rect = Rect.CenteredOn(uiScreenRect.Center, new Vector2(minWh, minWh));
			mapPlanetObj.Planet.Draw(rect, mapPlanetObj.LightNormal, Game.Map.Clock.Time, colorScale);
		}

		private async void OnViewSectorClicked(object sender, EventArgs e)
		{
			this.SelfActive = false;
			MapNode currentMapNode = Node;
			await Game.Map.Game.JumpToNode(currentMapNode, null);
		}

		private async void OnPlotCourseClicked(object sender, EventArgs e)
		{
			// If no selected ship can jump, all ships go; otherwise the user may be asked
			bool? selectedOnly = !Game.Sim.PlayerInput.SelectedShips.Any(s => s.Ftl.HasFtlDrives) ? false : default(bool?);

			var enqueueInput = new MPEnqueueCommandsInput(false, false); 
			foreach (Ship ship in Game.Sim.Ships.LocalPlayerSignificantShips)
			{
				if (ship.Ftl.HasFtlDrives && ship.Commands.CanExecuteCommands)
				{
					if (!ship.IsSelected)
					{
						if (!selectedOnly.HasValue)
						{
							int fuelCostAllShips =
								Game.Sim.GetTotalFtlJumpFuelCost(Node, false, false, null);
							int fuelCostSelectedShips =
								Game.Sim.GetTotalFtlJumpFuelCost(Node, false, true, null);
							var dialog = new ThreeButtonDialog(
								Strings.GetText("GalaxyMap/PlotCourseOnlySelectedMsg"),
								Strings.FormatText("GalaxyMap/PlotCourseAllShipsFmt", fuelCostAllShips.ToXmlFuelCostString(Game, null)),
								Strings.FormatText("GalaxyMap/PlotCourseSelectedShipsFmt", fuelCostSelectedShips.ToXmlFuelCostString(Game, null)),
								null);
							// Each option is enabled only when the player's fuel covers its total
							// cost.
							dialog.Option1Button.SelfInputActive = fuelCostAllShips <= Game.LocalPlayerState.FtlFuel;
							dialog.Option2Button.SelfInputActive = fuelCostSelectedShips <= Game.LocalPlayerState.FtlFuel;
							await App.Director.PushState(dialog, PopTaskMode.Nowish);
							if (dialog.Response == DialogResponse.Option1)
								selectedOnly = false;
							else if (dialog.Response == DialogResponse.Option2)
								selectedOnly = true;
							else
								return;
						}
						if (selectedOnly == true)
						{
							// Unselected ships don't jump; cancel any jump they already have
							if (ship.Commands.CurDisplayedCommand is FtlJumpCommand currentJumpCommand)
							{
								Game.NetManager.EnqueueInput(new MPRemoveCommandInput(currentJumpCommand));
							}
							continue;
						}
					}
					// All jumps go out in one input, so the ships are enqueued together.
					enqueueInput.Commands.Add(new FtlJumpCommand(ship, Game.AllocLocalCommandID()));
				}
			}
			// Check whether input is empty, which can happen 
			// if some ships were selected and don't have the command, and the user has no fuel at all
			if (enqueueInput.IsEmpty)
			{
				// The notice is shown only in selected-only mode. When all ships were chosen, an
				// empty input just returns silently.
				if (selectedOnly == true)
				{
					OneButtonDialog.Show(
						Strings.GetText("GalaxyMap/PlotCourseNoneSelected"), null);
				}
				return;
			}
			Game.DestinationMapNode = Node;
			SelfActive = false;

			// Enqueue jump
			Game.NetManager.EnqueueInput(enqueueInput);

			// Map interaction stays blocked while the plot-course sound plays. The game may be
			// disposed during that await, so it is checked before unblocking.
			Game.BlockMapInteraction();
			await App.Audio.Play(Game.Rules.GameGui.PlotCourseSound, AudioGroups.Interface, false).UntilStopped();
			if (!Game.IsDisposed)
			{
				Game.UnblockMapInteraction();
				await Game.JumpToNode(Game.CurrentMapNode, null);
			}
		}

		private void OnCancelCourseClicked(object sender, EventArgs e)
		{
			Game.DestinationMapNode = null;
			SelfActive = false;
		}

		public MapNode Node { get; }
		public GameRoot Game { get; }
	}
}
