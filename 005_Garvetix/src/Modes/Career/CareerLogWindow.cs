using System;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Career.Missions;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;

namespace Garvetix.Modes.Career
{
	/// <summary>
	/// The career log: a floating window with the mission log and the reputation standings, one
	/// tab each. Closing it only hides it, so the game mode shows the same window again.
	/// </summary>
	internal class CareerLogWindow : WindowBox
	{
		public GameRoot Game { get; }

		public CareerGameModeManager GameMode => (CareerGameModeManager)Game.Mode;

		public MissionsGuiRules Rules => GameMode.Rules.Gui.Missions;

		private readonly TabBox _tabs;

		public CareerLogWindow(GameRoot game)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			Game = game;

			TitleText = Strings.GetText("CareerMode/MissionLogTip");
			TitleLabel.TextRenderer.HAlignment = HAlignment.Left;
			TitleLabel.TextRenderer.Padding = new Borders(10f, 0f, 0f, 0f);
			Size = new Vector2(720f, 600f);
			ResizeController.MinSize = new Vector2(520f, 400f);
			// As in the comms window, the tab list draws up into the title bar strip.
			Children.ClipPadding = new Borders(0f, -34f, 0f, 0f);

			_tabs = new TabBox();
			_tabs.AnchorRect = AnchorPresets.Fill;
			_tabs.NineSlice.Flags = NineSliceFlags.None;
			_tabs.InputBlockMode = InputBlockMode.NoBlock;

			var tabListBox = _tabs.TabsListBox;
			tabListBox.NineSlice.RectProvider =
				new OffsetRectProvider(tabListBox.NineSlice.RectProvider, 0f, 34f, 0f, 0f);
			tabListBox.NineSlice.Flags = NineSliceFlags.Top | NineSliceFlags.Right;
			tabListBox.AutoSize.HeightPadding = 34f;
			tabListBox.Children.ClipPadding = new Borders(0f, -34f, 0f, 0f);
			tabListBox.Children.BorderPadding = new Borders(5f);
			tabListBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterTop;
			tabListBox.InputBlockMode = InputBlockMode.NoBlock;
			AddChild(_tabs);

			AddTab(Rules.LogIcon, Strings.KeyString("CareerMode/MissionLogTip"), pageBox => new MissionLogTab(pageBox, Game));
			AddTab(Rules.ReputationIcon, Strings.KeyString("ReputationLog/Fame"), pageBox => new ReputationTab(pageBox, Game));
			_tabs.TabsListBox.SelectedWidget = _tabs.TabsListBox.Children[0];

			WidgetRules.AddDialogTweens(this, null);
		}

		/// <summary>
		/// A page's content is built the first time its page box becomes active.
		/// </summary>
		private void AddTab(ISprite icon, ITextProvider tooltip, Action<ScrollBox> pageBoxFactory)
		{
			var tab = new ImageListItem(icon);
			tab.CopySettingsFrom(WidgetRules.Instance.TabButton);
			tab.ToolTips.TextProvider = tooltip;
			tab.ToolTipDisplay = Game.Gui.ToolTipLabelAbove;
			tab.Size = new Vector2(50f, 50f);
			tab.AutoSize.AutoWidthMode = AutoSizeMode.Disable;
			tab.ImageRectController.InnerRectMode = InnerRectMode.Fill;
			tab.ImageSprite.ScaleMode = SpriteScaleMode.Fit;

			var pageBox = new ScrollBox(TabBox.DefaultPageBox);
			pageBox.NineSlice.Flags = NineSliceFlags.None;
			pageBox.AnchorRect = AnchorPresets.Fill;

			_tabs.AddTab(tab, pageBox);
			if (pageBox.SelfActive)
				pageBoxFactory(pageBox);
			else
				pageBox.SelfActivated += OnActivated;

			void OnActivated(object sender, EventArgs e)
			{
				pageBox.SelfActivated -= OnActivated;
				pageBoxFactory(pageBox);
			}
		}
	}
}
