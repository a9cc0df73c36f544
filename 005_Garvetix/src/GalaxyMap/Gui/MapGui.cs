/*
 * Builds the map toolbar that shows, at the top centre, either a plot-course button or a
 * cancel-jump button. Which one shows depends on whether a destination node is displayed. The
 * plot-course button is registered with the game GUI's selection manager and paired with a
 * MapFtlJumpState, so selecting it enters that state and deactivating it deselects it. Cancelling
 * sends a multiplayer input that clears the destination instead of changing game state directly.
 * Each input pass refreshes which button is visible and whether input is enabled.
 */
using System;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Rects;

namespace Garvetix.GalaxyMap.Gui
{
	internal class MapGui : LayoutBox
	{
		readonly ImageListItem _ftlJumpBtn;
		readonly Button _cancelJumpBtn;

		public GameRoot Game { get; }

		public MapGui(GameRoot game, GameGui gameGui)
		{
			if (game == null) throw new ArgumentNullException(nameof(game));
			Game = game;

			NineSlice.Flags = NineSliceFlags.Left | NineSliceFlags.Right | NineSliceFlags.Bottom | NineSliceFlags.Center;
			AnchorRect = AnchorPresets.TopCenter;
			Y = 0;
			SelfActive = false;
			Components.Add(WidgetFader.ShowWhenMapDisplayed(game, true, true, new Vector2(0, -50)));
			AutoSize.AutoWidthMode = AutoSizeMode.Expand;
			AutoSize.AutoHeightMode = AutoSizeMode.Expand;
			AutoSize.Anchor = new Vector2(0.5f, 0);
			Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
			Children.BorderPadding = new Borders(5);
			Children.WidgetPadding = new Vector2(5);

			_ftlJumpBtn = new ImageListItem(game.Rules.GameGui.FtlJumpIcon, WidgetRules.Instance.ToolButton);
			_ftlJumpBtn.Height = 50;
			_ftlJumpBtn.AutoSize.AutoWidthMode = AutoSizeMode.Expand;
			_ftlJumpBtn.AutoSize.WidthPadding = 20;
			_ftlJumpBtn.TextProvider = Strings.KeyString("GalaxyMap/PlotCourse");
			_ftlJumpBtn.ToolTips.TextProvider = Strings.KeyString("GalaxyMap/PlotCourseTip");
			_ftlJumpBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("GalaxyMap/CantPlotCourseTip");
			_ftlJumpBtn.Hotkey = Inputs.Game.MapFtlJump;
			_ftlJumpBtn.ImageRectController.InnerRectMode = InnerRectMode.FixedSize;
			_ftlJumpBtn.ImageRectController.InnerRectSize = new Vector2(48, 48);
			_ftlJumpBtn.SelectionController.EnableDeselect = true;
			_ftlJumpBtn.SelectionController.DeselectWhenDeactivated = true;
			_ftlJumpBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			// Swaps the icon shader between its normal look and the disabled shader as the
			// button's input is enabled or disabled.
			_ftlJumpBtn.InputActivated += (s, e) =>
			{
				_ftlJumpBtn.ImageSprite.Shader = game.Rules.GameGui.FtlJumpIcon.Shader;
			};
			_ftlJumpBtn.InputDeactivated += (s, e) =>
			{
				_ftlJumpBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			};
			gameGui.SelectionStates.Add(_ftlJumpBtn, new MapFtlJumpState(game));
			AddChild(_ftlJumpBtn);

			_cancelJumpBtn = new Button(WidgetRules.Instance.BadButton);
			_cancelJumpBtn.Height = 50;
			_cancelJumpBtn.AutoSize.AutoWidthMode = AutoSizeMode.Expand;
			_cancelJumpBtn.AutoSize.WidthPadding = 40;
			_cancelJumpBtn.TextProvider = Strings.KeyString("GalaxyMap/CancelJump");
			_cancelJumpBtn.Clicked += OnCancelJumpClicked;
			AddChild(_cancelJumpBtn);

			WidgetRules.AddBlur(this);
			this.BeforeInputWhileActive(OnBeforeInput);
		}

		private void OnBeforeInput(object sender, EventArgs e)
		{
			// The two buttons are mutually exclusive on whether a destination is displayed.
			// Plotting stays disabled unless at least one of the local player's significant ships
			// has FTL drives.
			SelfInputActive = !Game.IsMapInteractionBlocked;
			_ftlJumpBtn.SelfActive = Game.DestinationMapNode.Displayed == null;
			_ftlJumpBtn.SelfInputActive = Game.Sim.Ships.LocalPlayerSignificantShips.Any(s => s.Ftl.HasFtlDrives);
			_cancelJumpBtn.SelfActive = Game.DestinationMapNode.Displayed != null;
		}

		private void OnCancelJumpClicked(object sender, EventArgs e)
		{
			// Routed through the net manager with a null destination, so the cancel arrives as an
			// ordinary queued input rather than an immediate local change.
			Game.NetManager.EnqueueInput(new MPSetDestinationMapNodeInput(null, false));
		}
	}
}
