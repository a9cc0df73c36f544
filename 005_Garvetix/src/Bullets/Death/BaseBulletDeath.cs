using Garvetix.Simulation;
using IO = System.IO;
using Garvetix.Data;
using Halfling.Geometry;

namespace Garvetix.Bullets.Death;

/// <summary>
/// Configures a feature to kill the bullet in various circumstances 
/// </summary>
internal abstract class BaseBulletDeath : BaseBulletComponent
{

	/// <summary>
	/// Rules kept for use by derived death components.
	/// </summary>
	private readonly BaseBulletDeathRules _rules;

	/// <summary>
	/// The component whose factor scales the death's effects (FactorEffectsWith); null when the
	/// rules name none.
	/// </summary>
	private readonly IBulletComponentFactor _factorEffectsWith;

	protected BaseBulletDeath(Bullet b, BaseBulletDeathRules rules) : base(b)
	{
		_rules = rules;
		if (rules.FactorEffectsWith.HasValue)
			_factorEffectsWith = (IBulletComponentFactor)b.ComponentsByID[rules.FactorEffectsWith.Value];
	}

	/// <summary>
	/// Kills the bullet: its OnDeath effects take place at <paramref name="worldPoint"/> (where
	/// the bullet is, when that is zero), scaled by the FactorEffectsWith component's factor, and
	/// the bullet is marked for destruction there. A bullet already marked dies only once.
	/// </summary>
	protected void Die(Vector2 worldPoint)
	{
		if (Bullet.IsMarkedForDestruction)
			return;

		var point = worldPoint == Vector2.Zero ? Bullet.Physics.Location : worldPoint;
		DoHitEffects(_rules.OnDeath, point, _factorEffectsWith?.Factor ?? 1f);
		Bullet.MarkForDestruction(point);
	}
}
