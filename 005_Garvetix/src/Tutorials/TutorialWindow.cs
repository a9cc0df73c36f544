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
