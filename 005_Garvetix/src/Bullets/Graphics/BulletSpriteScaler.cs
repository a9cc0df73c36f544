using System;
using Garvetix.Data;
using Halfling;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Bullets.Graphics;

/// <summary>
/// Scene component holding the factor, exponent and lerp settings used to scale a bullet sprite.
/// </summary>
internal class BulletSpriteScaler : SceneComponent
{

	private readonly IBulletComponentFactor _factorFrom;
	private readonly float _factorFromExponent;

	private readonly Vector2? _lerpScaleFrom;
	private readonly Time _lerpTime;
	private readonly Vector2 _baseOffset;
	private Time _lifetime;

	public BulletSpriteScaler(IBulletComponentFactor factorFrom, float factorFromExponent, Vector2? lerpScaleFrom, Time lerpTime, Vector2 baseOffset)
	{
		_factorFrom = factorFrom;
		_factorFromExponent = factorFromExponent;
		_lerpScaleFrom = lerpScaleFrom;
		_lerpTime = lerpTime;
		_baseOffset = baseOffset;
		// Runs in update bucket 8.
		UpdateBucket = 8;
	}

	/// <summary>
	/// Turn of the sprite per second of the bullet's life.
	/// </summary>
	public Angle Spin { get; init; }

	/// <summary>
	/// Sizes the sprite's node by the factor (raised to the exponent), or, with no factor, by the
	/// share of the lerp time lived so far: at 1 the sprite has its full size, at 0 the lerp-from
	/// size (or none). The node turns by <see cref="Spin"/>.
	/// </summary>
	protected override void Update(SceneRoot root)
	{
		_lifetime += root.Clock.DeltaTime;

		float f = _factorFrom != null
			? Mathx.Pow(_factorFrom.Factor, _factorFromExponent)
			: _lerpTime > Time.Zero ? Mathx.Clamp01((float)(_lifetime.Seconds / _lerpTime.Seconds)) : 1f;
		Node.Scale = _lerpScaleFrom is Vector2 from ? Vector2.Lerp(from, Vector2.One, f) : new Vector2(f, f);
		Node.Location = _baseOffset;
		Node.Rotation = Direction.Zero + Spin.Radians * (float)_lifetime.Seconds;
	}

}

internal static class Extensions
{
	/// <summary>
	/// Maps the configured bucket to scene render order: Lower 3, Middle 20, Upper 43. Any other
	/// value throws.
	/// </summary>
	public static int ToRenderBucket(this BulletRenderBucket brb)
	{
		return brb switch
		{
			BulletRenderBucket.Lower => 3,
			BulletRenderBucket.Middle => 20,
			BulletRenderBucket.Upper => 43,
			_ => throw new ArgumentOutOfRangeException(nameof(brb), brb, null)
		};
	}
}
