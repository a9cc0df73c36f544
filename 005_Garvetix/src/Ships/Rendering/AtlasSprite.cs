using System;
using System.Reflection;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Rendering
{
	/// <summary>
	/// A sprite drawn from one of the ship atlases. The rules give its image file (Texture), and
	/// optionally its size, offset and animation (a strip of Frames frames side by side, shown
	/// AnimationInterval apart). AtlasTools packs the image into an atlas texture, which sets the
	/// sprite's SubLayerIndex (the atlas texture it is in) and UVRect (its first frame there).
	/// Copies of a sprite share that placement; MakeWithUVRotation gives a copy whose texture is
	/// turned in steps of 90 degrees.
	/// </summary>
	readonly struct AtlasSprite : IEquatable<AtlasSprite>, IGenericSerializable
	{
		/// <summary>
		/// What the rules say about the sprite and where the atlas put it; one per sprite read,
		/// shared by its copies.
		/// </summary>
		internal sealed class Placement
		{
			public string Texture;
			public Vector2? Size;
			public Vector2 Offset;
			public int Frames = 1;
			public Time AnimationInterval;
			public bool RandomAnimationStart;

			public int SubLayerIndex;
			public Rect UVRect = new Rect(0, 0, 1, 1);
			public Vector2 ImageSize;
		}

		readonly Placement _placement;
		/// <summary>
		/// Quarter turns of the texture, 0 to 3.
		/// </summary>
		public int UVRotation { get; }

		internal Placement Data => _placement;

		public AtlasSprite(string texture, Vector2? size = null, Vector2 offset = default, int frames = 1, Time animationInterval = default, bool randomAnimationStart = false)
		{
			if (texture == null)
				throw new ArgumentNullException(nameof(texture));
			if (frames < 1)
				throw new ArgumentOutOfRangeException(nameof(frames));
			_placement = new Placement
			{
				Texture = texture,
				Size = size,
				Offset = offset,
				Frames = frames,
				AnimationInterval = animationInterval,
				RandomAnimationStart = randomAnimationStart,
			};
			UVRotation = 0;
		}

		AtlasSprite(Placement placement, int uvRotation)
		{
			_placement = placement;
			UVRotation = uvRotation;
		}

		[GenericConstructor]
		AtlasSprite(GenericSerialReader reader)
			: this(reader.ReadFromPath<string>("Texture"),
				reader.HasValueAt("Size") ? reader.ReadFromPath<Vector2>("Size") : null,
				reader.ReadOptionalFromPath("Offset", Vector2.Zero),
				reader.ReadOptionalFromPath("Frames", 1),
				reader.ReadOptionalFromPath("AnimationInterval", Time.Zero),
				reader.ReadOptionalFromPath("RandomAnimationStart", false))
		{
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
		{
			var p = _placement ?? throw new InvalidOperationException("An empty AtlasSprite can't be written.");
			writer.WriteToPath("Texture", p.Texture);
			if (p.Size.HasValue)
				writer.WriteToPath("Size", p.Size.Value);
			if (p.Offset != Vector2.Zero)
				writer.WriteToPath("Offset", p.Offset);
			if (p.Frames != 1)
				writer.WriteToPath("Frames", p.Frames);
			if (p.AnimationInterval != Time.Zero)
				writer.WriteToPath("AnimationInterval", p.AnimationInterval);
			if (p.RandomAnimationStart)
				writer.WriteToPath("RandomAnimationStart", true);
		}

		/// <summary>
		/// The image file the sprite is read from, relative to the data folder.
		/// </summary>
		public string Texture => _placement?.Texture;

		/// <summary>
		/// The size of one frame in world units: the size the rules give, otherwise the size of
		/// one frame of the image in pixels.
		/// </summary>
		public Vector2 Size
		{
			get
			{
				if (_placement == null)
					return Vector2.Zero;
				if (_placement.Size.HasValue)
					return _placement.Size.Value;
				return new Vector2(_placement.ImageSize.X / _placement.Frames, _placement.ImageSize.Y);
			}
		}

		/// <summary>
		/// How far the sprite's center is moved from the center of what it shows.
		/// </summary>
		public Vector2 Offset => _placement?.Offset ?? Vector2.Zero;

		public int Frames => _placement?.Frames ?? 1;

		public Time AnimationInterval => _placement?.AnimationInterval ?? Time.Zero;

		/// <summary>
		/// The time one pass of the animation takes; zero for a sprite that is not animated.
		/// </summary>
		public Time AnimationDuration => Time.FromSeconds(AnimationInterval.Seconds * Frames);

		/// <summary>
		/// Which atlas texture the sprite is in.
		/// </summary>
		public int SubLayerIndex => _placement?.SubLayerIndex ?? 0;

		/// <summary>
		/// The first frame's rectangle in its atlas texture.
		/// </summary>
		public Rect UVRect => _placement?.UVRect ?? new Rect(0, 0, 1, 1);

		/// <summary>
		/// How far along U the next frame of the strip lies.
		/// </summary>
		public float UVOffsetPerFrame => UVRect.Width;

		/// <summary>
		/// The time an animation of this sprite starts when it is shown now on the given clock:
		/// the clock's time, or for a sprite with RandomAnimationStart a random moment of the last
		/// pass, so that many copies don't move in step. Without a clock the animation starts at zero.
		/// </summary>
		public Time GetAnimationStartTime(Clock clock)
		{
			Time now = clock?.Time ?? Time.Zero;
			if (_placement != null && _placement.RandomAnimationStart && AnimationDuration > Time.Zero)
			{
				return now - Time.FromSeconds(AnimationDuration.Seconds * App.Rand.Single());
			}
			return now;
		}

		/// <summary>
		/// The same sprite with its texture turned a further <paramref name="uvRotation"/> quarter turns.
		/// </summary>
		public AtlasSprite MakeWithUVRotation(int uvRotation)
		{
			return new AtlasSprite(_placement, ((UVRotation + uvRotation) % 4 + 4) % 4);
		}

		/// <summary>
		/// Called by AtlasTools once the image is packed.
		/// </summary>
		internal void SetPlacement(int subLayerIndex, Rect uvRect, Vector2 imageSize)
		{
			_placement.SubLayerIndex = subLayerIndex;
			_placement.UVRect = uvRect;
			_placement.ImageSize = imageSize;
		}

		public bool Equals(AtlasSprite other) => ReferenceEquals(_placement, other._placement) && UVRotation == other.UVRotation;
		public override bool Equals(object obj) => obj is AtlasSprite other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(_placement, UVRotation);
		public static bool operator ==(AtlasSprite left, AtlasSprite right) => left.Equals(right);
		public static bool operator !=(AtlasSprite left, AtlasSprite right) => !left.Equals(right);

		public override string ToString() => Texture ?? "(none)";
	}
}
