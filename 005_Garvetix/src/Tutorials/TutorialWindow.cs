using Halfling.Geometry;
using System;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Timing;
using Garvetix.Game.Gui;
using Garvetix.Gui;

namespace Garvetix.Tutorials
{
    partial class TutorialWindow : WindowBox
    {
        private readonly TutorialPageRules _page;
        private readonly Widget _fromWidget;

        /// <summary>
        /// The window showing <paramref name="page"/>, opened from <paramref name="fromWidget"/> (its
        /// entry in the tutorial list), beside which it is placed once laid out. Its okay button
        /// hides the page and closes the window.
        /// </summary>
        public TutorialWindow(TutorialPageRules page, Widget fromWidget)
        {
            _page = page ?? throw new ArgumentNullException(nameof(page));
            _fromWidget = fromWidget ?? throw new ArgumentNullException(nameof(fromWidget));

            TitleTextProvider = page.TitleKey;
            Width = 400;
            AutoSize.AutoHeightMode = AutoSizeMode.SizeToContent;
            Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            AddChild(new TutorialPageBox(page));

            var okayButton = new Button(WidgetRules.Instance.OkayButton)
            {
                TextProvider = Localization.Strings.KeyString("Misc/Okay"),
            };
            okayButton.Clicked += OnOkayClicked;
            AddChild(okayButton);

            RootChanged += OnRootChanged;
            Parented += OnParented;
        }

        /// <summary>
        /// Places the window to the right of the entry it was opened from, level with its top; the
        /// bounds (the root's rect) keep it on screen.
        /// </summary>
        private void UpdateAfterLayout(IGuiRoot root)
        {
            Rect from = _fromWidget.ScreenRect;
            Location = new Vector2(from.Right + 10, from.Top);
        }

        private void OnRootChanged(object sender, EventArgs e)
        {
            BoundsProvider = Root?.RectProvider;
        }

        private void OnParented(object sender, Halfling.Gui.Components.Hierarchy.ParentEventArgs e)
        {
            // Runs after layout, at the lowest priority, so the final size and position are known.
            Root.AddOneTimePreInputOrDrawCallback(UpdateAfterLayout, int.MaxValue);
        }

        private void OnOkayClicked(object sender, EventArgs e)
        {
            // Hidden is saved in the page state, so the page stays hidden from the side panel.
            _page.IsHidden = true;

            Animator.TweenColorTo(new Halfling.Graphics.Color(1, 1, 1, 0), 0.2f, null, true);
            Animator.TweenScaleTo(new Vector2(1, 0.1f), 0.2f, Mathx.EaseOut, true);
            Animator.TweenOffsetTo(new Vector2(750, 0), 0.2f, Mathx.EaseIn, true);

            SelfActive = false;

            // The window is removed only after its closing tweens stop rendering, so the animation
            // is seen in full.
            SelfRenderingDeactivated += (a, b) =>
            {
                ((GameGui)Root).RootWidget.Children.Remove(this);
            };
        }
    }
}
