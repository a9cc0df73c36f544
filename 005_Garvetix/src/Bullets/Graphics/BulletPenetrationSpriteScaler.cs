/*
 * Shrinks or grows the bullet's scene node every update to follow how much penetration the hit has
 * left. The scale is the remaining fraction raised to the exponent; for example, a fraction of
 * 0.25 with an exponent of 0.5 gives a uniform scale of 0.5.
 */
using System;
using Garvetix.Bullets.Hits;
using Halfling;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;

namespace Garvetix.Bullets.Graphics;

class BulletPenetrationSpriteScaler : SceneComponent
{
    private readonly BulletPenetratingHit _penetratingHit;
    private readonly float _exponent;

    public BulletPenetrationSpriteScaler(BulletPenetratingHit penetratingHit, float exponent)
    {
        if (penetratingHit is null)
            throw new ArgumentNullException(nameof(penetratingHit));

        _penetratingHit = penetratingHit;
        _exponent = exponent;
        UpdateBucket = 7;
    }

    protected override void Update(SceneRoot root)
    {
        Node.UniformScale = Mathx.Pow(_penetratingHit.PenetrationRemainingFraction, _exponent);
    }
}
