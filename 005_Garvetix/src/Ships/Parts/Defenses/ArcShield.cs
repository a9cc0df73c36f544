using System.Runtime.CompilerServices;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Parts.Ammo;
using Halfling.Graphics;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Dynamics;
using Halfling.Physics2D.Dynamics.Contacts;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Garvetix.Simulation.MediaEffects;

namespace Garvetix.Ships.Parts.Defenses;

[PartComponent(typeof(ArcShieldRules))]
internal partial class ArcShield : OperationalChainablePartComponent
{
	/// <summary>
	/// Shields too small to matter in the Garvetix world.  That is, the threshold
	/// below which shields will be ignored as entities, for code purposes.
	/// </summary>
	public const float SHIELD_RADIUS_THRESHOLD = 0.1f;

	#region	Member variables
	/// <summary>
	/// Weakly keyed by ship so a ship's shield list goes away with the ship and needs no explicit
	/// cleanup.
	/// </summary>
	private static readonly ConditionalWeakTable<Ship, List<ArcShield>> s_shipShields = new();

	private Fixture? _fixture;
	#endregion


	#region	Member properties
	public new ArcShieldRules Rules { get; }

	public IAmmoStorage? AmmoStorage { get; private set; }
	#endregion


	#region	Construction & destruction
	public ArcShield(ArcShieldRules rules) : base(rules)
	{
		Rules = rules;
	}
	#endregion


	#region	Data access
	/// <summary>
	/// Shield health is stored ammo divided by drain per damage, rounded up; for example 25 ammo at
	/// 2 per damage gives 13.
	/// </summary>
	public int EffectiveHealth =>
		(int)Mathx.Ceiling(AmmoStorage!.Ammo / Rules.AmmoDrainPerDamage.GetValue(Part!));

	public int MaxEffectiveHealth =>
		(int)Mathx.Ceiling(AmmoStorage!.MaxAmmo / Rules.AmmoDrainPerDamage.GetValue(Part!));

	public float DamageFraction
	{
		get
		{
			if (AmmoStorage != null)
			{
				// 0 when full and 1 when empty; for example 30 of 120 ammo gives 0.75. Without
				// ammo storage the shield counts as undamaged.
				return 1 - (float)AmmoStorage.Ammo / AmmoStorage.MaxAmmo;
			}
			else
			{
				return 0;
			}
		}
	}

	public Arc WorldArc =>
		new Arc(Ship!.Physics.TransformRotationToWorld(Rotation) - Rules.Arc / 2, Rules.Arc);

	public Sector WorldSector
	{
		get
		{
			var circle = new Circle(Ship!.Physics.TransformPointToWorld(Location), Rules.Radius);
			var arc = WorldArc;
			return new Sector(ref circle, ref arc);
		}
	}
	#endregion


	#region	Shield behaivor
	/// <summary>
	/// Whether something at <paramref name="bulletLoc"/> moving at <paramref name="bulletVel"/>
	/// hits this shield: the shield is operational, the point lies within its arc as seen from
	/// its center, and the motion heads inward (toward the center), so shots from inside the
	/// shield pass out through it.
	/// </summary>
	public bool ValidateShieldHit(Vector2 bulletLoc, Vector2 bulletVel)
	{
		if (!IsOperational || Ship == null)
		{
			return false;
		}
		var center = Ship.Physics.TransformPointToWorld(Location);
		var outward = bulletLoc - center;
		if (outward.Dot(bulletVel) >= 0)
		{
			return false;
		}
		return WorldArc.Contains(center.DirectionTo(bulletLoc));
	}

	/// <summary>
	/// The part that emits this shield.
	/// </summary>
	public Part Emitter => Part!;

	/// <summary>
	/// A hit of <paramref name="damage"/> at <paramref name="worldPoint"/>: the shield's health is
	/// its ammo, so the damage drains <see cref="ArcShieldRules.AmmoDrainPerDamage"/> ammo for
	/// each point, and the hit effects play where it struck.
	/// </summary>
	public void OnHit(Vector2 worldPoint, int damage)
	{
		if (AmmoStorage != null && damage > 0)
		{
			int drain = (int)Mathx.Ceiling(damage * Rules.AmmoDrainPerDamage.GetValue(Part!));
			AmmoStorage.Ammo = Mathx.Max(AmmoStorage.Ammo - drain, 0);
		}
		var sim = Sim;
		if (Rules.HitMediaEffects != null && sim != null)
		{
			var effects = Rules.HitMediaEffects;
			var rot = Ship!.Physics.TransformPointToWorld(Location).DirectionTo(worldPoint);
			sim.EnqueueNonDeterministic(() => MultiMediaEffectNode.Alloc(effects, sim, worldPoint, rot, 1f).PlayOneShot());
		}
	}

	/// <summary>
	/// Like <see cref="ValidateShieldHit(Vector2, Vector2)"/>, but first checks whether
	/// the given collision rules allow a hit on this shield, depending on whether its
	/// ship is the source ship, an enemy of it, or a friend of it.
	/// </summary>
	public bool ValidateShieldHit(Vector2 bulletLoc, Vector2 bulletVel,
		Ship sourceShip, Ship targetShip, ShieldCollisionRules collisionRules)
	{
		ArgumentNullException.ThrowIfNull(collisionRules);

		// A shield whose ship is gone or not in a simulation never blocks a shot.
		if (Ship?.Sim == null)
		{
			return false;
		}

		// The shooter's own ship is checked first, so its shields follow HitsOwnShields even when
		// other relations would apply.
		if (Ship == sourceShip)
		{
			if (!collisionRules.HitsOwnShields)
			{
				return false;
			}
		}
		else if (Ship.CanBeDamagedBy(sourceShip, targetShip))
		{
			if (!collisionRules.HitsEnemyShields)
			{
				return false;
			}
		}
		else
		{
			if (!collisionRules.HitsFriendlyShields)
			{
				return false;
			}
		}

		return ValidateShieldHit(bulletLoc, bulletVel);
	}
	#endregion


