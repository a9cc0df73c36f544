/*
 * Keeps a ship's physics body in step with its parts. Parts contribute either grid cells or custom
 * circle and polygon colliders. Cells wait in a queue until each fixed update, when
 * ForceUpdateFixtures first detaches fixtures marked for destruction. ProcessUpdatedParts then
 * packs queued cells with equal density and collision categories into rectangles of at most 10 by
 * 10 cells, attaches pending custom fixtures, and recomputes mass data once. Alongside the physics
 * world, a ship-space GeoTree of fixture infos answers point and shape queries that map back to
 * parts. The class also applies speed-dependent damping before each wrapper update, serializes the
 * body's motion, and converts between world, ship and body frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Colliders;
using Halfling.Collections;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Geometry.Containers2D;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Scene2D.Physics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling;
using Body = Halfling.Physics2D.Dynamics. Body;
using BodyType = Halfling.Physics2D.Dynamics.BodyType;
using Circle = Halfling.Geometry.Circle;
using Fixture = Halfling.Physics2D.Dynamics.Fixture;
using Rect = Halfling.Geometry.Rect;
using Vector2 = Halfling.Geometry.Vector2;

namespace Garvetix.Ships {
    partial class ShipPhysics : ShipComponent {
        /// <summary>
        /// Growth of a packed rectangle stops along an axis once it reaches these sizes.
        /// CombineWithExistingFixture only merges into fixtures still below them.
        /// </summary>
        const int MAX_FIXTURE_WIDTH = 10;
        const int MAX_FIXTURE_HEIGHT = 10;

        /// <summary>
        /// Set by every fixture addition or removal, so that ProcessUpdatedParts resets mass data
        /// once per batch rather than once per change.
        /// </summary>
        bool _updatedFixtures = false;
        /// <summary>
        /// Cells covered by a built rectangle fixture, each pointing at that fixture's info. A
        /// queued cell has no entry here until ProcessUpdatedParts builds its fixture.
        /// </summary>
        readonly Dictionary<IntVector2 /*Key*/, CellsFixtureInfo /*Value*/> _fixturesByCell =
            new Dictionary<IntVector2, CellsFixtureInfo>();

        /// <summary>
        /// Custom colliders by the key passed to AddCustomCollider. OnPartAdded uses the part
        /// itself as the key.
        /// </summary>
        readonly Dictionary<object /*Key*/, CustomFixtureInfo /*Value*/> _customFixtures =
            new Dictionary<object, CustomFixtureInfo>();
        /// <summary>
        /// Infos already unlinked from lookups whose fixtures stay on the body until
        /// ForceUpdateFixtures detaches them and drops their tree entries.
        /// </summary>
        readonly List<FixtureInfo> _fixturesToDestroy = new List<FixtureInfo>();

        /// <summary>
        /// Ship-local spatial index over both kinds of fixture info. Each info's TreeKey is its
        /// handle here, and the point and shape queries use this index instead of the physics
        /// world.
        /// </summary>
        readonly GeoTree<FixtureInfo /*Object*/, IBounded2DShape> _fixtureTree =
            new GeoTree<FixtureInfo, IBounded2DShape>();

        /// <summary>
        /// Cells waiting to be packed, with the density and categories their fixture must have.
        /// Only cells with an identical pair are merged into one rectangle.
        /// </summary>
        readonly Dictionary<IntVector2 /*Key*/, (float Density, Category CollisionCategories) /*Value*/>
            _newCells =
                new Dictionary<IntVector2, (float Density, Category CollisionCategories)>();
        /// <summary>
        /// Custom fixtures already registered in the tree and in _customFixtures but not yet
        /// attached to the body.
        /// </summary>
        readonly List<Fixture> _newCustomFixtures = new List<Fixture>();

        [Editable]
        public Body Body => PhysicsWrapper.Body;

        [Editable]
        public ShipRules Rules => Ship.Rules;

        [Editable]
        public ScenePhysicsWrapper PhysicsWrapper { get; }

        public Vector2 Location => Body.Position;
        public Direction Rotation => Body.Rotation;
        /// <summary>
        /// Difference between the body's rotation and the ship's own rotation.
        /// </summary>
        public Angle RotationOffset => Rotation - Ship.Rotation;
        public Circle WorldBoundingCircle => new Circle(WorldCenter, Ship.Parts.BoundingRadius);
        public Circle WorldSightCircle => new Circle(WorldCenter, Ship.Sensors.SightRadius);

        /// <summary>
        /// The wrapper creates the body lazily through CreateBody and is added as a separate ship
        /// component. The velocity caps are copied from the rules once, here. The event
        /// subscriptions tie fixture bookkeeping to the body's lifetime and to part changes.
        /// </summary>
        public ShipPhysics(Ship ship) {
            FixedUpdateBucket = 8;
            PhysicsWrapper = new ScenePhysicsWrapper(CreateBody) {
                Interpolate = true,
                FixedUpdateBucket = 0,
                MaxAbsLinearVelocity = ship.Rules.MaxAbsLinearVelocity,
                MaxAbsAngularVelocity = ship.Rules.MaxAbsAngularVelocity
            };

            ship.Components.Add(PhysicsWrapper);

            PhysicsWrapper.CreatedBody += OnCreatedBody;
            PhysicsWrapper.DestroyingBody += OnDestroyingBody;
            PhysicsWrapper.BeforeFixedUpdate += OnUpdateDamping;
            ship.Parts.PartAdded += OnPartAdded;
            ship.Parts.PartRemoved += OnPartRemoved;
        }

        /// <summary>
        /// Hashes mass data and motion state in a fixed order. Adding, removing or reordering a
        /// field changes every hash this produces.
        /// </summary>
        public void GetIntegrityHash(IntegrityHash iHash) {
            Body.LocalCenter.GetIntegrityHash(iHash);
            Body.WorldCenter.GetIntegrityHash(iHash);
            Body.Mass.GetIntegrityHash(iHash);
            Body.Inertia.GetIntegrityHash(iHash);
            Body.Position.GetIntegrityHash(iHash);
            Body.Rotation.GetIntegrityHash(iHash);
            Body.LinearVelocity.GetIntegrityHash(iHash);
            Body.AngularVelocity.GetIntegrityHash(iHash);
        }

        /// <summary>
        /// Needs a body. Each pass takes one queued cell and grows a rectangle from it, then either
        /// merges it with a neighbouring fixture or builds a new fixture and dequeues its cells.
        /// For example, queued cells x 0..2, y 0..1 seeded at (0,0): left and up fail, right gives
        /// width 2, down gives height 2, right again gives width 3, down fails at y 2, right fails
        /// at x 3, so one 3x2 fixture results.
        /// </summary>
        public void ProcessUpdatedParts() {
            while(_newCells.Count > 0) {
                // Start with any random new cell
                var (cell, (density, collisionCategories)) = _newCells.GetAnyItem();
                var newFixture = new IntRect(cell.X, cell.Y, 1, 1);
                bool canGoLeft = true, canGoUp = true, canGoRight = true, canGoDown = true;
                // Try to combine as much space as possible into one rect:
                while(canGoLeft || canGoUp || canGoRight || canGoDown) {
                    // A side grows by a whole column or row only if every cell along that edge is
                    // queued with the same pair. Once a side fails it is not retried for this
                    // rectangle, even if later growth on another side would allow it.
                    if(canGoLeft) {
                        for(int y = newFixture.Top; y < newFixture.Bottom; y++)
                            if(!_newCells.Contains(new IntVector2(newFixture.X - 1, y), (density, collisionCategories))) {
                                canGoLeft = false; break;
                            }
                        if(canGoLeft) {
                            newFixture.Left--;
                            // Width grows one cell at a time from 1, so stopping both horizontal
                            // sides at the cap keeps it at most MAX_FIXTURE_WIDTH. The same
                            // applies to height below.
                            if(newFixture.Width >= MAX_FIXTURE_WIDTH) {
                                canGoLeft = false; canGoRight = false;
                            }
                        }
                    }
                    if(canGoUp) {
                        for(int x = newFixture.Left; x < newFixture.Right; x++)
                            if(!_newCells.Contains(new IntVector2(x, newFixture.Y - 1), (density, collisionCategories))) {
                                canGoUp = false; break;
                            }
                        if(canGoUp) {
                            newFixture.Top--;
                            if(newFixture.Height >= MAX_FIXTURE_HEIGHT) {
                                canGoUp = false; canGoDown = false;
                            }
                        }
                    }
                    if(canGoRight) {
                        for(int y = newFixture.Top; y < newFixture.Bottom; y++)
                            if(!_newCells.Contains(new IntVector2(newFixture.Right, y), (density, collisionCategories))) {
                                canGoRight = false; break;
                            }
                        if(canGoRight) {
                            newFixture.Right++;
                            if(newFixture.Width >= MAX_FIXTURE_WIDTH) {
                                canGoLeft = false; canGoRight = false;
                            }
                        }
                    }
                    if(canGoDown) {
                        for(int x = newFixture.Left; x < newFixture.Right; x++)
                            if(!_newCells.Contains(new IntVector2(x, newFixture.Bottom), (density, collisionCategories))) {
                                canGoDown = false; break;
                            }
                        if(canGoDown) {
                            newFixture.Bottom++;
                            if(newFixture.Height >= MAX_FIXTURE_HEIGHT) {
                                canGoUp = false; canGoDown = false;
                            }
                        }
                    }
                }

                // On a merge, the neighbouring fixture's cells are queued again and this
                // rectangle's cells stay queued, so a later pass grows them together. Otherwise a
                // new fixture is built here.
                if(!CombineWithExistingFixture(newFixture, density, collisionCategories)) {
                    // Cell coordinates serve directly as body-local units, so each cell is a unit
                    // square and the fixture is centred on the rectangle's centre.
                    var fixture = Body.CreateRectangle(
                        newFixture.Width, newFixture.Height, density, ((Rect)newFixture).Center);
                    fixture.CollisionCategories = collisionCategories;
                    fixture.Restitution = Rules.Restitution;
                    var info = new CellsFixtureInfo(newFixture, density, fixture);
                    // Contact lookups read UserData to get back to the info and its part. It is
                    // set to null once the fixture is scheduled for destruction.
                    fixture.UserData = info;
                    info.TreeKey = _fixtureTree.AddGetKey(info, (Rect)newFixture);
                    // Dequeuing every covered cell is what eventually empties _newCells and ends
                    // the outer loop.
                    foreach(var newFixtureCell in newFixture) {
                        _newCells.Remove(newFixtureCell);
                        _fixturesByCell.Add(newFixtureCell, info);
                    }
                }

                _updatedFixtures = true;
            }
            // Custom fixtures were entered in the tree and the key map when added; only attaching
            // them to the body waits until here.
            if(_newCustomFixtures.Count > 0) {
                foreach(var fixture in _newCustomFixtures)
                    Body.Add(fixture);
                _newCustomFixtures.Clear();
                _updatedFixtures = true;
            }

            // CreateBody turns AutoResetMassData off, so mass and inertia follow fixture changes
            // only through this call.
            if(_updatedFixtures) Body.ResetMassData(1f, Rules.RotationalInertiaFactor);
            _updatedFixtures = false;
        }

        /// <summary>
        /// The world shape is moved into ship space because the tree stores ship-local bounds.
        /// Polygon colliders are indexed by their bounding rectangle, so a hit means overlap with
        /// that rectangle.
        /// </summary>
        public bool IntersectsWithWorldShape<T>(T worldShape) where T : struct, I2DShape {
            var shipShape = TransformShapeFromWorld<T>(worldShape);
            return _fixtureTree.HasIntersectsWith(shipShape);
        }
        /// <summary>
        /// The cast throws if the transformed shape is not an I2DShape.
        /// </summary>
        public bool IntersectsWithWorldShape(I2DShape worldShape) {
            if(worldShape == null) throw new ArgumentNullException(nameof(worldShape));
            var shipShape = (I2DShape)TransformShapeFromWorld(worldShape);
            return _fixtureTree.HasIntersectsWith(shipShape);
        }

        /// <summary>
        /// Uses the first tree entry containing the point; for a polygon collider that means its
        /// bounding rectangle. An empty spot gives null, and so does a part whose Ship is not this
        /// ship.
        /// </summary>
        public Part GetPartUnderShipPoint(Vector2 shipPoint) {
            var fixtureUnderPoint =
                _fixtureTree.FindContains(shipPoint)
                .FirstOrDefault().Object;

            var part = fixtureUnderPoint?.GetContactPart(shipPoint, Ship);
            return part?.Ship == Ship ? part : null;
        }

        public Part GetPartUnderWorldPoint(Vector2 worldPoint) {
            var shipPoint = TransformPointFromWorld(worldPoint);
            return GetPartUnderShipPoint(shipPoint);
        }

        /// <summary>
        /// Fixtures whose UserData is not a FixtureInfo give null, including fixtures awaiting
        /// destruction, whose UserData was cleared. Unlike GetPartUnderShipPoint, a part of any
        /// ship is accepted; only a part with no ship is rejected.
        /// </summary>
        public Part GetContactPart(Fixture contactFixture, Vector2 worldContactPoint) {
            if(contactFixture == null) throw new ArgumentNullException(nameof(contactFixture));
            if(contactFixture.UserData is not FixtureInfo cell) return null;
            var shipContactPoint = TransformPointFromWorld(worldContactPoint);
            var part = cell.GetContactPart(shipContactPoint, Ship);
            return part?.Ship != null ? part : null;
        }

        /// <summary>
        /// Like <see cref="GetContactPart"/>, for a contact point already in ship space;
        /// <paramref name="collider"/> is the collider component whose fixture it is, if any.
        /// </summary>
        public Part GetLocalContactPart(Fixture contactFixture, Vector2 shipContactPoint, out BaseCollider collider) {
            if(contactFixture == null) throw new ArgumentNullException(nameof(contactFixture));
            collider = null;
            if(contactFixture.UserData is not FixtureInfo cell) return null;
            // Only custom fixtures keyed by a BaseCollider set this. Part-keyed custom fixtures
            // and cell fixtures leave it null.
            collider = (cell as CustomFixtureInfo)?.Key as BaseCollider;
            var part = cell.GetContactPart(shipContactPoint, Ship);
            return part?.Ship != null ? part : null;
        }

        /// <summary>
        /// Registers the circle in the tree and the key map at once, but the fixture joins the body
        /// only at the next ProcessUpdatedParts. A key already present makes Dictionary.Add throw.
        /// </summary>
        public void AddCustomCollider(object key, Circle circle, float density, Category collisionCategories, Part part) {
            if(key == null) throw new ArgumentNullException(nameof(key));
            if(part == null) throw new ArgumentNullException(nameof(part));
            var shape = new CircleShape(circle.Radius, density) { Position = circle.Center };
            var fixture = new Fixture(shape);
            fixture.CollisionCategories = collisionCategories;
            fixture.Restitution = Rules.Restitution;
            var info = new CustomFixtureInfo(part, fixture, key);
            fixture.UserData = info;
            info.TreeKey = _fixtureTree.AddGetKey(info, circle);
            _customFixtures.Add(key, info);
            _newCustomFixtures.Add(fixture);
        }

        /// <summary>
        /// The tree gets the polygon's axis-aligned bounding rectangle, found from the vertices
        /// before the shape is built. For example, vertices (0,0), (2,0) and (1,3) give edges 0,0
        /// to 2,3.
        /// </summary>
        public void AddCustomCollider(object key, Vertices vertices, float density, Category collisionCategories, Part part) {
            if(key == null) throw new ArgumentNullException(nameof(key));
            if(part == null) throw new ArgumentNullException(nameof(part));
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            foreach(var v in vertices) {
                var v2 = v;
                minX = Mathx.Min(v2.X, minX);
                maxX = Mathx.Max(v2.X, maxX);
                minY = Mathx.Min(v2.Y, minY);
                maxY = Mathx.Max(v2.Y, maxY);
            }
            var shape = new PolygonShape(vertices, density);
            var fixture = new Fixture(shape);
            fixture.CollisionCategories = collisionCategories;
            fixture.Restitution = Rules.Restitution;
            var info = new CustomFixtureInfo(part, fixture, key);
            fixture.UserData = info;
            info.TreeKey = _fixtureTree.AddGetKey(info, Rect.FromEdges(minX, minY, maxX, maxY));
            _customFixtures.Add(key, info);
            _newCustomFixtures.Add(fixture);
        }

        /// <summary>
        /// An unknown key throws from the indexer. The fixture is also queued for destruction when
        /// it was never attached; there, the null-conditional on Fixture.Body skips the body
        /// removal, and only the tree entry is dropped.
        /// </summary>
        public void RemoveCustomCollider(object key) {
            if(key == null) throw new ArgumentNullException(nameof(key));
            var info = _customFixtures[key];
            _newCustomFixtures.Remove(info.Fixture);
            info.Fixture.UserData = null;
            _customFixtures.Remove(key);
            _fixturesToDestroy.Add(info);
            _updatedFixtures = true;
        }

        public Fixture GetCustomFixture(object key) {
            if(key == null) throw new ArgumentNullException(nameof(key));
            // An unknown key throws KeyNotFoundException.
            return _customFixtures[key].Fixture;
        }

        /// <summary>
        /// Runs on every fixed update and right after body creation. Deferred removals are applied
        /// first, so the single mass reset in ProcessUpdatedParts covers removals and additions
        /// together. With no body, removed fixtures still leave the tree, but queued cells wait.
        /// </summary>
        public void ForceUpdateFixtures() {
            for(int i = 0; i < _fixturesToDestroy.Count; i++) {
                var info = _fixturesToDestroy[i];
                info.Fixture.Body?.Remove(info.Fixture);
                _fixtureTree.Remove(info.TreeKey);
                _updatedFixtures = true;
            }
            _fixturesToDestroy.Clear();

            if(Body != null) ProcessUpdatedParts();
        }

        /// <summary>
        /// Paths must match those ReadFrom reads.
        /// </summary>
        public void WriteTo(GenericSerialWriter writer) {
            if(writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteToPath("Position", PhysicsWrapper.Location);
            writer.WriteToPath("Rotation", PhysicsWrapper.Rotation);
            writer.WriteToPath("LinearVelocity", PhysicsWrapper.LinearVelocity);
            writer.WriteToPath("AngularVelocity", PhysicsWrapper.AngularVelocity);
        }
        public void ReadFrom(GenericSerialReader reader) {
            if(reader == null) throw new ArgumentNullException(nameof(reader));
            // Position and rotation are restored through Ship, while velocities go straight to the
            // wrapper.
            Ship.Location = reader.ReadFromPath<Vector2>("Position");
            Ship.Rotation = reader.ReadFromPath<Direction>("Rotation");
            PhysicsWrapper.LinearVelocity = reader.ReadFromPath<Vector2>("LinearVelocity");
            PhysicsWrapper.AngularVelocity = reader.ReadFromPath<Angle>("AngularVelocity");
        }

        /// <summary>
        /// Takes a world point into ship space with the ship's transform, then back to world with
        /// the body's transform. The result moves only by how far the body's pose differs from the
        /// ship's; the From variant runs the inverse path.
        /// </summary>
        public Vector2 ConvertWorldPointToPhysics(Vector2 point)
            => TransformPointToWorld(Ship.TransformPointFromWorld(point));
        public Vector2 ConvertWorldPointFromPhysics(Vector2 point)
            => Ship.TransformPointToWorld(TransformPointFromWorld(point));
        public Direction ConvertWorldRotationToPhysics(Direction rot)
            => TransformRotationToWorld(Ship.TransformRotationFromWorld(rot));
        public Direction ConvertWorldRotationFromPhysics(Direction rot)
            => Ship.TransformRotationToWorld(TransformRotationFromWorld(rot));

        /// <summary>
        /// These delegate to the wrapper, so they use the body's pose, not the ship's.
        /// </summary>
        public Vector2 TransformPointToWorld(Vector2 point)
            => PhysicsWrapper.TransformPointToWorld(point);
        public Vector2 TransformPointFromWorld(Vector2 point) 
            => PhysicsWrapper.TransformPointFromWorld(point);
        public T TransformShapeToWorld<T>(T shape) where T : struct, IShape
            => PhysicsWrapper.TransformShapeToWorld(shape);
        public IShape TransformShapeToWorld(IShape shape)
            => PhysicsWrapper.TransformShapeToWorld(shape);
        public T TransformShapeFromWorld<T>(T shape) where T : struct, IShape
            => PhysicsWrapper.TransformShapeFromWorld(shape);
        public IShape TransformShapeFromWorld(IShape shape)
            => PhysicsWrapper.TransformShapeFromWorld(shape);
        public Vector2 TransformOffsetToWorld(Vector2 vector) 
            => PhysicsWrapper.TransformVectorToWorld(vector);
        public Vector2 TransformOffsetFromWorld(Vector2 vector) 
            => PhysicsWrapper.TransformVectorFromWorld(vector);
        public Direction TransformRotationToWorld(Direction rotation) 
            => PhysicsWrapper.TransformRotationToWorld(rotation);
        public Direction TransformRotationFromWorld(Direction rotation)
            => PhysicsWrapper.TransformRotationFromWorld(rotation);

        /// <summary>
        /// Runs before each wrapper fixed update. Damping equals max(base * (speed /
        /// factor)^exponent, min). For example, speed 20, factor 10, exponent 2 and base 0.5 give
        /// mod 4 and damping 2, unless the minimum is higher. Angular damping uses the same formula
        /// on absolute angular speed.
        /// </summary>
        void OnUpdateDamping(object sender, FixedUpdateEventArgs e) {
            var speed = Body.LinearVelocity.Length;
            var mod = Mathx.Pow(speed / Rules.LinearDampingFactorPerSpeed,
                Rules.LinearDampingFactorPerSpeedExponent);
            Body.LinearDamping = Mathx.Max(Rules.BaseLinearDamping * mod, Rules.MinLinearDamping);

            float angSpeed = (float)Mathx.Abs(Body.AngularVelocity);
            mod = Mathx.Pow(angSpeed / Rules.AngularDampingFactorPerSpeed,
                Rules.AngularDampingFactorPerSpeedExponent);
            Body.AngularDamping = Mathx.Max(Rules.BaseAngularDamping * mod, Rules.MinAngularDamping);
        }

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root) {
            // Pending collider changes from part events take effect here, once per fixed update.
            ForceUpdateFixtures();
        }

        Body CreateBody(ScenePhysicsWrapper spw) {
            // The body's UserData is the Ship, while each fixture's UserData is its FixtureInfo.
            // IsBullet with the configured threshold enables continuous collision for fast motion.
            var body = RootNode.PhysicsWorld.CreateBody(default(Vector2), bodyType: BodyType.Static);
            body.BodyType = BodyType.Dynamic;
            body.UseWholeBodyBroadPhase = true;
            body.LinearDamping = Ship.Rules.MinLinearDamping;
            body.AngularDamping = Ship.Rules.MinAngularDamping;
            body.UserData = Ship;
            body.AutoResetMassData = false;
            body.IsBullet = true;
            body.CCDThresholdVelocity = GameApp.Rules.Simulation.CCDThresholdVelocity;
            return body;
        }

        /// <summary>
        /// Replays every part's colliders onto the new body and builds the fixtures at once.
        /// Velocities are captured first and written back after, so rebuilding fixtures and mass
        /// data leaves them as they were.
        /// </summary>
        void OnCreatedBody(object sender, EventArgs e) {
            var vel = Body.LinearVelocity;
            var angVel = Body.AngularVelocity;
            foreach(var part in Ship.Parts) OnPartAdded(part);
            ForceUpdateFixtures();
            Body.LinearVelocity = vel;
            Body.AngularVelocity = angVel;
        }

        /// <summary>
        /// RemoveCell and RemoveCustomCollider only queue fixtures for destruction; the next
        /// ForceUpdateFixtures removes them from the tree.
        /// </summary>
        void OnDestroyingBody(object sender, EventArgs e) {
            foreach(var part in Ship.Parts)
                OnPartRemoved(part);
        }

        /// <summary>
        /// Without a body nothing is recorded; OnCreatedBody replays all parts later. Custom
        /// collider vertices go from rule space into ship space and are keyed by the part, so a
        /// part has at most one. An explicit GenerateRectCollider value wins; otherwise cells are
        /// generated only for parts without a custom collider.
        /// </summary>
        void OnPartAdded(Part part) {
            if(Body != null) {
                var hasCustomCollider = part.Rules.CustomCollider != null;

                if(hasCustomCollider) {
                    var vertices = new Vertices(part.Rules.CustomCollider.Length);
                    for(int j = 0; j < part.Rules.CustomCollider.Length; j++) {
                        var vertex = part.TransformPointFromRules(part.Rules.CustomCollider[j]);
                        vertices.Add(vertex);
                    }
                    AddCustomCollider(part, vertices, part.Rules.Density,
                        CollisionCategories.GetCollisionCategoriesFor(part.Rules), part);
                }

                if(part.Rules.GenerateRectCollider ?? !hasCustomCollider)
                    foreach(var cell in part.GetCells(part.Rules.RectColliderRectType))
                        AddCell(cell, part.Rules.Density,
                            CollisionCategories.GetCollisionCategoriesFor(part.Rules));
            }
        }
        /// <summary>
        /// Repeats OnPartAdded's choices from the same rules, so it removes exactly what was added.
        /// </summary>
        void OnPartRemoved(Part part) {
            if(Body != null) {
                var hasCustomCollider = part.Rules.CustomCollider != null;

                if(hasCustomCollider)
                    RemoveCustomCollider(part);

                if(part.Rules.GenerateRectCollider ?? !hasCustomCollider)
                    foreach(var cell in part.GetCells(part.Rules.RectColliderRectType))
                        RemoveCell(cell);
            }
        }

        /// <summary>
        /// A cell still waiting for a fixture just leaves the queue. A cell in a fixture takes the
        /// fixture down (at the next fixture update) and its other cells are queued again, so the
        /// fixtures are rebuilt without it.
        /// </summary>
        void RemoveCell(IntVector2 cell) {
            // A queued cell has no fixture yet, so removing it from the queue is enough.
            if(_newCells.Remove(cell)) return;
            if(!_fixturesByCell.TryGetValue(cell, out var info)) return;
            foreach(var fixtureCell in info.Rect) {
                _fixturesByCell.Remove(fixtureCell);
                // The removed cell is not queued again. For example, a 3x1 fixture over x 0..2
                // losing (1,0) re-queues (0,0) and (2,0), which the gap keeps from rejoining each
                // other.
                if(fixtureCell != cell)
                    _newCells.Add(fixtureCell, (info.Density, info.Fixture.CollisionCategories));
            }
            // Clearing UserData makes contact lookups return null at once, before the fixture is
            // detached.
            info.Fixture.UserData = null;
            _fixturesToDestroy.Add(info);
            _updatedFixtures = true;
        }

        /// <summary>
        /// Dictionary.Add throws if the cell is already queued.
        /// </summary>
        void AddCell(IntVector2 cell, float density, Category collisionCategories) {
            _newCells.Add(cell, (density, collisionCategories));
        }

        /// <summary>
        /// Probes one corner cell beside each side, in the order left, right, top, bottom. A
        /// neighbour qualifies only if it spans exactly the same edge, is below the cap along the
        /// merge axis, and matches density and categories; at most one merges per call. For
        /// example, new rectangle X 5, Width 2 beside a fixture at X 3, Width 2, with equal Y and
        /// Height, re-queues that fixture so a 4-wide block can form.
        /// </summary>
        bool CombineWithExistingFixture(IntRect newFixture, float density, Category collisionCategories) {
            // Check if any of the four sides (left, right, top and bottom) can be connected to a fixture
            //  without too much increasing its size and having the same density.
            //  If a side can be connected to a fixture, destroy that fixture and queue its cells again
            //  so they get merged with newFixture

            // Left
            var topLeftPos = new IntVector2(newFixture.Left - 1, newFixture.Top);
            if(_fixturesByCell.TryGetValue(topLeftPos, out var fixture) &&
                fixture.Rect.Width < MAX_FIXTURE_WIDTH && fixture.Density.Equals(density) &&
                fixture.Rect.Y == newFixture.Y && fixture.Rect.Height == newFixture.Height &&
                fixture.Fixture.CollisionCategories == collisionCategories) {
                ReAddFixture(fixture);
                return true;
            }

            // Right
            var topRightPos = new IntVector2(newFixture.Right, newFixture.Top);
            if(_fixturesByCell.TryGetValue(topRightPos, out fixture) &&
                fixture.Rect.Width < MAX_FIXTURE_WIDTH && fixture.Density.Equals(density) &&
                fixture.Rect.Y == newFixture.Y && fixture.Rect.Height == newFixture.Height &&
                fixture.Fixture.CollisionCategories == collisionCategories) {
                ReAddFixture(fixture);
                return true;
            }

            // Top
            var leftTopPos = new IntVector2(newFixture.Left, newFixture.Top - 1);
            if(_fixturesByCell.TryGetValue(leftTopPos, out fixture) &&
                fixture.Rect.Height < MAX_FIXTURE_HEIGHT && fixture.Density.Equals(density) &&
                fixture.Rect.X == newFixture.X && fixture.Rect.Width == newFixture.Width &&
                fixture.Fixture.CollisionCategories == collisionCategories) {
                ReAddFixture(fixture);
                return true;
            }

            // Bottom
            var leftBottomPos = new IntVector2(newFixture.Left, newFixture.Bottom);
            if(_fixturesByCell.TryGetValue(leftBottomPos, out fixture) &&
                fixture.Rect.Height < MAX_FIXTURE_HEIGHT && fixture.Density.Equals(density) &&
                fixture.Rect.X == newFixture.X && fixture.Rect.Width == newFixture.Width &&
                fixture.Fixture.CollisionCategories == collisionCategories) {
                ReAddFixture(fixture);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike RemoveCell, this detaches the fixture and drops its tree entry at once, then
        /// queues every cell it covered with its density and categories.
        /// </summary>
        void ReAddFixture(CellsFixtureInfo fixture) {
            Body.Remove(fixture.Fixture);
            _fixtureTree.Remove(fixture.TreeKey);
            foreach(var cell in fixture.Rect) {
                _fixturesByCell.Remove(cell);
                _newCells.Add(cell, (fixture.Density, fixture.Fixture.CollisionCategories));
            }
            _updatedFixtures = true;
        }

        /// <summary>
        /// Shared base of what fixtures carry in UserData and the tree stores. TreeKey is the
        /// handle used to remove the entry from the tree.
        /// </summary>
        abstract class FixtureInfo {
            public readonly Fixture Fixture;
            public int TreeKey;

            protected FixtureInfo(Fixture fixture) => Fixture = fixture;
            /// <summary>
            /// The point is in ship-local coordinates.
            /// </summary>
            public abstract Part GetContactPart(Vector2 localPoint, Ship ship);
        }

        partial class CellsFixtureInfo: FixtureInfo {
            /// <summary>
            /// The covered cells, iterated by RemoveCell and ReAddFixture to re-queue them. Density
            /// is kept so re-queued cells keep it.
            /// </summary>
            public readonly IntRect Rect;
            public readonly float Density;

            public CellsFixtureInfo(IntRect rect, float density, Fixture fixture) : base(fixture) {
                Rect = rect;
                Density = density;
            }
        }

        /// <summary>
        /// Custom collider info. Every contact maps to the part it was created for.
        /// </summary>
        class CustomFixtureInfo: FixtureInfo {
            readonly Part _part;

            /// <summary>
            /// The key the collider was added under (a collider component, or a part).
            /// </summary>
            public object Key { get; }

            public CustomFixtureInfo(Part part, Fixture fixture, object key) : base(fixture) {
                _part = part;
                Key = key;
            }

            /// <summary>
            /// The point and ship are ignored.
            /// </summary>
            public override Part GetContactPart(Vector2 localPoint, Ship ship) {
                return _part;
            }
        }
    }
}
