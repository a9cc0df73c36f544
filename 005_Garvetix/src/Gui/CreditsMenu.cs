/*
 * Builds a full-screen credits screen from a menu background, a scroll box filled line by line
 * from the credits file, and a close button that pops this state. Each frame Input moves the
 * scroll position on its own, so the credits roll until the end unless the player is
 * wheel-scrolling.
 */
using Garvetix.Game;
using Garvetix.Input;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Rects;
using System;
using System.IO;
using System.Linq;

namespace Garvetix.Gui
{
    class CreditsMenu : GuiRoot
    {
        readonly ScrollBox _creditsBox;

        public CreditsMenu() : base(null, true)
        {
            var background = new MenuBackground(
                GameApp.Rules.Game.Backgrounds.GetStyleByID(GameApp.Rules.Menus.CreditsBackground.BackgroundStyle),
                GameApp.Rules.Menus.MenuBackgroundLensSize,
                GameApp.Rules.Menus.CreditsBackground.Planet);
            AddChild(background);

            _creditsBox = new ScrollBox();
            _creditsBox.NineSlice.Flags = NineSliceFlags.None;
            // The box is anchored to the vertical middle across the full width. With the grow
            // mode, the centre anchor and the RootWidget bounds below, it expands from the middle
            // as rows are added until it reaches the screen's size, and it scrolls after that.
            _creditsBox.AnchorRect = new Rect(0, 0.5f, 1, 0);
            _creditsBox.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
            _creditsBox.AutoSize.Anchor = new Vector2(0.5f, 0.5f);
            _creditsBox.AutoSize.Bounds = RootWidget;
            _creditsBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            _creditsBox.Children.WidgetPadding = new Vector2(0, 4);
            _creditsBox.Children.BorderPadding = new Borders(25, 100, 25, 100);
            _creditsBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
            _creditsBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Dynamic;
            _creditsBox.HorizontalScrollBar.SelfActive = false;
            // A zero width keeps vertical scrolling working while the bar itself is not visible.
            _creditsBox.VerticalScrollBar.Width = 0;
            AddChild(_creditsBox);

            foreach (var line in File.ReadLines(Paths.CreditsFile))
            {
                // A line without '|' splits into one element and becomes a heading. Otherwise only
                // the first two fields are used: "Music | Team" gives a right-aligned "Music" and
                // a left-aligned "Team", and any further fields are dropped.
                string[] words = line.Split('|');
                if (words.Length <= 1)
                {
                    // A down centered label
                    var head = new Label();
                    head.Text = line.Trim();
                    head.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
                    head.TextRenderer.XmlFormatting = true;
                    head.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
                    _creditsBox.AddChild(head);
                }
                else
                {
                    // A single line with two columns.
                    var group = new SimpleBox();
                    group.NineSlice.Flags = NineSliceFlags.None;
                    group.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
                    _creditsBox.AddChild(group);

                    {
                        var label = new Label();
                        label.Text = words[0].Trim();
                        label.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
                        label.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
                        label.TextRenderer.XmlFormatting = true;
                        // Left half of the row, with its edge 10 units in from the centre; the
                        // right column mirrors this, leaving a 20-unit gap between the columns.
                        label.PercentileRect = new Rect(0, 0, 50, 100);
                        label.Right = -10;
                        label.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
                        group.AddChild(label);
                    }

                    {
                        var label = new Label();
                        label.Text = words[1].Trim();
                        label.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
                        label.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
                        label.TextRenderer.XmlFormatting = true;
                        label.PercentileRect = new Rect(50, 0, 50, 100);
                        label.Left = 10;
                        label.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
                        group.AddChild(label);
                    }
                }
            }

            var closeBtn = new Button();
            closeBtn.AnchorRect = AnchorPresets.TopRight;
            closeBtn.Rect = new Rect(-40, 8, 32, 32);
            closeBtn.Text = "X";
            closeBtn.Hotkey = Inputs.General.Cancel;
            // A click or the Cancel hotkey removes this menu from the state stack.
            closeBtn.Clicked += (a, b) => Halfling.App.Director.PopState(this);
            AddChild(closeBtn);
        }

        public override void Input()
        {
            _creditsBox.VerticalScrollBar.Interval = 0;
            if (!_creditsBox.ScrollWheelController.IsSmoothScrolling)
            {
                // Advances 20 scroll units per second, about 0.33 per frame at 60 fps, and stops
                // at MaxValue at the bottom. It is skipped during smooth wheel scrolling so the
                // automatic motion does not fight the player's input.
                _creditsBox.VerticalScrollBar.Value = Halfling.Mathx.Min(_creditsBox.VerticalScrollBar.Value + (float)Halfling.App.Clock.DeltaTime * 20, _creditsBox.VerticalScrollBar.MaxValue);
            }

            base.Input();
        }
    }
}
