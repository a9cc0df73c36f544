/*
 * Computes a texture UV rectangle for a sprite so that its image is stretched, cropped or repeated
 * across an outer rectangle, and writes the result to the sprite's UVRect. Each setting's setter
 * stores a changed value and recomputes at once through RefreshUVs when a sprite is present.
 * Except for Enabled, it also requires the manager to be enabled. Both rect providers are
 * subscribed to through WeakEventHandler, so a change in either screen rect triggers the same
 * recomputation. RefreshUVs reads both screen rects at call time and derives the U and V axes
 * independently, each from its own mode.
 */
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;

namespace Halfling.Gui.Components.Graphics
{

    /// <summary>Helps compute sprite UVs to support Stretch, Crop, and Repeat modes, as well as a base UV rectangle.</summary>
    [ReflectiveSerialization(Explicit = true)]
    public class WidgetSpriteUVManager
    {

        /// <summary>True if SpriteUVManager is currently enabled.</summary>
        [Halfling.Serialization.Serialize(Optional = true)]
        public bool Enabled
        {
            get
            {
                return p_enabled;
            }
            set
            {
                // Unlike the other setters, this one does not consult Enabled, so any change in
                // either direction recomputes once while a sprite is assigned.
                if (value != p_enabled)
                {
                    p_enabled = value;
                    if (Sprite != null)
                    {
                        RefreshUVs();
                    }
                }
            }
        }

        /// <summary>IRectProvider associated with the sprite.</summary>
        public IRectProvider SpriteRectProvider
        {
            get
            {
                return p_spriteRectProvider;
            }
            set
            {
                if (value == null)
                {
                    throw new System.ArgumentNullException("value");
                }
                if (value != p_spriteRectProvider)
                {
                    // The old provider is detached before replacement so its later rect changes no
                    // longer trigger refreshes of this manager.
                    if (p_spriteRectProvider != null)
                    {
                        WeakEventHandler.Unsubscribe<IRectProvider, RectEventArgs>(p_spriteRectProvider, nameof(p_spriteRectProvider.ScreenRectChanged), OnSpriteOrOuterRectChanged);
                    }

                    p_spriteRectProvider = value;

                    if (p_spriteRectProvider != null)
                    {
                        // The event is named by string through nameof, so renaming
                        // ScreenRectChanged on IRectProvider keeps this subscription in step.
                        WeakEventHandler.Subscribe<IRectProvider, RectEventArgs>(p_spriteRectProvider, nameof(p_spriteRectProvider.ScreenRectChanged), OnSpriteOrOuterRectChanged);
                    }

                    // The new provider's rect may differ from the old one, so UVs are recomputed
                    // immediately rather than waiting for its next change event.
                    if (Enabled && Sprite != null)
                    {
                        RefreshUVs();
                    }
                }
            }
        }

        /// <summary>IRectProvider associated with the outer rectangle.</summary>
        public IRectProvider OuterRectProvider
        {
            get
            {
                return p_outerRectProvider;
            }
            set
            {
                if (value == null)
                {
                    throw new System.ArgumentNullException("value");
                }
                if (value != p_outerRectProvider)
                {
                    if (p_outerRectProvider != null)
                    {
                        WeakEventHandler.Unsubscribe<IRectProvider, RectEventArgs>(p_outerRectProvider, nameof(p_outerRectProvider.ScreenRectChanged), OnSpriteOrOuterRectChanged);
                    }

                    p_outerRectProvider = value;

                    if (p_outerRectProvider != null)
                    {
                        WeakEventHandler.Subscribe<IRectProvider, RectEventArgs>(p_outerRectProvider, nameof(p_outerRectProvider.ScreenRectChanged), OnSpriteOrOuterRectChanged);
                    }

                    if (Enabled && Sprite != null)
                    {
                        RefreshUVs();
                    }
                }
            }
        }

        /// <summary>Sprite object to manage.</summary>
        public IWidgetSprite Sprite
        {
            get
            {
                return p_sprite;
            }
            set
            {
                // Null is accepted here; with no sprite, every refresh path is skipped until one
                // is assigned.
                if (value != p_sprite)
                {
                    p_sprite = value;

                    if (Enabled && Sprite != null)
                    {
                        RefreshUVs();
                    }
                }
            }
        }

        /// <summary>Base UV rectangle to use when calculating sprite UVRects.</summary>
        [Halfling.Serialization.Serialize(Optional = true)]
        public Rect BaseUVRect
        {
            get
            {
                return p_baseUVRect;
            }
            set
            {
                // Rect is compared with Equals, so assigning an equal rectangle causes no
                // recomputation.
                if (!value.Equals(p_baseUVRect))
                {
                    p_baseUVRect = value;
                    if (Enabled && Sprite != null)
                    {
                        RefreshUVs();
                    }
                }
            }
        }

