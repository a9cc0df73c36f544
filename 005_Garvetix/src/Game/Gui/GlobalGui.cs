using System;
using Garvetix.Gui;
using Garvetix.GalaxyMap;
using Halfling.Geometry;
using Garvetix.Localization;
using Halfling.Gui;
using Garvetix.Input;
using Garvetix.Simulation;

namespace Garvetix.Game.Gui
{
	internal class GlobalGui : LayoutBox, IDisposable
	{
		public GlobalGui(GameRoot game, GameGui gui)
		{
			if (game == null)
				throw new ArgumentNullException("game");
			if (gui == null)
				throw new ArgumentNullException("gui");
			Game = game;
			NineSlice.Flags = NineSliceFlags.None;

			// Ensure right bottom is preserved when auto scaling
			AnchorRect = AnchorPresets.BottomRight;

			DockedChildren.BorderPadding = new Borders(10f);
			DockedChildren.RemainderPadding = new Borders(5f, 10f, 0f, 0f);
			DockedChildren.WidgetPadding = new Vector2(10f, 10f);
			DockedChildren.ClipChildren = false;
			Children.ClipChildren = false;
			Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;

			AutoSize.AutoHeightMode = AutoSizeMode.Dynamic;
			AutoSize.AutoWidthMode = AutoSizeMode.Dynamic;
			// An anchor of (1,1) makes auto-size growth extend up and left, keeping the
			// bottom-right corner fixed.
			AutoSize.Anchor = new Vector2(1f, 1f);
			// With InputBlockMode.None, clicks on empty parts of the panel pass through to the
			// world below.
			InputBlockMode = InputBlockMode.None;
			
			GlobalButtons = new LayoutBox();
			GlobalButtons.DockMode = DockMode.Left;
			GlobalButtons.AutoSize.AutoHeightMode = AutoSizeMode.Dynamic;
			GlobalButtons.AutoSize.AutoWidthMode = AutoSizeMode.Dynamic;
			GlobalButtons.NineSlice.Flags = NineSliceFlags.None;
			GlobalButtons.Children.WidgetPadding = new Vector2(10f, 10f);
			GlobalButtons.Children.LayoutAlgorithm = LayoutAlgorithms.TileBottomRightHorizontal;
			GlobalButtons.Children.ClipChildren = false;
			GlobalButtons.InputBlockMode = InputBlockMode.None;
			DockedChildren.Add(GlobalButtons);
			
			ToggleMapButton = new ImageButton(Rules.GalaxyMapIcon, Garvetix.Gui.WidgetRules.Instance.HudImageButton);
			ToggleMapButton.Size = new Vector2(50f, 50f);
			ToggleMapButton.ToolTips.TextProvider = Strings.KeyString("Hud/MapTip");
			ToggleMapButton.Hotkey = Inputs.Game.ToggleMap;
			ToggleMapButton.Clicked += OnToggleMapClicked;
			// Registered as an indicator blocker so indicators keep clear of the map button.
			gui.IndicatorBlockers.Add(ToggleMapButton);
			GlobalButtons.AddChild(ToggleMapButton);

			// The map mini-map
			Minimap = new Minimap(Game, gui);
			// While the minimap is active the panel resizes to fit its children. When the minimap
			// is inactive the size is held at its last set value.
			Minimap.SelfActivated += (a, b) => { AutoSize.AutoWidthMode = AutoSizeMode.Dynamic; AutoSize.AutoHeightMode = AutoSizeMode.Dynamic; };
			Minimap.SelfDeactivated += (a, b) => { AutoSize.AutoWidthMode = AutoSizeMode.Set; AutoSize.AutoHeightMode = AutoSizeMode.Set; };
			Children.Add(Minimap);
		}

		public void Dispose()
		{
			// Only the minimap is disposed here. The other children hold nothing that is released
			// in this class.
			Minimap.Dispose();
		}

		public GameRoot Game { get; }
		public SimRoot Sim
		{
			get { return Game.Sim; }
		}
		public GameGuiRules Rules
		{
			get { return Game.Rules.GameGui; }
		}

		public LayoutBox GlobalButtons { get; }
		public ImageButton ToggleMapButton { get; }

		private async void OnToggleMapClicked(object sender, EventArgs e)
		{
			// While the map is shown, the button closes the map by jumping back to the current
			// node and closes any open node fly-out first. When the map is hidden, it opens the
			// map with the camera centered on the current node.
			if (Game.ShowMap)
			{
				Game.Gui.CloseMapNodeFlyOut();
				await Game.JumpToNode(Game.CurrentMapNode, null);
			}
			else
			{
				Game.Map.Camera.Node.Location = Game.CurrentMapNode.Location;
				Game.ShowMap = true;
			}
		}

		public Minimap Minimap { get; }
	}
}
