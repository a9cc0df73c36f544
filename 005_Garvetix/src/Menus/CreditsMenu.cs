/*
 * Builds a credits screen from a background, a scroll box filled from the credits file, and a
 * close button that pops this state from the director. Each line containing '|' becomes a
 * two-column row: the text before the first bar is right-aligned in the left half, and the text
 * after it is left-aligned in the right half. Any other line becomes a single centred-width label.
 * Each Input call advances the vertical scroll bar by elapsed time, so the credits roll on their
 * own unless the scroll wheel is mid smooth-scroll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Dialogs;
using Halfling.ObjectBits;
using Halfling.Logging;
using Halfling.Input;
using Garvetix.Game;
using Halfling.IO;
using Halfling.Gui.Components.Text;
using Garvetix.Input;
using Garvetix.Rules;
using Halfling.Utility;
using Garvetix.Localization;

namespace Garvetix.Menus
{
	class CreditsMenu : GuiRoot
	{
		private readonly ScrollBox _creditsBox;

		public CreditsMenu() : base(null, true)
		{
			var background = new MenuBackground(GameApp.Rules.Game.Backgrounds.GetStyleByID(GameApp.Rules.Menus.CreditsBackgroundID),
				GameApp.Rules.Menus.MenuBackgroundLensSize, null);
			AddChild(background);
			// The box spans the full width at the vertical middle, and its height grows up to the
			// root widget. Its vertical bar has zero width, so it is invisible, but its Value
			// still drives the automatic roll in Input.
			_creditsBox = new ScrollBox
			{
				NineSlice = { Flags = 0 },
				AnchorRect = new Rect(0, 0.5f, 1, 0),
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.GrowAndShrink,
					Anchor = new Vector2D(0.5f, 0.5f),
					Bounds = RootWidget
				},
				Children = {LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom, WidgetPadding = new Vector2D(0, 4f), BorderPadding = new Borders(25, 100, 25, 100)},
				ScrollBarController =
				{
					ShowHorizontal = ScrollBarShowMode.Auto,
					ShowVertical = ScrollBarShowMode.Off
				},
				HorizontalScrollBar = {SelfActive = false},
				VerticalScrollBar = {Width = 0},
			};
			AddChild(_creditsBox);
			// ReadLines reads the file lazily during the loop, and a missing file throws out of
			// the constructor.
			IEnumerable<string> lines = File.ReadLines(Paths.CreditsFile);
			foreach (string line in lines)
			{
				string[] parts = line.Split('|');
				// Only parts[0] and parts[1] are used, so "a|b|c" shows "a" and "b" and drops "c".
				// An empty line gives one part and so adds an empty label.
				if (parts.Length > 1)
				{
					var sb = new SimpleBox
					{
						NineSlice = { Flags = 0 }, AutoSize = { AutoHeightMode = AutoSizeMode.GrowAndShrink }
					};
					_creditsBox.AddChild(sb);
					var label1 = new Label
					{
						Text = parts[0].Trim(),
						TextRenderer =
						{
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = Halfling.Graphics.Text.HAlignment.Right, XmlFormatting = true,
						},
						PercentileRect = new Rect(0, 0, 50, 100), Right = -10,
						AutoSize = { AutoHeightMode = AutoSizeMode.GrowAndShrink }
					};
					sb.AddChild(label1);

					var label2 = new Label
					{
						Text = parts[1].Trim(),
						TextRenderer =
						{
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = Halfling.Graphics.Text.HAlignment.Left, XmlFormatting = true,
						},
						PercentileRect = new Rect(50, 0, 50, 100), Left = 10,
						AutoSize = { AutoHeightMode = AutoSizeMode.GrowAndShrink }
					};
					sb.AddChild(label2);
				}
				else
				{
					var label = new Label()
					{
						Text = line.Trim(),
						TextRenderer = { Font= WidgetRules.Instance.ShadowFont, XmlFormatting = true },
						AutoSize = { AutoHeightMode = AutoSizeMode.GrowAndShrink }
					};
					_creditsBox.AddChild(label);
				}
			}

			var backBtn = new Button()
			{
				AnchorRect = AnchorPresets.TopRight,
				Rect = new Rect(-40, 8, 32, 32),
				Text = "X",
				Hotkey = Inputs.General.Cancel
			};
			backBtn.Clicked += (s, ea) => App.Director.PopState(this);
			AddChild(backBtn);
		}

		public override void Input()
		{
			_creditsBox.VerticalScrollBar.Interval = 0;
			// A smooth wheel scroll in progress takes priority, so the automatic roll does not
			// fight it.
			if (!_creditsBox.ScrollWheelController.IsSmoothScrolling)
			{
				// This rolls at 20 units per second; at 60 frames per second that is about 0.33
				// per frame.
				_creditsBox.VerticalScrollBar.Value += (float)App.Clock.DeltaTime * 20f;
				_creditsBox.VerticalScrollBar.ClampValue();
			}

			// Runs after the scroll step so normal input such as the wheel and the Cancel hotkey
			// is still processed.
			base.Input();
		}
	}
}