        /// <summary>SpriteUVMode in the U direction.</summary>
        [Halfling.Serialization.Serialize(Optional = true)]
        public SpriteUVMode UMode
        {
            get
            {
                return p_uMode;
            }
            set
            {
                if (value != p_uMode)
                {
                    p_uMode = value;

                    if (Enabled && Sprite != null)
                    {
                        RefreshUVs();
                    }
                }
            }
        }

        /// <summary>SpriteUVMode in the V direction.</summary>
        [Halfling.Serialization.Serialize(Optional = true)]
        public SpriteUVMode VMode
        {
            get
            {
                return p_vMode;
            }
            set
            {
                if (value != p_vMode)
                {
                    p_vMode = value;

                    if (Enabled && Sprite != null)
                    {
                        RefreshUVs();
                    }
                }
            }
        }

        /// <summary>Width onscreen that the texture in the U direction will be continually repeated.</summary>
        [Halfling.Serialization.Serialize(Optional = true)]
        public float RepeatWidth
        {
            get
            {
                return p_repeatWidth;
            }
            set
            {
                if (!value.Equals(p_repeatWidth))
                {
                    p_repeatWidth = value;
                    // RepeatWidth only feeds the U Repeat branch, so in other U modes the value is
                    // stored without a refresh.
                    if (Enabled && Sprite != null && UMode == SpriteUVMode.Repeat)
                    {
                        RefreshUVs();
                    }
                }
            }
        }

        /// <summary>Height onscreen that the texture in the V direction will be continually repeated.</summary>
        [Halfling.Serialization.Serialize(Optional = true)]
        public float RepeatHeight
        {
            get
            {
                return p_repeatHeight;
            }
            set
            {
                if (!value.Equals(p_repeatHeight))
                {
                    p_repeatHeight = value;
                    // Same as RepeatWidth, for the V Repeat branch.
                    if (Enabled && Sprite != null && VMode == SpriteUVMode.Repeat)
                    {
                        RefreshUVs();
                    }
                }
            }
        }


        /// <summary>Constructs a sprite UV manager.</summary>
        public WidgetSpriteUVManager(IRectProvider spriteRectProvider, IRectProvider outerRectProvider, IWidgetSprite sprite, bool enabled = true)
        {
            // Checked here so the exception names the constructor parameter; the property setters
            // would otherwise throw naming "value".
            if (spriteRectProvider == null)
            {
                throw new System.ArgumentNullException("spriteRectProvider");
            }
            if (outerRectProvider == null)
            {
                throw new System.ArgumentNullException("outerRectProvider");
            }

            // Trace with enabled true and a sprite: p_enabled starts false, so the provider and
            // Sprite assignments skip refreshing, and only the Enabled assignment changes state
            // and triggers the single initial RefreshUVs.
            SpriteRectProvider = spriteRectProvider;
            OuterRectProvider = outerRectProvider;
            Sprite = sprite;
            Enabled = enabled;
        }

        /// <summary>Copies sprite UV settings from another SpriteUVManager.</summary>
        public void CopySettingsFrom(WidgetSpriteUVManager other)
        {
            // The providers and the sprite are not copied, only the UV settings; each assignment
            // may refresh on its own, so a full copy can recompute several times.
            if (other == null)
            {
                throw new System.ArgumentNullException("other");
            }
            // Enabled is copied first so the following assignments refresh according to the copied
            // state.
            Enabled = other.Enabled;
            BaseUVRect = other.BaseUVRect;
            UMode = other.UMode;
            VMode = other.VMode;
            RepeatWidth = other.RepeatWidth;
            RepeatHeight = other.RepeatHeight;
        }

        /// <summary>
        /// Shared by both providers; sender and arguments are ignored because the whole UV
        /// rectangle is recomputed from current screen rects.
        /// </summary>
        private void OnSpriteOrOuterRectChanged(object sender, RectEventArgs e)
        {
            if (Enabled && Sprite != null)
            {
                RefreshUVs();
            }
        }

