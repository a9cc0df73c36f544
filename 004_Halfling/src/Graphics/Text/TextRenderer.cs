/*
 * Lays out a string through a TextBuilder and draws it as batches of quads, one GraphicsList for
 * each run of geometry that shares a material. Every property setter forwards to the builder and,
 * only when the value actually changes, marks the layout stale. BoundingRect, GetCharPosition and
 * Draw rebuild the buffers lazily on their next call, so several settings can change between draws
 * at the cost of a single rebuild. Draw can switch to an orthographic transform and clip to Rect,
 * then sets each batch's material and draws its quads, and undoes the transform and clip
 * afterward.
 */
using Halfling.Geometry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace Halfling.Graphics.Text
{
    public partial class TextRenderer : IDisposable
    {
        #region -- Fields --
        private readonly TextBuilder _builder;
        private readonly PerformanceMode _perfMode;

        /// <summary>
        /// Starts true so the first query or draw builds the buffers; CreateBuffers clears it.
        /// </summary>
        private bool _needCalc = true;
        private Rect _boundingRect;
        /// <summary>
        /// One entry per pass-0 geometry item from the builder, in builder order; GetCharPosition
        /// indexes into it.
        /// </summary>
        private Rect[] _charPos;
        private bool _disposed;

        /// <summary>
        /// Owned graphics lists: CreateBuffers disposes the old ones before replacing them, and
        /// Dispose frees whatever is left.
        /// </summary>
        private readonly List<DrawCall> _drawCalls = new List<DrawCall>();
        #endregion --

        #region -- Properties --
        public string Text
        {
            get { return _builder.Text; }
            set { if (value != Text) { _builder.Text = value; _needCalc = true; } }
        }

        public bool XmlFormatting
        {
            get { return _builder.XmlFormatting; }
            set { if (value != XmlFormatting) { _builder.XmlFormatting = value; _needCalc = true; } }
        }

        public IntRect Rect
        {
            get { return _builder.Rect; }
            set { if (value != Rect) { _builder.Rect = value; _needCalc = true; } }
        }

        public Font Font
        {
            get { return _builder.Font; }
            set { if (value != Font) { _builder.Font = value; _needCalc = true; } }
        }

        public float ZDepth
        {
            get { return _builder.ZDepth; }
            // Floats are compared with Equals, which unlike == treats NaN as equal to NaN, so
            // setting NaN twice does not force a second rebuild.
            set { if (!value.Equals(ZDepth)) { _builder.ZDepth = value; _needCalc = true; } }
        }

        public Color Color
        {
            get { return _builder.Color; }
            set { if (!value.Equals(_builder.Color)) { _builder.Color = value; _needCalc = true; } }
        }

        public Color BackgroundColor
        {
            get { return _builder.BackgroundColor; }
            set { if (!value.Equals(_builder.BackgroundColor)) { _builder.BackgroundColor = value; _needCalc = true; } }
        }

        public int FontSize
        {
            get { return _builder.FontSize; }
            set { if (value != FontSize) { _builder.FontSize = value; _needCalc = true; } }
        }

        public float FontScale
        {
            get { return _builder.FontScale; }
            set { if (!value.Equals(FontScale)) { _builder.FontScale = value; _needCalc = true; } }
        }

        public FontStyle FontStyle
        {
            get { return _builder.FontStyle; }
            set { if (value != FontStyle) { _builder.FontStyle = value; _needCalc = true; } }
        }

        public HAlignment HAlignment
        {
            get { return _builder.HAlignment; }
            set { if (value != HAlignment) { _builder.HAlignment = value; _needCalc = true; } }
        }

        public VAlignment VAlignment
        {
            get { return _builder.VAlignment; }
            set { if (value != VAlignment) { _builder.VAlignment = value; _needCalc = true; } }
        }

        public OversizeMode OversizeMode
        {
            get { return _builder.OversizeMode; }
            set { if (value != OversizeMode) { _builder.OversizeMode = value; _needCalc = true; } }
        }

        public CharacterMask CharacterMask
        {
            get { return _builder.CharacterMask; }
            set { if (value != _builder.CharacterMask) { _builder.CharacterMask = value; _needCalc = true; } }
        }

        /// <summary>
        /// Bounding rect of the text. Text may be cut off if its bounding rect exceeds its rect.
        /// </summary>
        public Rect BoundingRect
        {
            get
            {
                if (_needCalc)
                    CreateBuffers();

                return _boundingRect;
            }
        }
        #endregion

        #region -- Constructor, Disposer --
        public TextRenderer(string text, IntRect rect, PerformanceMode perfMode)
        {
            // Enum.IsDefined rejects integers cast to the enum that name no member, such as
            // (PerformanceMode)99.
            if (!Enum.IsDefined(typeof(PerformanceMode), perfMode))
                throw new InvalidEnumArgumentException(nameof(perfMode), (int)perfMode, typeof(PerformanceMode));

            // Immutable is refused because every rebuild creates new lists in this mode and adds
            // quads to them after they are created.
            if (perfMode == PerformanceMode.Immutable)
                throw new ArgumentException("Performance mode cannot be Immutable.", nameof(perfMode));

            _perfMode = perfMode;
            _builder = new TextBuilder(text, rect);
        }
        /// <summary>
        /// Text from the origin with no width or height limit, its buffers made
        /// <see cref="PerformanceMode.Dynamic"/>.
        /// </summary>
        public TextRenderer(string text)
            : this(text, IntVector2.Zero, PerformanceMode.Dynamic)
        {
        }

        /// <summary>
        /// Text in <paramref name="rect"/>, its buffers made <see cref="PerformanceMode.Dynamic"/>.
        /// </summary>
        public TextRenderer(string text, IntRect rect)
            : this(text, rect, PerformanceMode.Dynamic)
        {
        }

        /// <summary>
        /// Runs the same checks as the rect constructor, but builds the TextBuilder from a location
        /// instead of a rect.
        /// </summary>
        public TextRenderer(string text, IntVector2 loc, PerformanceMode perfMode)
        {
            if (!Enum.IsDefined(typeof(PerformanceMode), perfMode))
                throw new InvalidEnumArgumentException(nameof(perfMode), (int)perfMode, typeof(PerformanceMode));

            if (perfMode == PerformanceMode.Immutable)
                throw new ArgumentException("Performance mode cannot be Immutable.", nameof(perfMode));

            _perfMode = perfMode;
            _builder = new TextBuilder(text, loc);
        }

        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// A second call does nothing, because the first one sets _disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    for (int i = 0; i < _drawCalls.Count; i++)
                        _drawCalls[i].Quads.Dispose();
                }

                _disposed = true;
            }
        }
        #endregion

        #region -- Drawing --
        public void Draw()
        {
            Draw(Color.White);
        }

        /// <summary>
        /// Draws the text with its colors multiplied by <paramref name="colorFactor"/>.
        /// </summary>
        public void Draw(Color colorFactor)
        {
            if (_needCalc)
                CreateBuffers();

            // The transform and clipper pushed here are popped after the loop under the same
            // conditions, so the graphics state is restored for the next caller.
            if (UseOrthographicTransforms)
            {
                App.Graphics.PushTransform();
                App.Graphics.Transform = Matrix.ProjectionOrthographic(App.Graphics, 1.0f);
            }

            if (Clip)
                App.Graphics.PushClipperIntersect(Rect);

            for (int i = 0; i < _drawCalls.Count; i++)
            {
                var drawCall = _drawCalls[i];
                App.Graphics.SetToMaterial(drawCall.Material);
                // Applied after SetToMaterial, which sets the material's own color.
                if (colorFactor != Color.White)
                    App.Graphics.Color *= colorFactor;
                App.Graphics.Draw(drawCall.Quads);
            }

            if (UseOrthographicTransforms)
                App.Graphics.PopTransform();

            if (Clip)
                App.Graphics.PopClipper();
        }

        /// <summary>
        /// The index runs over the positions recorded in the last build; an index past the end
        /// throws IndexOutOfRangeException.
        /// </summary>
        public Rect GetCharPosition(int index)
        {
            if (_needCalc)
                CreateBuffers();

            return _charPos[index];
        }
        #endregion

        #region -- Private Methods --
        private void CreateBuffers()
        {
            // Old lists are disposed before Clear drops them, so each rebuild releases the
            // previous lists.
            for (int i = 0; i < _drawCalls.Count; i++)
                _drawCalls[i].Quads.Dispose();

            _drawCalls.Clear();
            // Zero stands for "no glyph yet": the first pass-0 position replaces it, and later
            // positions are merged with BoundRects.
            _boundingRect = (Rect)IntRect.Zero;

            // Copied into a list once, so the builder's sequence is enumerated a single time.
            var geom = new List<TextBuilder.TextGeometry>( _builder.BuildTextGeometry() );
            var charPositions = new List<Rect>();

            for (int i = 0; i < geom.Count; i++)
            {
                var tg = geom[i];
                // Only pass 0 records positions and bounds; geometry from other passes can add
                // quads but no positions. A glyph spanning x 0 to 8 and one spanning x 8 to 16,
                // both 10 tall, bound to x 0 to 16.
                if (tg.Pass == 0)
                {
                    charPositions.Add(tg.Position);
                    _boundingRect = _boundingRect != Halfling.Geometry.Rect.Zero ? Halfling.Geometry.Rect.BoundRects(_boundingRect, tg.Position) : tg.Position;
                }

                // Geometry without a quad still counts toward positions and bounds, but adds
                // nothing to draw.
                if (tg.Quad.HasValue)
                {
                    DrawCall dc;
                    // A new batch starts only when the material differs from the previous batch's,
                    // so materials A, A, B, A give three batches, not two, and quad order is kept.
                    if (_drawCalls.Count == 0 || _drawCalls[_drawCalls.Count - 1].Material != tg.Material)
                        _drawCalls.Add(dc = new DrawCall(tg.Material, _perfMode));
                    else
                        dc = _drawCalls[_drawCalls.Count - 1];

                    dc.Quads.Add(tg.Quad.Value);
                }
            }

            _charPos = charPositions.ToArray();
            _needCalc = false;
        }
        #endregion

        #region -- Helper Types --
        /// <summary>
        /// Pairs a material with the quads drawn under it; the list is created on App.Graphics in
        /// the renderer's performance mode and is disposed by the renderer.
        /// </summary>
        private struct DrawCall
        {
            public readonly IMaterial Material;
            public readonly GraphicsList<Quad> Quads;

            public DrawCall(IMaterial mat, PerformanceMode perfMode)
            {
                Material = mat;
                Quads = new GraphicsList<Quad>(App.Graphics, perfMode);
            }
        }
        #endregion
    }
}
