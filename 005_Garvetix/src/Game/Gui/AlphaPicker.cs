/*
 * Implements a vertical bar widget that sets an alpha value by dragging within AlphaRange. A
 * UIClick press records the current alpha and raises AlphaChangeStarted. It then hooks
 * OnSelectingAlpha to both AfterFrameInput and Deactivated. Each frame while the button is held,
 * the mouse height is mapped to a new alpha, and AlphaChanged fires when the value differs.
 * Releasing the button or losing activation unhooks both handlers, re-enables camera panning and
 * raises AlphaChangeCommitted with the start and final values. Handlers may rewrite InitAlpha on
 * the event args, and the picker carries that value into later events of the same drag.
 */
using Garvetix.Input;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using System;
using System.Linq;

namespace Garvetix.Game.Gui
{
    internal partial class AlphaPicker : StaticWidget
    {
        private GameRoot Game { get; }

        public event EventHandler<AlphaEventArgs>? AlphaChangeStarted;
        public event EventHandler<AlphaEventArgs>? AlphaChanged;
        public event EventHandler<AlphaEventArgs>? AlphaChangeCommitted;
        public SimRoot Sim => Game.Sim;

        private float p_alpha;
        public float Alpha 
        {
            get => p_alpha;
            // The setter accepts only 0..1 whatever AlphaRange says, so AlphaRange must stay
            // inside 0..1 or a drag that maps into it can throw here.
            set
            {
                if (value < 0 || value > 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                p_alpha = value;
            }
        }
        public Range<float> AlphaRange { get; set; } = new Range<float>(0f, 1f);
        /// <summary>
        /// Alpha at the start of the current drag, possibly replaced by event handlers; every event
        /// of that drag reports it as InitAlpha.
        /// </summary>
        private float _initAlpha;

        public AlphaPicker(GameRoot game, float alpha) : base()
        {
            if (game == null)
            {
                throw new System.ArgumentNullException(nameof(game));
            }
            Game = game;
            // Goes through the range-checked setter, so a starting alpha outside 0..1 throws from
            // the constructor.
            Alpha = alpha;
            Components.Add(new WidgetDelegatedRenderer(OnRender, NineSlice));
            RegisterMouseButtonPressed(Inputs.General.UIClick, OnMousePressed);
        }

        private void OnMousePressed(object? sender, InputButtonEventArgs e)
        {
            _initAlpha = Alpha;
            if (AlphaChangeStarted != null)
            {
                var args = new AlphaEventArgs(_initAlpha, _initAlpha);
                AlphaChangeStarted(this, args);
                // Reading the value back lets an AlphaChangeStarted handler change the start value
                // that AlphaChanged and AlphaChangeCommitted will report.
                _initAlpha = args.InitAlpha;
            }
            AfterFrameInput += OnSelectingAlpha;
            // Also hooking Deactivated ensures the drag still ends and commits when the widget
            // goes inactive.
            Deactivated += OnSelectingAlpha;
            // Stops the mouse drag from also panning the camera; OnSelectingAlpha turns panning
            // back on when the drag ends.
            Sim.Camera.ViewController.DisablePanByMouse = true;
        }

        /// <summary>
        /// Draws the alpha bar, from AlphaRange.Min at the bottom to Max at the top, with a line
        /// across it at the current alpha.
        /// </summary>
        private void OnRender(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
        {
            var rect = NineSlice.InnerScreenRect;
            Color top = new Color(1f, 1f, 1f, AlphaRange.Max) * colorScale;
            Color bottom = new Color(1f, 1f, 1f, AlphaRange.Min) * colorScale;
            var quad = new Quad(
                new Vert(new Vector3(rect.Left, rect.Top, 0), top, Vector2.Zero),
                new Vert(new Vector3(rect.Right, rect.Top, 0), top, Vector2.Zero),
                new Vert(new Vector3(rect.Left, rect.Bottom, 0), bottom, Vector2.Zero),
                new Vert(new Vector3(rect.Right, rect.Bottom, 0), bottom, Vector2.Zero));
            gfx.SetToMaterial(null);
            gfx.Draw(quad);

            // Example: AlphaRange 0.2..1 and Alpha 0.6 give InverseLerp 0.5, so the line sits
            // halfway between the bottom and top of the inner rect.
            float y = Mathx.Lerp(rect.Bottom, rect.Top, Mathx.InverseLerp(AlphaRange.Min, AlphaRange.Max, Alpha));
            var line = new Seg(new Segment(new Vector2(rect.Left, y), new Vector2(rect.Right, y)), Color.White * colorScale);
            gfx.Draw(line);
        }

        private void OnSelectingAlpha(object? sender, EventArgs e)
        {
            // Runs from either hooked event, so release or deactivation ends the drag here.
            if (!Inputs.General.UIClick || !IsActive)
            {
                Sim.Camera.ViewController.DisablePanByMouse = false;
                AlphaChangeCommitted?.Invoke(this, new AlphaEventArgs(_initAlpha, Alpha));
                AfterFrameInput -= OnSelectingAlpha;
                Deactivated -= OnSelectingAlpha;
                return;
            }
            var pickerRect = NineSlice.InnerScreenRect;
            var prevAlpha = Alpha;
            // Inverse of the drawing mapping: with range 0..1, a mouse three quarters of the way
            // up the inner rect gives alpha 0.75.
            Alpha = Mathx.Lerp(AlphaRange.Min, AlphaRange.Max, Mathx.InverseLerp(pickerRect.Bottom, pickerRect.Top, Root.UIMouseLocation.Y));
            // Skips AlphaChanged when the mouse moved without changing the value, for example
            // horizontally.
            if (!prevAlpha.Equals(Alpha))
            {
                if (AlphaChanged != null)
                {
                    var args = new AlphaEventArgs(_initAlpha, Alpha);
                    AlphaChanged(this, args);
                    _initAlpha = args.InitAlpha;
                }
            }
        }
    }

    internal class AlphaEventArgs : EventArgs 
    {
        /// <summary>
        /// Settable so handlers can replace the drag's start value; NewAlpha stays read-only.
        /// </summary>
        public float InitAlpha { get; set; }
        public float NewAlpha { get; }

        public AlphaEventArgs(float initAlpha, float newAlpha) : base()
        {
            this.InitAlpha = initAlpha;
            this.NewAlpha = newAlpha;
        }
    }
}
