using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using System;
namespace Garvetix.Game.Gui
{
    internal partial class WidgetFader : WidgetComponent
    {
        /// <summary>
        /// Returns how visible the widget should be, read once before each frame's input.
        /// </summary>
        private readonly Func<float> _getLerpValue;

        /// <summary>
        /// How far the widget is faded out (1 - the lerp value), read by the two influencers below.
        /// </summary>
        private float _fadedOut;
        private ColorInfluencer _opacityInfluencer;
        private OffsetInfluencer _offsetInfluencer;

        public Vector2 FadeOutOffset
        {
            get;
            set;
        }

        public bool ControlActiveState
        {
            get;
            set;
        } = true;

        public bool ControlOpacity
        {
            get;
            set;
        } = true;

        public WidgetFader(Func<float> getLerpValue)
        {
            if (getLerpValue == null)
            {
                throw new ArgumentNullException(nameof(getLerpValue));
            }
            _getLerpValue = getLerpValue;
        }
        protected override void OnComponentAttached(Widget widget)
        {
            // The handler is tied to the attached widget's frame event, and detaching unhooks it
            // so the widget does not keep calling this component.
            widget.BeforeFrameInput += OnBeforeInput;
            // The influencers stay on the widget while attached; their weight is the faded-out
            // share, so a fully shown widget is left untouched.
            _opacityInfluencer = new ColorInfluencer(Color.TransparentWhite, () => ControlOpacity ? _fadedOut : 0f);
            _offsetInfluencer = new OffsetInfluencer(FadeOutOffset, () => _fadedOut);
            widget.Animator.AddActiveInfluencer(_opacityInfluencer);
            widget.Animator.AddActiveInfluencer(_offsetInfluencer);
        }
        protected override void OnComponentDetached(Widget widget)
        {
            widget.BeforeFrameInput -= OnBeforeInput;
            widget.Animator.RemoveActiveInfluencer(_opacityInfluencer);
            widget.Animator.RemoveActiveInfluencer(_offsetInfluencer);
        }

        /// <summary>
        /// Reads the lerp value (clamped to 0..1) once per frame: the widget fades and slides by
        /// FadeOutOffset as it drops, and with ControlActiveState it is active only while above 0.
        /// </summary>
        private void OnBeforeInput(object sender, EventArgs e)
        {
            float lerp = Mathx.Clamp(_getLerpValue(), 0f, 1f);
            _fadedOut = 1f - lerp;
            if (ControlActiveState && Widget != null)
            {
                Widget.SelfActive = lerp > 0f;
            }
        }
        public static WidgetFader ShowWhenMapDisplayed(GameRoot game, bool controlActiveState = true, bool controlOpacity = true, Vector2 fadeOutOffset = default(Vector2))
        {
            if (game == null)
            {
                throw new ArgumentNullException(nameof(game));
            }
            return new WidgetFader(() => game.MapDisplayFactor)
            {
                ControlActiveState = controlActiveState,
                ControlOpacity = controlOpacity,
                FadeOutOffset = fadeOutOffset
            };
        }
        public static WidgetFader ShowWhenMapHidden(GameRoot game, bool controlActiveState = true, bool controlOpacity = true, Vector2 fadeOutOffset = default(Vector2))
        {
            if (game == null)
            {
                throw new ArgumentNullException(nameof(game));
            }
            // The inverse of ShowWhenMapDisplayed: fully visible when the map factor is 0.
            return new WidgetFader(() => 1f - game.MapDisplayFactor)
            {
                ControlActiveState = controlActiveState,
                ControlOpacity = controlOpacity,
                FadeOutOffset = fadeOutOffset
            };
        }
    }
}