	#region	Damage / mitigation
	public float GetPenetrationResistance()
	{
		// Resistance moves from Min at full ammo to Max when empty, so a drained shield resists
		// more; the two explosive values below follow the same rule.
		return Mathx.Lerp(
			Rules.PenetrationResistance.Min.GetValue(Part!),
			Rules.PenetrationResistance.Max.GetValue(Part!),
			DamageFraction);
	}

	public float GetExplosiveDamageAbsorption()
	{
		return Mathx.Lerp(
			Rules.ExplosiveDamageAbsorption.Min.GetValue(Part!),
			Rules.ExplosiveDamageAbsorption.Max.GetValue(Part!),
			DamageFraction);
	}

	public float GetExplosiveDamageResistance()
	{
		return Mathx.Lerp(
			Rules.ExplosiveDamageResistance.Min.GetValue(Part!),
			Rules.ExplosiveDamageResistance.Max.GetValue(Part!),
			DamageFraction);
	}
	#endregion


	#region	Rendering
	public void DrawCoverageArc(Color colorScale)
	{
		if (Rules.CoverageArcSprite != null)
		{
			Rules.DrawCoverageArc(Location, Rotation, colorScale);
		}
	}
	#endregion


	#region	Debugging
	public override void DoExpandedDebugGui(Halfling.Gui.Quick.QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		gui.Label($"<white>Shield Health:</white> {EffectiveHealth}/{MaxEffectiveHealth}");
		PartDebugger.DoExpandableComponentGui(gui, AmmoStorage, "DrainAmmoFrom");
	}
	#endregion


	#region	Helpers
	public static IEnumerable<ArcShield> GetAllOnShip(Ship ship)
	{
		ArgumentNullException.ThrowIfNull(ship);

		// Ships that never had a shield attached yield an empty sequence rather than null.
		if (s_shipShields.TryGetValue(ship, out var shields))
		{
			return shields;
		}

		return Enumerable.Empty<ArcShield>();
	}
	#endregion


	#region	Part component implementation
	protected sealed override void OnAddedToPart3(Part part)
	{
		if (Rules.DrainAmmoFrom != null)
		{
			AmmoStorage = part.GetComponent<IAmmoStorage>(Rules.DrainAmmoFrom.Value);
		}
	}

	protected sealed override void OnRemovedFromPart3(Part part)
	{
		AmmoStorage = null;
	}

	protected sealed override void OnOperational()
	{
		// The fixture is a full circle; the arc limit is applied later when a hit is validated.
		var shape = new CircleShape(Rules.Radius, 0) { Position = Location };
		var fixture = new Fixture(shape);
		fixture.UserData = this;
		// The shield sits in category 7 and collides only with category 4.
		fixture.CollisionCategories = Category.Cat7;
		fixture.CollidesWith = Category.Cat4;
		fixture.OnCollision += OnCollision;

		// Adding the fixture is queued deterministically per ship so every simulation applies it
		// in the same order; the ship's body may be gone by then.
		Sim!.EnqueueDeterministic(
			Ship.UniqueID,
			() => Ship?.Physics.Body?.Add(fixture));

		_fixture = fixture;
	}

	protected sealed override void OnNonOperational()
	{
		var fixture = _fixture;
		if (fixture != null)
		{
			// The local copy is captured because _fixture is cleared before the queued removal
			// runs.
			Sim!.EnqueueDeterministic(Ship.UniqueID, () => fixture.Body?.Remove(fixture));
			_fixture = null;
		}
	}

	protected sealed override void OnPartAttached()
	{
		var shipShields = s_shipShields.GetValue(Ship!, _ => new List<ArcShield>());
		shipShields.Add(this);
	}

	protected sealed override void OnPartDetaching()
	{
		// Detaching without a matching attach throws, keeping the per-ship list in step with
		// attached shields.
		if (!s_shipShields.TryGetValue(Ship!, out var shields) || !shields.Remove(this))
		{
			throw new InvalidOperationException("Wasn't associated with a ship.");
		}
	}
	#endregion


	#region	Event handlers
	private bool OnCollision(Fixture ourFixture, Fixture theirFixture, Contact contact)
	{
		// Contacts with other category 4 fixtures are always accepted without an arc check.
		if ((theirFixture.CollisionCategories & Category.Cat4) != 0)
		{
			return true;
		}

		contact.GetWorldManifold(out var normal, out var worldPoints);
		// Flips the manifold normal when this shield is fixture A, so the normal is used as the
		// incoming velocity direction for the hit check.
		if (ourFixture == contact.FixtureA)
		{
			normal = -normal;
		}

		// The contact stands if any manifold point passes the shield's hit check.
		for (int i = 0; i < contact.Manifold.PointCount; i++)
		{
			var loc  = worldPoints[i];
			var vel = normal;
			if (ValidateShieldHit(loc, vel))
			{
				return true;
			}
		}

		return false;
	}
	#endregion
}
