using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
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
        }
        protected override void OnComponentDetaching(Widget widget)
        {
            widget.BeforeFrameInput -= OnBeforeInput;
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
