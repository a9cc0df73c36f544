using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Ships.Rendering
{
	/// <summary>
	/// A sprite of a ship drawn through one of the ship's <see cref="AtlasQuadManager"/>s. It keeps
	/// its place, turn, color and animation, and holds a quad in the manager only while it has a
	/// sprite: setting the sprite to null removes the quad, setting one again puts it back.
	/// </summary>
	internal sealed class ManagedShipQuad
	{
		readonly AtlasQuadManager _quads;
		readonly int _uvRotation;
		readonly Vector2 _offset;
		readonly float _depthInflate;
		ManagedAtlasQuad _mp;
		int _mpSubLayer;
		AtlasSprite? _sprite;
		Vector2 _location;
		Direction _rotation;
		Color _color;
		Time _animationStartTime;
		float _animationSpeedFactor;

		/// <summary>
		/// A quad in <paramref name="quads"/> showing <paramref name="sprite"/> (none when null)
		/// centered on <paramref name="location"/> moved by <paramref name="offset"/> (turned with
		/// the quad), turned <paramref name="rotation"/>; its texture is turned a random number of
		/// quarter turns when <paramref name="randomUVRotation"/> is set. The quad is grown by
		/// <paramref name="depthInflate"/> on every side, and its animation starts now on
		/// <paramref name="clock"/> and runs <paramref name="animationSpeedFactor"/> times as fast
		/// as the sprite says.
		/// </summary>
		public ManagedShipQuad(AtlasQuadManager quads, AtlasSprite? sprite, bool randomUVRotation, Vector2 location, Vector2 offset,
			Direction rotation, Color color, float depthInflate, float animationSpeedFactor, Clock clock)
		{
			_quads = quads ?? throw new System.ArgumentNullException(nameof(quads));
			_uvRotation = randomUVRotation ? App.Rand.Int32(0, 3) : 0;
			_offset = offset;
			_depthInflate = depthInflate;
			_location = location;
			_rotation = rotation;
			_color = color;
			_animationSpeedFactor = animationSpeedFactor;
			SetSprite(sprite, clock);
		}

		/// <summary>
		/// The sprite shown; null shows nothing. Setting it keeps the animation's start time (see
		/// <see cref="SetSprite"/> to restart it).
		/// </summary>
		public AtlasSprite? Sprite
		{
			get => _sprite;
			set
			{
				_sprite = value;
				Refresh();
			}
		}

		public Vector2 Location
		{
			get => _location;
			set
			{
				_location = value;
				Refresh();
			}
		}

		public Direction Rotation
		{
			get => _rotation;
			set
			{
				_rotation = value;
				Refresh();
			}
		}

		public Color Color
		{
			get => _color;
			set
			{
				_color = value;
				Refresh();
			}
		}

		/// <summary>
		/// When the animation's first frame was (or is) shown.
		/// </summary>
		public Time AnimationStartTime
		{
			get => _animationStartTime;
			set
			{
				_animationStartTime = value;
				Refresh();
			}
		}

		/// <summary>
		/// Shows <paramref name="sprite"/> (nothing when null) with its animation starting now on
		/// <paramref name="clock"/>, unless it is the sprite already shown, whose animation goes on.
		/// </summary>
		public void SetSprite(AtlasSprite? sprite, Clock clock)
		{
			if (sprite.HasValue && (!_sprite.HasValue || _sprite.Value != sprite.Value))
			{
				_animationStartTime = sprite.Value.GetAnimationStartTime(clock);
			}
			_sprite = sprite;
			Refresh();
		}

		/// <summary>
		/// Runs the animation <paramref name="factor"/> times as fast as the sprite says. The frame
		/// shown now stays: the start time moves so that the part of the animation already run is
		/// the same at the new speed.
		/// </summary>
		public void UpdateAnimationSpeedFactor(float factor, Clock clock)
		{
			if (factor == _animationSpeedFactor)
				return;
			if (clock != null && factor > 0 && _animationSpeedFactor > 0)
			{
				Time now = clock.Time;
				double run = (now - _animationStartTime).Seconds * _animationSpeedFactor;
				_animationStartTime = now - Time.FromSeconds(run / factor);
			}
			_animationSpeedFactor = factor;
			Refresh();
		}

		void Refresh()
		{
			if (!_sprite.HasValue)
			{
				if (_mp != null)
				{
					_mp.Dispose();
					_mp = null;
				}
				return;
			}
			AtlasSprite sprite = _sprite.Value;
			float radians = _rotation.ToRadians();
			Vector2 center = _location + (_offset + sprite.Offset).RotateAroundOrigin(radians);
			Rect rect = Rect.CenteredOn(center, sprite.Size).Inflate(_depthInflate);
			var quad = new AtlasQuad(rect, radians, _animationSpeedFactor, (float)_animationStartTime, sprite, _uvRotation);
			quad.MultiplyColor(_color);
			// A sprite in another atlas texture needs a quad in that texture's group.
			if (_mp != null && _mp.Manager == _quads && _mpSubLayer == sprite.SubLayerIndex)
			{
				_mp.Data = quad;
			}
			else
			{
				_mp?.Dispose();
				_mp = _quads.CreateQuad(quad, sprite.SubLayerIndex);
				_mpSubLayer = sprite.SubLayerIndex;
			}
		}
	}
}
