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
