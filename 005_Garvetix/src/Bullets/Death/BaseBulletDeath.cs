using Garvetix.Simulation;
using IO = System.IO;
using Garvetix.Data;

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

	protected BaseBulletDeath(Bullet b, BaseBulletDeathRules rules) : base(b)
	{
		_rules = rules;
	}
}
