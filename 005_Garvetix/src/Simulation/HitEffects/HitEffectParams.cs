/*
 * Carries everything known about one hit to the hit-effect rules that react to it. Objects are
 * pooled and reference counted: Alloc takes one from ObjectPool with the scene, point and buffs
 * set, and Destroy hands it back to the pool when the count runs out. The static constructor tells
 * the pool how to build objects, how to reset value fields and the reference count on reuse, and
 * how to clear object references and buffs on recycle. AllocClone copies every field into a fresh
 * object, so a copy can outlive the original's references.
 */
#region using
using System;
using System.Collections.Generic;
using Garvetix.Bullets;
using Garvetix.Bullets.Targeting;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Halfling.Geometry;
using Halfling.Pooling;
using JetBrains.Annotations;
using static System.FormattableString;
#endregion

namespace Garvetix.Simulation.HitEffects
{
	internal class HitEffectParams : ReferenceCounted
	{
		public SimRoot Sim { get; private set; }
		[PublicAPI]
		public GameRoot Game => Sim.Game;
		[PublicAPI]
		public Vector2 WorldPoint { get; set; }
		[PublicAPI]
		public Vector2 WorldVelocity { get; set; }
		[PublicAPI]
		public Vector2 FrameOfReference { get; set; }
		public Direction WorldDirection { get; set; }
		public Ship SourceShip { get; set; }
		public Part SourcePart { get; set; }
		[PublicAPI]
		public Vector2 SourceShipRelativePoint { get; set; }
		public Bullet SourceBullet { get; set; }
		public int? CurrentActionSourcePlayer { get; set; }
		[PublicAPI]
		public ITarget Target { get; set; }
		[PublicAPI]
		public Ship TargetShip { get; set; }
		public Ship HitShip { get; set; }
		public Part HitPart { get; set; }
		public ArcShield HitShield { get; set; }
		public BulletTargetable HitBullet { get; set; }
		public SpaceCrew HitCrew { get; set; }
		public HitEffectFlags Flags { get; set; }

		/// <summary>
		/// The player the hit acts for: the one set here, else the one recorded with the hit,
		/// else the source ship's; null when none is known.
		/// </summary>
		public int? SourcePlayerIndex
		{
			// For example, with nothing set here and CurrentActionSourcePlayer 2, the result is 2
			// even if SourceShip belongs to player 0.
			get => _sourcePlayerIndex ?? CurrentActionSourcePlayer ?? SourceShip?.Metadata.PlayerIndex;
			set => _sourcePlayerIndex = value;
		}
		private int? _sourcePlayerIndex;
		[PublicAPI]
		public Dictionary<BuffType, float> Buffs { get; } = new Dictionary<BuffType, float>();
		[PublicAPI]
		public float EffectScale { get; set; }

		/// <summary>
		/// Private so that objects only come from Alloc and the pool.
		/// </summary>
		private HitEffectParams() { }

		public static HitEffectParams Alloc(SimRoot sim, Vector2 worldPoint, IDictionary<BuffType, float> buffs = null)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));
			var result = ObjectPool<HitEffectParams>.Alloc();
			result.Sim = sim;
			result.WorldPoint = worldPoint;
			// A null or empty map leaves Buffs as it is. Buffs is emptied when an object is
			// recycled, so Add does not meet leftover keys.
			if (buffs is {Count: > 0})
			{
				foreach (var (key, buff) in buffs)
					result.Buffs.Add(key, buff);
			}
			return result;
		}

		/// <summary>
		/// A new params object (reference count 1) holding the same values as
		/// <paramref name="other"/>, for an effect that runs on after the hit that started it.
		/// </summary>
		public static HitEffectParams AllocClone(HitEffectParams other)
		{
			if (other == null)
				throw new ArgumentNullException(nameof(other));

			var result = Alloc(other.Sim, other.WorldPoint, other.Buffs);
			result.WorldVelocity = other.WorldVelocity;
			result.FrameOfReference = other.FrameOfReference;
			result.WorldDirection = other.WorldDirection;
			result.SourceShip = other.SourceShip;
			result.SourcePart = other.SourcePart;
			result.SourceShipRelativePoint = other.SourceShipRelativePoint;
			result.SourceBullet = other.SourceBullet;
			result.CurrentActionSourcePlayer = other.CurrentActionSourcePlayer;
			// Copies the stored override rather than the getter's result, so the clone still falls
			// back to its own copied player and ship fields.
			result._sourcePlayerIndex = other._sourcePlayerIndex;
			result.Target = other.Target;
			result.TargetShip = other.TargetShip;
			result.HitShip = other.HitShip;
			result.HitPart = other.HitPart;
			result.HitShield = other.HitShield;
			result.HitBullet = other.HitBullet;
			result.HitCrew = other.HitCrew;
			result.Flags = other.Flags;
			result.EffectScale = other.EffectScale;
			return result;
		}

		protected override void Destroy()
		{
			// Returns the object to the pool, where the deinitializer below clears it.
			ObjectPool<HitEffectParams>.Recycle(this);
		}

		static HitEffectParams()
		{
			ObjectPool<HitEffectParams>.Allocator = () => new HitEffectParams();
			ObjectPool<HitEffectParams>.Initializer = (ref HitEffectParams obj) =>
			{
				obj.WorldVelocity = default;
				obj.FrameOfReference = default;
				obj.WorldDirection = default;
				obj.SourceShipRelativePoint = default;
				obj.CurrentActionSourcePlayer = default;
				obj._sourcePlayerIndex = default;
				obj.Flags = HitEffectFlags.None;
				// A scale of 1 leaves the effects that multiply by it unchanged unless a caller
				// changes it.
				obj.EffectScale = 1f;
				// The caller that allocates holds the first reference.
				obj._refCount = 1;
			};
			ObjectPool<HitEffectParams>.Deinitializer = obj =>
			{
				// Object references are dropped on recycle so a pooled object does not keep ships,
				// parts or bullets alive.
				obj.Sim = null;
				obj.SourceShip = null;
				obj.SourcePart = null;
				obj.SourceBullet = null;
				obj.Target = null;
				obj.TargetShip = null;
				obj.HitShip = null;
				obj.HitPart = null;
				obj.HitShield = null;
				obj.HitBullet = null;
				obj.HitCrew = null;
				// The same dictionary is reused with the object, so clearing it keeps buffs from
				// carrying over to the next hit.
				obj.Buffs.Clear();
			};
		}
	}
}
