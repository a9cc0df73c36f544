/*
 * A simulated projectile: a scene node built from a BulletRules definition and a BulletParams
 * spawn bundle, whose behaviour lives in components that each BulletComponentRules adds in turn,
 * one of which may register itself as the bullet's single physics component. It also acts as an
 * ITarget, so ships and other bullets can aim at it. It is generic-serializable: it saves its
 * rules ID, owner, target, pose, buffs and per-component state, and the reader constructor
 * rebuilds them. Destruction takes two steps: MarkForDestruction flags the bullet and queues a
 * one-time pre-fixed-update callback that places its particle barrier and removes it from the
 * sim's bullet list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Garvetix.Bullets.Physics;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects.ParticleUpdaters;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Bullets
{
    [ReflectiveSerialization(Explicit = true)]
    internal class Bullet : SceneNode, ITarget, IGenericSerializable, BulletPhysics.IBulletMembers
    {
        /// <summary>
        /// Set by the first MarkForDestruction call that passes a point; ShouldRender measures
        /// against it.
        /// </summary>
        private Vector2? _destructionCollisionPoint;
        public BulletRules Rules { get; }
        /// <summary>
        /// Null while the node's root is not a SimRoot.
        /// </summary>
        public SimRoot Sim => Root as SimRoot;

        /// <summary>
        /// Read-only view over _componentsByID, keyed by each component rule's ID; saving and
        /// loading use the same keys.
        /// </summary>
        public ReadOnlyDictionary<ID<BulletComponentRules>, IBulletComponent> ComponentsByID { get; }
        private readonly Dictionary<ID<BulletComponentRules>, IBulletComponent> _componentsByID 
            = new Dictionary<ID<BulletComponentRules>, IBulletComponent>();

        public BulletPhysics Physics { get; private set; }

        /// <summary>
        /// Assigned only through the BulletPhysics.IBulletMembers interface; a second assignment
        /// throws, so a bullet's rules can create at most one physics component.
        /// </summary>
        BulletPhysics BulletPhysics.IBulletMembers.Physics
        {
            set
            {
                if (Physics != null)
                {
                    throw new InvalidOperationException("Bullets can only have one physics component.");
                }
                else
                {
                    Physics = value;
                }
            }
        }

        /// <summary>
        /// The ship that fired the bullet; a countermeasure that captures the bullet clears it, so
        /// the bullet then belongs to no one.
        /// </summary>
        public Ship SourceShip { get; set; }
        public Part SourcePart { get; }
        public Vector2 SourceShipRelativePoint { get; }

        public ITarget Target { get; set; }
        public Ship TargetShip { get; set; }

        /// <summary>
        /// The part the bullet is aimed at, when its <see cref="Target"/> is a part; setting null
        /// clears only a part target.
        /// </summary>
        public Part TargetPart
        {
            get => Target as Part;
            set
            {
                if (value != null || Target is Part)
                    Target = value;
            }
        }

        /// <summary>
        /// The bullet this bullet is aimed at (a countermeasure's lure, say), when its
        /// <see cref="Target"/> is a bullet; setting null clears only a bullet target.
        /// </summary>
        public Bullet TargetBullet
        {
            get => Target as Bullet;
            set
            {
                if (value != null || Target is Bullet)
                    Target = value;
            }
        }

        public Dictionary<BuffType, float> Buffs { get; }

        public Time SpawnedAt { get; }
        /// <summary>
        /// Logical sim time elapsed since SpawnedAt; it dereferences Sim, so the bullet must be
        /// under a SimRoot.
        /// </summary>
        public Time Lifetime => Sim.LogicalTime - SpawnedAt;

        public bool IsMarkedForDestruction { get; private set; }
        /// <summary>
        /// Allocated with zero vectors at construction and only positioned when the destruction
        /// callback runs.
        /// </summary>
        public ushort ParticleBarrierID { get; }

        public bool ShouldRender
        {
            get
            {
                // Once a collision point is recorded, the bullet renders only while its scene
                // location is farther from the physics location than the collision point is. For
                // example, with physics at (0,0) and collision at (3,0) the threshold is 9, so a
                // scene location at (5,0), squared distance 25, still renders, and one at (2,0),
                // squared distance 4, does not.
                if (!_destructionCollisionPoint.HasValue)
                {
                    return true;
                }
                Vector2 location = Location;
                Vector2 physicsLocation = Physics.Location;
                float distanceSquared = location.DistanceSquaredTo(ref physicsLocation);
                Vector2 collisionPoint = _destructionCollisionPoint.Value;
                Vector2 currentPhysicsLocation = Physics.Location;
                return distanceSquared > collisionPoint.DistanceSquaredTo(ref currentPhysicsLocation);
            }
        }

        /// <summary>
        /// Source, targets, pose and buffs are all assigned before the component loop, so every
        /// AddComponents call finds them on the bullet. The random rotation comes afterwards and
        /// only for new bullets, so a loaded bullet keeps its saved rotation.
        /// </summary>
        public Bullet(BulletRules rules, BulletParams bp, IDictionary<BuffType, float> buffs, bool isNew = true)
            : base("unnamed node")
        {
            if (rules == null)
            {
                throw new ArgumentNullException("rules");
            }
            Rules = rules;
            ComponentsByID = new ReadOnlyDictionary<ID<BulletComponentRules>, IBulletComponent>(_componentsByID);
            SourceShip = bp.SourceShip;
            SourcePart = bp.SourcePart;
            SourceShipRelativePoint = bp.SourceShipRelativePoint;
            SpawnedAt = bp.SpawnedAt;
            // With ForgetTarget, both Target and TargetShip stay null whatever bp carries.
            if (!rules.ForgetTarget)
            {
                Target = bp.Target;
                TargetShip = bp.TargetShip;
            }
            Location = bp.WorldLoc;
            Rotation = bp.WorldRot;
            ParticleBarrierID = ParticleBarrier.AllocBarrier(default(Vector2), default(Vector2));
            // Only buffs listed in the rules' ReceivableBuffs are copied; if either set is null or
            // none qualify, Buffs stays null rather than empty.
            if (buffs != null && rules.ReceivableBuffs != null)
            {
                foreach (KeyValuePair<BuffType, float> buff in buffs)
                {
                    if (rules.ReceivableBuffs.Contains(buff.Key))
                    {
                        if (Buffs == null)
                        {
                            Buffs = new Dictionary<BuffType, float>();
                        }
                        Buffs.Add(buff.Key, buff.Value);
                    }
                }
            }
            foreach (BulletComponentRules component in rules.Components)
            {
                component.AddComponents(bp.Sim, this, _componentsByID, bp);
            }
            if (isNew && rules.RandomRotation)
            {
                Rotation = bp.Sim.Rand.Direction();
            }
            // Leaving the scene drops the target reference.
            Unparenting += delegate
            {
                Target = null;
            };
        }

        /// <summary>
        /// Rebuilds through the main constructor with isNew false and no buffs, using the SimRoot
        /// supplied by the current serial operation. Location is required, while the other fields
        /// fall back to defaults, and inherited velocity and frame of reference are passed as zero.
        /// </summary>
        [GenericConstructor]
        protected Bullet(GenericSerialReader reader)
            : this(GameApp.Rules.GetBulletRules(reader.ReadFromPath<ID<BulletRules>>("RulesID")), new BulletParams(SerialState.CurrentOperation.GetCustomObject<SimRoot>(), reader.ReadOptionalFromPath<Ship>("SourceShip", null), reader.ReadOptionalFromPath<Part>("SourcePart", null), reader.ReadOptionalFromPath("SourceShipRelativePoint", default(Vector2)), reader.ReadOptionalFromPath<ITarget>("Target", null), reader.ReadOptionalFromPath<Ship>("TargetShip", null), reader.ReadFromPath<Vector2>("Location"), reader.ReadOptionalFromPath("Rotation", Direction.Zero), Vector2.Zero, Vector2.Zero, reader.ReadOptionalFromPath("SpawnedAt", Time.Zero)), null, isNew: false)
        {
            // Saved buffs are keyed by buff ID string; IDs that GameApp.Rules.Buffs does not know
            // are skipped.
            if (reader.HasValueAt("Buffs"))
            {
                Dictionary<string, float> savedBuffs = reader.ReadFromPath<Dictionary<string, float>>("Buffs");
                foreach (KeyValuePair<string, float> savedBuff in savedBuffs)
                {
                    BuffType buffType;
                    if (GameApp.Rules.Buffs.TryGetValue(savedBuff.Key, out buffType))
                    {
                        if (Buffs == null)
                        {
                            Buffs = new Dictionary<BuffType, float>();
                        }
                        Buffs.Add(buffType, savedBuff.Value);
                    }
                }
            }
            // The components already exist from the rules, so each one reads its own saved state
            // from Components/<component ID>; a component with no saved entry keeps its freshly
            // constructed state.
            GenericSerialReader readerAtPath = reader.GetReaderAtPath("Components");
            foreach (KeyValuePair<ID<BulletComponentRules>, IBulletComponent> componentsById in _componentsByID)
            {
                KeyValuePair<ID<BulletComponentRules>, IBulletComponent> keyValuePair = componentsById;
                ID<BulletComponentRules> key = keyValuePair.Key;
                IBulletComponent value = keyValuePair.Value;
                if (readerAtPath.HasValueAt(key.ToString()))
                {
                    value.ReadFrom(readerAtPath.GetReaderAtPath(key.ToString()));
                }
            }
        }

        /// <summary>
        /// The bullet contributes nothing itself; each component adds its own state to the hash.
        /// </summary>
        public void GetIntegrityHash(IntegrityHash iHash)
        {
            foreach (IBulletComponent value in _componentsByID.Values)
            {
                value.GetIntegrityHash(iHash);
            }
        }

        /// <summary>
        /// Only the first non-null collision point is kept, and only the first call schedules
        /// removal. Removal is deferred to a one-time pre-fixed-update callback, and Sim?. lets
        /// that callback do nothing if the bullet is no longer under a SimRoot by then.
        /// </summary>
        public void MarkForDestruction(Vector2? collisionPoint)
        {
            Vector2? destructionCollisionPoint = _destructionCollisionPoint;
            if (!destructionCollisionPoint.HasValue)
            {
                _destructionCollisionPoint = collisionPoint;
            }
            if (!IsMarkedForDestruction)
            {
                IsMarkedForDestruction = true;
                base.Root.AddOneTimePreFixedUpdateCallback(delegate
                {
                    ParticleBarrier.SetBarrier(ParticleBarrierID, base.Location, Vector2.FromAngle((float)base.Rotation));
                    Sim?.Bullets.Remove(this);
                });
            }
        }

        /// <summary>
        /// A bullet with no SourceShip, for example after capture, can be targeted by any ship.
        /// Otherwise its own source can never target it, and other ships can only if they are
        /// enemies of the source or are the bullet's TargetShip.
        /// </summary>
        public bool ShouldBeTargetedBy(Ship ship)
        {
            if (SourceShip == null)
            {
                return true;
            }
            return SourceShip != ship && (Sim.Mode.AreEnemies(ship.Metadata.PlayerIndex, SourceShip.Metadata.PlayerIndex) || TargetShip == ship);
        }

        /// <summary>
        /// Team -1 sees every bullet; any other team needs one of its sight circles to cover the
        /// physics location.
        /// </summary>
        public bool IsWithinSightOfTeam(int team)
        {
            if (team == -1)
            {
                return true;
            }
            return Sim.Ships.TeamSightCirclesIntersectWith(team, Physics.Location);
        }

        /// <summary>
        /// A null sim matches only when allowNullSim is set and the bullet itself has no SimRoot; a
        /// bullet already marked for destruction counts as absent.
        /// </summary>
        public bool ExistsInSim(SimRoot sim, bool allowNullSim = false)
        {
            if ((sim != null || allowNullSim) && Sim == sim)
            {
                return !IsMarkedForDestruction;
            }
            return false;
        }

        /// <summary>
        /// Keys match those the reader constructor reads. Buffs are written by ID only when
        /// present, each component writes under its ID, and the remaining explicitly serialized
        /// members go through ReflectiveWrite last.
        /// </summary>
        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, global::System.Reflection.MemberInfo member)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.WriteToPath("RulesID", Rules.ID);
            writer.WriteToPath("SourceShip", SourceShip, typeof(Ship));
            writer.WriteToPath("SourcePart", SourcePart, typeof(Part));
            writer.WriteToPath("SourceShipRelativePoint", SourceShipRelativePoint);
            writer.WriteToPath("Target", Target, typeof(ITarget));
            writer.WriteToPath("TargetShip", TargetShip, typeof(Ship));
            writer.WriteToPath("Location", base.Location);
            writer.WriteToPath("Rotation", base.Rotation);
            writer.WriteToPath("SpawnedAt", SpawnedAt);
            if (Buffs != null && Buffs.Count > 0)
            {
                Dictionary<string, float> buffsByID = new Dictionary<string, float>();
                foreach (KeyValuePair<BuffType, float> buff in Buffs)
                {
                    buffsByID.Add(buff.Key.BuffID, buff.Value);
                }
                writer.WriteToPath("Buffs", buffsByID);
            }
            GenericSerialWriter writerAtPath = writer.GetWriterAtPath("Components");
            foreach (KeyValuePair<ID<BulletComponentRules>, IBulletComponent> componentsById in _componentsByID)
            {
                KeyValuePair<ID<BulletComponentRules>, IBulletComponent> keyValuePair = componentsById;
                ID<BulletComponentRules> key = keyValuePair.Key;
                IBulletComponent value = keyValuePair.Value;
                value.WriteTo(writerAtPath.GetWriterAtPath(key.ToString()));
            }
            writer.ReflectiveWrite(this, progressTracker, member);
        }

        /// <summary>
        /// The Det members read the physics body and the others read the scene node's world
        /// transform; a bullet reports no angular acceleration and no ship.
        /// </summary>
        Vector2 ITarget.DetWorldCenter => Physics.Body.Position;

        Vector2 ITarget.WorldCenter => base.WorldLocation;

        Direction ITarget.DetWorldRotation => Physics.Body.Rotation;

        Direction ITarget.WorldRotation => base.WorldRotation;

        Vector2 ITarget.WorldVelocity => Physics.Body.LinearVelocity;

        Vector2 ITarget.WorldAcceleration => Physics.Body.LinearAcceleration;

        Angle ITarget.AngularVelocity => Physics.Body.AngularVelocity;

        Angle ITarget.AngularAcceleration => Angle.Zero;

        Vector2 ITarget.WorldCenterOfMass => Physics.Body.WorldCenter;

        float ITarget.LinearDrag => Physics.Body.LinearDamping;

        float ITarget.AngularDrag => Physics.Body.AngularDamping;

        Ship ITarget.Ship => null;

        bool ITarget.CanBeAttackedBy(Ship ship, bool allowSelfTarget)
        {
            return ShouldBeTargetedBy(ship);
        }

        bool ITarget.IsEnemiesWith(Ship ship)
        {
            // A bullet with no source ship counts as an enemy of every ship.
            return SourceShip?.IsEnemiesWith(ship) ?? true;
        }

        bool ITarget.IsWithinRadarOfTeam(int team)
        {
            return IsWithinSightOfTeam(team);
        }
    }
}
