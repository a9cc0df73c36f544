/*
 * Renders a widget's text: a TextBuilder holds the text settings, and the renderer tracks the
 * screen rect, offset and UI scale that place the text on screen. Every setter that changes
 * appearance queues a one-time refresh before the next GUI draw, and setters that can change
 * layout also mark the desired size and contents bounds stale and raise the matching events. Rect
 * and offset providers are watched through weak subscriptions only while the component is active,
 * and activation resyncs once through OnScreenRectOrOffsetOrUIScaleChanged. Queries for bounds,
 * character rects and caret positions run OnRefresh first and are refused when the component is
 * inactive or XmlFormatting is on. Shader constants are serialized beside the reflective members,
 * keyed by each constant's name.
 */
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Values;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;
using System;
using System.Collections.Generic;
using Font = Halfling.Graphics.Text.Font;

namespace Halfling.Gui.Components.Graphics
{
    [ReflectiveSerialization(Explicit = true)]
    public partial class WidgetTextRenderer : WidgetComponent, IDesiredSizeProvider, IContentsBoundsProvider,
        IBaseSerializable<ObjectTextSerializer, IOTNode>, IBaseContentDeserializable<ObjectTextSerializer, IOTNode>
    {
        /// <summary>
        /// Raised by the Text setter after the builder already holds the new string, so handlers
        /// reading Text see the new value.
        /// </summary>
        public event EventHandler<ValueChangedEventArgs<string>> TextChanged;
        public event EventHandler<EventArgs> TextGeometryChanged;

        /// <summary>
        /// The builder is where most text settings live: their getters read straight from it, so it
        /// is the one copy of those values.
        /// </summary>
        private readonly TextBuilder _textBuilder = new TextBuilder("", IntRect.Zero);
        /// <summary>
        /// One rect per character, indexed by character position; GetCharRect and the caret
        /// searches read it after OnRefresh.
        /// </summary>
        private readonly List<Rect> _charRects = new();
        /// <summary>
        /// Dirty flags for the lazily computed desired size and contents bounds; both start true so
        /// the first read computes them.
        /// </summary>
        private bool _needsRefreshDesiredSize = true, _needsRefreshContentsBounds = true;

        public event EventHandler<RectEventArgs>? BoundsChanged;
        public IRectProvider RectProvider
        {
            get => p_rectProvider;
            set
            {
                // A rect provider is required; the constructor and every later assignment go
                // through this check.
                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                if (value != p_rectProvider)
                {
                    // Stays null unless the component was active, in which case it captures the
                    // old screen rect so a swap to a provider with the same rect causes no extra
                    // update.
                    Rect? oldValue = null;
                    if (p_rectProvider != null && IsActive)
                    {
                        // RectProvider still returns the old provider here because the backing
                        // field is assigned only below.
                        WeakEventHandler.Unsubscribe<IRectProvider, RectEventArgs>(
                            RectProvider, nameof(RectProvider.ScreenRectChanged), OnScreenRectOrOffsetOrUIScaleChanged, false);
                        oldValue = p_rectProvider.ScreenRect;
                    }

                    p_rectProvider = value;

                    // While inactive the new provider is only stored; OnComponentActivated
                    // subscribes to it later.
                    if (IsActive)
                    {
                        WeakEventHandler.Subscribe<IRectProvider, RectEventArgs>(
                            RectProvider, nameof(RectProvider.ScreenRectChanged), OnScreenRectOrOffsetOrUIScaleChanged, false);
                        Rect newValue = p_rectProvider.ScreenRect;

                        // The handler is called with null sender and args because it only needs
                        // the signal, not the values.
                        if (!Halfling.Geometry.Extensions.Equals(oldValue, newValue))
                            OnScreenRectOrOffsetOrUIScaleChanged(null, null!);
                    }
                }
            }
        }
        public IValueProvider<Vector2> OffsetProvider
        {
            get => p_offsetProvider;
            set
            {
                // Unlike RectProvider, null is accepted here and simply means no offset source.
                if (value != p_offsetProvider)
                {
                    Vector2? oldValue = null;
                    if (p_offsetProvider != null && IsActive)
                    {
                        WeakEventHandler.Unsubscribe<IValueProvider<Vector2>, ValueChangedEventArgs<Vector2>>(
                            OffsetProvider, nameof(OffsetProvider.ValueChanged), OnScreenRectOrOffsetOrUIScaleChanged, false);
                        oldValue = p_offsetProvider.Value;
                    }

                    p_offsetProvider = value;

                    // Assigning null while active leaves no subscription and triggers no update.
                    if (p_offsetProvider != null && IsActive)
                    {
                        WeakEventHandler.Subscribe<IValueProvider<Vector2>, ValueChangedEventArgs<Vector2>>(
                            OffsetProvider, nameof(OffsetProvider.ValueChanged), OnScreenRectOrOffsetOrUIScaleChanged, false);
                        Vector2 newValue = p_offsetProvider.Value;

                        if (!Halfling.Geometry.Extensions.Equals(oldValue, newValue))
                            OnScreenRectOrOffsetOrUIScaleChanged(null, null!);
                    }
                }
            }
        }


        [Serialize(Optional = true)]
        public string Text
        {
            get => _textBuilder.Text;
            set
            {
                // Equal strings are ignored, so no refresh, invalidation or TextChanged event
                // happens for them.
                if (value != _textBuilder.Text)
                {
                    string oldValue = _textBuilder.Text;
                    _textBuilder.Text = value;
                    // Text affects both the drawing and the layout, so a redraw is queued and the
                    // size and bounds are marked stale.
                    SetNeedsRefresh();
                    InvalidateDesiredSizesAndContentsBounds();
                    TextChanged?.Invoke(this, new ValueChangedEventArgs<string>(oldValue, Text));
                }
            }
        }
        [Serialize(Optional = true)]
        public ITextProvider TextProvider
        {
            get => p_textProvider;
            set
            {
                // The provider subscription does not depend on IsActive, unlike the rect and
                // offset providers.
                if (value != p_textProvider)
                {
                    if (p_textProvider != null)
                    {
                        WeakEventHandler.Unsubscribe<ITextProvider, ValueChangedEventArgs<string>>(
                            p_textProvider, nameof(p_textProvider.TextChanged), OnProvidedTextChanged, false);
                    }

                    p_textProvider = value;

                    // On attach, the provider's current text is copied into Text; setting null
                    // detaches but keeps the last text.
                    if (p_textProvider != null)
                    {
                        WeakEventHandler.Subscribe<ITextProvider, ValueChangedEventArgs<string>>(
                            p_textProvider, nameof(p_textProvider.TextChanged), OnProvidedTextChanged, false);
                        Text = p_textProvider.Text;
                    }
                }
            }
        }
        /// <summary>
        /// While this is true, GetCharRect and the caret methods throw instead of answering.
        /// </summary>
        [Serialize(Optional = true)]
        public bool XmlFormatting
        {
            get => _textBuilder.XmlFormatting;
            set
            {
                if (value != _textBuilder.XmlFormatting)
                {
                    _textBuilder.XmlFormatting = value;
                    SetNeedsRefresh();
                    InvalidateDesiredSizesAndContentsBounds();
                }
            }
        }
        [Serialize(Optional = true)]
        public Font Font
        {
            get => _textBuilder.Font;
            set
            {
                if (value != _textBuilder.Font)
                {
                    _textBuilder.Font = value;
                    SetNeedsRefresh();
                    InvalidateDesiredSizesAndContentsBounds();
                }
            }
        }
        /// <summary>
        /// Colour changes only queue a redraw; they do not affect layout, so sizes and bounds are
        /// left valid.
        /// </summary>
        [Serialize(Optional = true)]
        public Color Color
        {
            get => _textBuilder.Color;
            set
            {
                if (!value.Equals(_textBuilder.Color))
                {
                    _textBuilder.Color = value;
                    SetNeedsRefresh();
                }
            }
        }
        [Serialize(Optional = true)]
        public Color BackgroundColor
        {
            get => _textBuilder.BackgroundColor;
            set
            {
                if (!value.Equals(_textBuilder.BackgroundColor))
                {
                    _textBuilder.BackgroundColor = value;
                    SetNeedsRefresh();
                }
            }
        }
        /// <summary>
        /// The shader is handed to each QuadListNode built by AddQuadWithMaterial, so a change
        /// needs a redraw but no layout invalidation.
        /// </summary>
        [Serialize(Optional = true)]
        public Shader? Shader
        {
            get => p_shader;
            set
            {
                if (value != p_shader)
                {
                    p_shader = value;
                    SetNeedsRefresh();
                }
            }
        }
        /// <summary>
        /// Not marked for reflective serialization; the explicit WriteTo and ReadContentFrom
        /// methods handle these values.
        /// </summary>
        public ShaderConstantCollection? ShaderConstants
        {
            get => p_shaderConstants;
            set
            {
                if (value != p_shaderConstants)
                {
                    p_shaderConstants = value;
                    SetNeedsRefresh();
                }
            }
        }
        [Serialize(Optional = true)]
        public int FontSize
        {
            get => p_fontSize;
            set
            {
                // The value is kept both in the backing field and in the builder, and the getter
                // reads the backing field.
                if (value != p_fontSize)
                {
                    p_fontSize = value;
                    _textBuilder.FontSize = value;
                    SetNeedsRefresh();
                    InvalidateDesiredSizesAndContentsBounds();
                }
            }
        }
        [Serialize(Optional = true)]
        public FontStyle FontStyle
        {
            get => _textBuilder.FontStyle;
            set
            {
                if (value != _textBuilder.FontStyle)
                {
                    _textBuilder.FontStyle = value;
                    SetNeedsRefresh();
                    InvalidateDesiredSizesAndContentsBounds();
                }
            }
        }
        [Serialize(Optional = true)]
        public HAlignment HAlignment
        {
            get => _textBuilder.HAlignment;
            set
            {
                if (value != _textBuilder.HAlignment)
                {
                    _textBuilder.HAlignment = value;
                    SetNeedsRefresh();
                    InvalidateDesiredSizesAndContentsBounds();
                }
            }
        }
        [Serialize(Optional = true)]
        public VAlignment VAlignment
        {
            get => _textBuilder.VAlignment;
            set
            {
                if (value != _textBuilder.VAlignment)
                {
                    _textBuilder.VAlignment = value;
                    SetNeedsRefresh();
                    InvalidateDesiredSizesAndContentsBounds();
                }
            }
        }
        [Serialize(Optional = true)]
        public VAlignment InternalLineAlignment
        {
            get => _textBuilder.InternalLineAlignment;
            set
            {
                if (value != _textBuilder.InternalLineAlignment)
                {
                    _textBuilder.InternalLineAlignment = value;
                    SetNeedsRefresh();
                    InvalidateDesiredSizesAndContentsBounds();
                }
            }
        }
        [Serialize(Optional = true)]
        public OversizeMode OversizeMode
        {
            get => _textBuilder.OversizeMode;
            set
            {
                if (value != _textBuilder.OversizeMode)
                {
                    _textBuilder.OversizeMode = value;
                    SetNeedsRefresh();
                    InvalidateDesiredSizesAndContentsBounds();
                }
            }
        }
        [Serialize(Optional = true)]
        public CharacterMask CharacterMask
        {
            get => _textBuilder.CharacterMask;
            set
            {
                if (value != _textBuilder.CharacterMask)
                {
                    _textBuilder.CharacterMask = value;
                    SetNeedsRefresh();
                    InvalidateDesiredSizesAndContentsBounds();
                }
            }
        }
        [Serialize(Optional = true)]
        public Borders Padding
        {
            get => p_padding;
            set
            {
                // Padding is applied through the screen-rect handler, so it takes effect only when
                // the component is active; activation runs that handler anyway.
                if (!value.Equals(p_padding))
                {
                    p_padding = value;
                    if (IsActive)
                        OnScreenRectOrOffsetOrUIScaleChanged(null, null!);
                }
            }
        }
        [Serialize(Optional = true)]
        public bool Clip
        {
            get => p_clip;
            set
            {
                // When turned on, the render node's clipper is the screen rect at this moment.
                if (value != p_clip)
                {
                    p_clip = value;
                    if (p_clip)
                        _renderNode.Clipper = RectProvider.ScreenRect;
                    else _renderNode.Clipper = null;
                }
            }
        }

        public Rect Bounds
        {
            get
            {
                // Bounds are only meaningful once the component is placed, so inactive reads
                // throw.
                if (!IsActive) throw new InvalidOperationException("Cannot retrieve the bounds of a WidgetTextRenderer that is not active.");
                // OnRefresh runs first so _bounds reflects any settings changed since the last
                // refresh.
                OnRefresh();
                return _bounds;
            }
        }


        public WidgetTextRenderer(IRectProvider rectProvider)
        {
            // Assigned to the backing field directly, skipping the setter's refresh and
            // invalidation.
            p_fontSize = 16;

            if (rectProvider == null)
                throw new ArgumentNullException(nameof(rectProvider));

            // Goes through the setter so the null check and activity-dependent subscription apply.
            RectProvider = rectProvider;
        }

        public void CopySettingsFrom(WidgetTextRenderer other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            // Shared component settings are copied by the base class before the text-specific
            // ones.
            base.CopySettingsFrom(other);

            Text = other.Text;
            // TextProvider is copied after Text, so if the source has a provider, its current text
            // replaces the text just copied.
            TextProvider = other.TextProvider;
            XmlFormatting = other.XmlFormatting;

            Font = other.Font;
            Color = other.Color;
            BackgroundColor = other.BackgroundColor;

            Shader = other.Shader;

            FontSize = other.FontSize;
            FontStyle = other.FontStyle;

            HAlignment = other.HAlignment;
            VAlignment = other.VAlignment;
            InternalLineAlignment = other.InternalLineAlignment;

            OversizeMode = other.OversizeMode;
            CharacterMask = other.CharacterMask;
            Padding = other.Padding;

            Clip = other.Clip;
        }

        /// <summary>
        /// An index outside the character list makes the list indexer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Rect GetCharRect(int index)
        {
            if (XmlFormatting)
                throw new InvalidOperationException("Cannot get a character rect when XmlFormatting is true.");

            if (!IsActive)
                throw new InvalidOperationException("Cannot retrieve a character rect when the WidgetTextRenderer that is not active.");

            OnRefresh();
            return _charRects[index];
        }
        /// <summary>
        /// Finds the character edge nearest the cursor, preferring vertical closeness first and
        /// horizontal closeness second; returns null when there are no character rects.
        /// </summary>
        public CaretLocation? GetBestCaretLocation(Vector2 cursorLoc)
        {
            if (XmlFormatting)
                throw new InvalidOperationException("Cannot get a caret location when XmlFormatting is true.");

            if (!IsActive)
                throw new InvalidOperationException("Cannot retrieve a caret location when the WidgetTextRenderer that is not active.");

            OnRefresh();

            float bestYDist = float.MaxValue;
            float bestXDist = float.MaxValue;
            CaretLocation? caretLoc = null;

            for (int i = 0; i < _charRects.Count; i++)
            {
                Rect charRect = _charRects[i];

                // Zero when the cursor's Y lies inside the character's vertical span, so every
                // character on the cursor's line ties on this first key.
                float yDist = GetYDist(charRect, cursorLoc);

                float leftDist = Mathx.Abs(charRect.Left - cursorLoc.X);
                // Strict comparisons keep the earlier candidate on ties; for example, with the
                // cursor at X 17 on the line of a char spanning 10 to 20, the left edge scores 7,
                // the right edge 3, and a next char spanning 20 to 30 scores 3 on its left, which
                // does not beat 3, so the first char's right side wins.
                if (yDist < bestYDist || (yDist.Equals(bestYDist) && leftDist < bestXDist))
                {
                    bestYDist = yDist;
                    bestXDist = leftDist;
                    caretLoc = new CaretLocation(i, CaretLocation.CharSide.Left);
                }

                float rightDist = Mathx.Abs(charRect.Right - cursorLoc.X);
                if (yDist < bestYDist || (yDist.Equals(bestYDist) && rightDist < bestXDist))
                {
                    bestYDist = yDist;
                    bestXDist = rightDist;
                    caretLoc = new CaretLocation(i, CaretLocation.CharSide.Right);
                }
            }

            return caretLoc;
        }
        /// <summary>
        /// Looks only at characters whose bottom is at or above the caret's top, then picks the
        /// nearest edge by vertical gap and then horizontal distance to the caret's X; returns null
        /// when there is none.
        /// </summary>
        public CaretLocation? GetBestCaretLocationAbove(CaretLocation caretLoc)
        {
            if (XmlFormatting)
                throw new InvalidOperationException("Cannot get a caret location when XmlFormatting is true.");

            if (!IsActive)
                throw new InvalidOperationException("Cannot retrieve a caret location when the WidgetTextRenderer that is not active.");

            OnRefresh();

            Rect caretRect = GetCaretRect(caretLoc);
            float bestYDist = float.MaxValue;
            float bestXDist = float.MaxValue;
            CaretLocation? bestCaretLoc = null;

            for (int i = 0; i < _charRects.Count; i++)
            {
                Rect charRect = _charRects[i];

                float yDist = caretRect.Top - charRect.Bottom;
                // A negative gap means the character reaches below the caret's top, such as
                // characters on the caret's own line, so it is not a candidate.
                if (yDist < 0)
                    continue;

                float leftDist = Mathx.Abs(charRect.Left - caretRect.X);
                if (yDist < bestYDist || (yDist.Equals(bestYDist) && leftDist < bestXDist))
                {
                    bestYDist = yDist;
                    bestXDist = leftDist;
                    bestCaretLoc = new CaretLocation(i, CaretLocation.CharSide.Left);
                }

                float rightDist = Mathx.Abs(charRect.Right - caretRect.X);
                if (yDist < bestYDist || (yDist.Equals(bestYDist) && rightDist < bestXDist))
                {
                    bestYDist = yDist;
                    bestXDist = rightDist;
                    bestCaretLoc = new CaretLocation(i, CaretLocation.CharSide.Right);
                }
            }

            return bestCaretLoc;
        }
        /// <summary>
        /// Mirror of GetBestCaretLocationAbove: only characters whose top is at or below the
        /// caret's bottom count.
        /// </summary>
        public CaretLocation? GetBestCaretLocationBelow(CaretLocation caretLoc)
        {
            if (XmlFormatting)
                throw new InvalidOperationException("Cannot get a caret location when XmlFormatting is true.");

            if (!IsActive)
                throw new InvalidOperationException("Cannot retrieve a caret location when the WidgetTextRenderer that is not active.");

            OnRefresh();

            Rect caretRect = GetCaretRect(caretLoc);
            float bestYDist = float.MaxValue;
            float bestXDist = float.MaxValue;
            CaretLocation? bestCaretLoc = null;

            for (int i = 0; i < _charRects.Count; i++)
            {
                Rect charRect = _charRects[i];

                // The gap is measured from the caret's bottom to the character's top, so the next
                // line down scores lowest.
                float yDist = charRect.Top - caretRect.Bottom;
                if (yDist < 0)
                    continue;

                float leftDist = Mathx.Abs(charRect.Left - caretRect.X);
                if (yDist < bestYDist || (yDist.Equals(bestYDist) && leftDist < bestXDist))
                {
                    bestYDist = yDist;
                    bestXDist = leftDist;
                    bestCaretLoc = new CaretLocation(i, CaretLocation.CharSide.Left);
                }

                float rightDist = Mathx.Abs(charRect.Right - caretRect.X);
                if (yDist < bestYDist || (yDist.Equals(bestYDist) && rightDist < bestXDist))
                {
                    bestYDist = yDist;
                    bestXDist = rightDist;
                    bestCaretLoc = new CaretLocation(i, CaretLocation.CharSide.Right);
                }
            }

            return bestCaretLoc;
        }
        public Rect GetCaretRect(CaretLocation caretLoc)
        {
            if (XmlFormatting)
                throw new InvalidOperationException("Cannot get a caret rect when XmlFormatting is true.");

            if (!IsActive)
                throw new InvalidOperationException("Cannot retrieve a caret location when the WidgetTextRenderer that is not active.");

            // GetCharRect performs the refresh, so this method does not call OnRefresh itself.
            Rect charRect = GetCharRect(caretLoc.Index);

            switch (caretLoc.Side)
            {
                case CaretLocation.CharSide.Left:
                    // A left-side caret keeps the character's left edge with zero width.
                    charRect.Width = 0;
                    break;
                case CaretLocation.CharSide.Right:
                    // A right-side caret moves the rect's left edge onto the character's right
                    // edge.
                    charRect.Left = charRect.Right;
                    break;
                default:
                    throw new NotSupportedException($"Unknown {nameof(CaretLocation.CharSide)} '{caretLoc.Side}'.");
            }

            return charRect;
        }


        void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode dest, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
        {
            // Writes the members marked with Serialize first; shader constants are then added as
            // extra entries.
            s.ReflectiveWrite(dest, this, progressTracker, member);

            // Constants the current shader does not define for that ID and type are skipped, so
            // stale entries in the collection are not written.
            if (Shader != null && ShaderConstants != null)
                foreach (((ShaderConstantID id, ShaderConstantType type), object value) in ShaderConstants)
                    if (Shader.DefinesConstant(id, type))
                        s.WriteToPath(dest, id.GetConstantName(type), value);
        }
        void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
        {
            // The reflective read runs first so Shader is already set when its constants are
            // looked up below.
            s.ReflectiveRead(source, this, false, progressTracker);

            // Each constant the shader declares is read only if the source has an entry under its
            // name; absent ones are left out of the collection.
            if (Shader != null)
                foreach (ShaderConstant constant in Shader.Constants)
                    if (source.ExistsAtPath(constant.Name, true))
                    {
                        object value = s.ReadFromPath(source, constant.Name, constant.SystemType!);
                        // The collection is created only when the first constant is found, so with
                        // no constants present ShaderConstants keeps its previous value.
                        ShaderConstants ??= new ShaderConstantCollection();
                        ShaderConstants.Add(constant.ID, constant.Type, value);
                    }
        }


        #region IDesiredSizeProvider implementation

        /// <summary>
        /// Backed by a field raised from InvalidateDesiredSizesAndContentsBounds whenever a
        /// layout-affecting setting changes.
        /// </summary>
        event EventHandler<EventArgs> IDesiredSizeProvider.DesiredScreenWidthPotentiallyChanged
        {
            add => e_desiredScreenWidthPotentiallyChanged += value;
            remove => e_desiredScreenWidthPotentiallyChanged -= value;
        }
        event EventHandler<EventArgs> IDesiredSizeProvider.DesiredScreenHeightPotentiallyChanged
        {
            add => e_desiredScreenHeightPotentiallyChanged += value;
            remove => e_desiredScreenHeightPotentiallyChanged -= value;
        }

        float IDesiredSizeProvider.DesiredScreenWidth
        {
            get
            {
                // Recomputes only if the size is stale, then returns the cached width.
                RefreshDesiredSizes();
                return _desiredSize.X;
            }
        }
        float IDesiredSizeProvider.DesiredScreenHeight
        {
            get
            {
                RefreshDesiredSizes();
                return _desiredSize.Y;
            }
        }

        #endregion

        #region IContentsBoundsProvider implementation

        event EventHandler<EventArgs> IContentsBoundsProvider.ContentsBoundsPotentiallyChanged
        {
            add => e_contentsBoundsPotentiallyChanged += value;
            remove => e_contentsBoundsPotentiallyChanged -= value;
        }
        Rect IContentsBoundsProvider.ContentsBounds
        {
            get
            {
                // Brings the cached contents bounds up to date before returning them.
                RefreshContentsBounds();
                return _contentsBounds;
            }
        }

        #endregion


        /// <summary>
        /// Subscribes to the rect provider and, if present, the offset provider, then runs the
        /// handler once because changes made while inactive were not observed.
        /// </summary>
        protected override void OnComponentActivated()
        {
            WeakEventHandler.Subscribe<IRectProvider, RectEventArgs>
                (RectProvider, nameof(RectProvider.ScreenRectChanged), OnScreenRectOrOffsetOrUIScaleChanged, false);
            if (OffsetProvider != null)
                WeakEventHandler.Subscribe<IValueProvider<Vector2>, ValueChangedEventArgs<Vector2>>(
                    OffsetProvider, nameof(OffsetProvider.ValueChanged), OnScreenRectOrOffsetOrUIScaleChanged, false);
            OnScreenRectOrOffsetOrUIScaleChanged(null, null!);
        }
        /// <summary>
        /// Drops the subscriptions made on activation, so an inactive renderer no longer reacts to
        /// rect or offset changes.
        /// </summary>
        protected override void OnComponentDeactivated()
        {
            if (OffsetProvider != null)
                WeakEventHandler.Unsubscribe<IValueProvider<Vector2>, ValueChangedEventArgs<Vector2>>(
                    OffsetProvider, nameof(OffsetProvider.ValueChanged), OnScreenRectOrOffsetOrUIScaleChanged, false);
            WeakEventHandler.Unsubscribe<IRectProvider, RectEventArgs>
                (RectProvider, nameof(RectProvider.ScreenRectChanged), OnScreenRectOrOffsetOrUIScaleChanged, false);
        }

        internal protected override void OnUIScaleChanged(float newScale)
        {
            // Scale changes while inactive are ignored; activation runs the handler anyway.
            if (IsActive)
                OnScreenRectOrOffsetOrUIScaleChanged(null, null!);
        }


        /// <summary>
        /// Vertical distance from a point to a rect, with 0 when the point is within its vertical
        /// span; for a rect with Top 100 and Bottom 120, Y 90 gives 10, Y 130 gives 10 and Y 110
        /// gives 0.
        /// </summary>
        private static float GetYDist(Rect rect, Vector2 loc)
        {
            // If `loc' Y coordinate is above the rect, return the distance.
            if (loc.Y < rect.Top) return rect.Top - loc.Y;
            // If loc Y is below the rect, return the distance.
            if (loc.Y > rect.Bottom) return loc.Y - rect.Bottom;
            // Otherwise, the dist is 0 because the Y of the loc is inbetween the top and bottom.
            return 0;
        }
        private void SetNeedsRefresh()
        {
            // The flag ensures only one refresh callback is queued no matter how many settings
            // change before it runs.
            if (!_needsRefresh)
            {
                _needsRefresh = true;
                // OnRefresh is scheduled to run once before the next GUI draw, with the flag and
                // order values shown.
                AddOneTimePreGuiDrawCallback(OnRefresh, true, 600);
            }
        }
        /// <summary>
        /// Contents bounds are always marked stale; desired size only when sizeChanged is true,
        /// which is the default every caller here uses.
        /// </summary>
        private void InvalidateDesiredSizesAndContentsBounds(bool sizeChanged = true)
        {
            _needsRefreshContentsBounds = true;
            if (sizeChanged)
            {
                _needsRefreshDesiredSize = true;
                // The events fire on every call, even if the flags were already set, so listeners
                // may be told more than once before a refresh.
                e_desiredScreenWidthPotentiallyChanged?.Invoke(this, EventArgs.Empty);
                e_desiredScreenHeightPotentiallyChanged?.Invoke(this, EventArgs.Empty);
            }
            e_contentsBoundsPotentiallyChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Pairs a material with the node collecting its quads, so AddQuadWithMaterial can tell
        /// whether the last batch can be reused.
        /// </summary>
        private readonly struct DrawCall
        {
            public IMaterial Material { get; }
            public QuadListNode Node { get; }

            public DrawCall(IMaterial mat, QuadListNode node)
            {
                Material = mat;
                Node = node;
            }
        }

        /// <summary>
        /// Batches consecutive quads sharing a material into one QuadListNode; materials in order
        /// A, A, B, A give three nodes, since only the last batch is checked.
        /// </summary>
        private void AddQuadWithMaterial(Quad quad, IMaterial material, List<DrawCall> drawCalls, InternalNode renderNode)
        {
            DrawCall drawCall;
            // If the last material in use does not equal the material of this glyph, create a new draw call.
            if (drawCalls.Count == 0 || drawCalls[^1].Material != material)
            {
                // Each new node takes the renderer's current Shader and ShaderConstants.
                var node = new QuadListNode(material)
                {
                    Shader = Shader,
                    ShaderConstants = ShaderConstants,
                };
                renderNode.Add(node);
                drawCall = new DrawCall(material, node);
                drawCalls.Add(drawCall);
            }
            else drawCall = drawCalls[^1];

            drawCall.Node.Add(quad);
        }
        /// <summary>
        /// Routes provider updates through the Text setter so they get the same equality check,
        /// refresh and TextChanged event as direct assignments.
        /// </summary>
        private void OnProvidedTextChanged(object? sender, ValueChangedEventArgs<string> e) => Text = e.NewValue;
    }
}