        private void RefreshUVs()
        {
            // uvRect is not initialized; the U switch sets X and Width and the V switch sets Y and
            // Height, and all four must be assigned before the write at the end.
            Rect uvRect;
            Rect spriteRect = SpriteRectProvider.ScreenRect;
            Rect outerRect = OuterRectProvider.ScreenRect;

            switch (UMode)
            {
                // Stretch maps the whole base span onto the sprite regardless of where it sits in
                // the outer rectangle.
                case SpriteUVMode.Stretch:
                    uvRect.X = BaseUVRect.X;
                    uvRect.Width = BaseUVRect.Width;
                    break;
                // Crop maps the sprite's share of the outer rectangle onto the base span. With
                // outer X=100, Width=200 and sprite X=150, Width=50 over base 0..1, the offset is
                // 0.25 and the width 0.25, giving U from 0.25 to 0.5.
                case SpriteUVMode.Crop:
                    // Float division does not throw, so a zero outer width yields infinite or NaN
                    // UVs rather than an exception.
                    float relativePos = (spriteRect.X - outerRect.X) / outerRect.Width;
                    uvRect.X = BaseUVRect.X + (BaseUVRect.Width * relativePos);

                    relativePos = spriteRect.Width / outerRect.Width;
                    uvRect.Width = BaseUVRect.Width * relativePos;
                    break;
                // Repeat scales the crop fractions by how many RepeatWidth tiles fit across the
                // outer rectangle. With outer Width=128 and RepeatWidth=32, relativeRepeat is 4. A
                // sprite at offset 64 and Width 32 gets X = base.X + 2 * base.Width and a width of
                // one base span.
                case SpriteUVMode.Repeat:
                    // U values can exceed the base span here; whether the texture repeats depends
                    // on how the sprite samples it.
                    float relativeRepeat = outerRect.Width / RepeatWidth;
                    float relativeOffsetFromRepeatingOrigin = (spriteRect.X - outerRect.X) / outerRect.Width * relativeRepeat;
                    uvRect.X = BaseUVRect.X + (BaseUVRect.Width * relativeOffsetFromRepeatingOrigin);

                    relativeOffsetFromRepeatingOrigin = spriteRect.Width / outerRect.Width * relativeRepeat;
                    uvRect.Width = BaseUVRect.Width * relativeOffsetFromRepeatingOrigin;
                    break;
                // Reached only by enum values outside the named members; the sprite's UVRect is
                // left unchanged because the throw happens before the final write.
                default:
                    throw new System.NotSupportedException($"Unknown SpriteUVMode '{UMode}'.");
            }

            // The V axis mirrors the U logic using Y, Height and RepeatHeight, and is independent
            // of UMode.
            switch (VMode)
            {
                case SpriteUVMode.Stretch:
                    uvRect.Y = BaseUVRect.Y;
                    uvRect.Height = BaseUVRect.Height;
                    break;
                case SpriteUVMode.Crop:
                    float relativePos = (spriteRect.Y - outerRect.Y) / outerRect.Height;
                    uvRect.Y = BaseUVRect.Y + (BaseUVRect.Height * relativePos);

                    relativePos = spriteRect.Height / outerRect.Height;
                    uvRect.Height = BaseUVRect.Height * relativePos;
                    break;
                case SpriteUVMode.Repeat:
                    float relativeRepeat = outerRect.Height / RepeatHeight;
                    float relativeOffsetFromRepeatingOrigin = (spriteRect.Y - outerRect.Y) / outerRect.Height * relativeRepeat;
                    uvRect.Y = BaseUVRect.Y + (BaseUVRect.Height * relativeOffsetFromRepeatingOrigin);

                    relativeOffsetFromRepeatingOrigin = spriteRect.Height / outerRect.Height * relativeRepeat;
                    uvRect.Height = BaseUVRect.Height * relativeOffsetFromRepeatingOrigin;
                    break;
                default:
                    throw new System.NotSupportedException($"Unknown SpriteUVMode '{VMode}'.");
            }

            // The sprite is written once with the complete rectangle, so it never holds a
            // half-updated UV state from this method.
            Sprite.UVRect = uvRect;
        }


        /// <summary>
        /// Starts false so that the constructor's Enabled assignment counts as a change when
        /// enabling.
        /// </summary>
        private bool p_enabled;
        private IRectProvider p_spriteRectProvider;
        private IRectProvider p_outerRectProvider;
        private IWidgetSprite p_sprite;
        /// <summary>
        /// The default base covers the full 0..1 texture range on both axes.
        /// </summary>
        private Rect p_baseUVRect = new Rect(0f, 0f, 1f, 1f);
        private SpriteUVMode p_uMode;
        private SpriteUVMode p_vMode;
        /// <summary>
        /// Repeat sizes are in the same screen units as the providers' ScreenRect, 32 by default.
        /// </summary>
        private float p_repeatWidth = 32f;
        private float p_repeatHeight = 32f;

    }

}
