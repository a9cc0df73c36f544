/*
 * Tracks burning tiles on one ship, at most one fire per grid cell. Each fire keeps its two sprite
 * quads, an extinguish job and the player it is credited to. They are held in a dictionary keyed
 * by cell, alongside a list that keeps the order fires were added, and that order fixes both
 * serialization indices and update order. On a timed tick, FixedUpdate spreads each fire to its
 * neighbours, damages the part under it and may kill crew, all with the fire's source player
 * pushed as the current action source. A set of merged rectangles covering the fire cells acts as
 * the custom shape of one continuous media effect. That effect starts with the first fire and ends
 * with the last, while the component is active.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Scene2D;
using Halfling.Pooling;
using System.Linq;

namespace Garvetix.Ships.Fire
{
    partial class FireManager : ShipComponent, ICustomEffectShape
    {
        /// <summary>
        /// Read through the ship on each access rather than cached.
        /// </summary>
        public FireRules Rules => Ship.Rules.Fire;

        public int FireCount => _fireLocs.Count;

        /// <summary>
        /// The -ing events are raised before any state changes. The -ed events are raised after
        /// sprites, job, effect shape and part notification are all done.
        /// </summary>
        public event Action<IntVector2> FireAdding;
        public event Action<IntVector2> FireAdded;
        public event Action<IntVector2> FireRemoving;
        public event Action<IntVector2> FireRemoved;

        /// <summary>
        /// Both collections always hold the same cells: the dictionary serves lookups, and the list
        /// keeps insertion order, which WriteTo and ReadFrom use to pair fires with job paths by
        /// index.
        /// </summary>
        private readonly Dictionary<IntVector2, FireState> _firesByLoc
            = new Dictionary<IntVector2, FireState>();
        private readonly List<IntVector2> _fireLocs = new List<IntVector2>();

        /// <summary>
        /// One node serves all fires and is null while no fire effect plays. It is set and cleared
        /// only inside deferred non-deterministic actions.
        /// </summary>
        private MultiMediaEffectNode _effectNode;
        /// <summary>
        /// Time left over between fixed updates, counted toward the next fire tick.
        /// </summary>
        private Time _accumulatedUpdateTime;
        /// <summary>
        /// Ship-space tile rectangles that together cover every fire cell. Neighbouring fires share
        /// one bounding rect, which may also cover cells with no fire.
        /// </summary>
        private readonly HashSet<IntRect> _effectRects = new HashSet<IntRect>();

        public FireManager(Ship ship)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));

            FixedUpdateBucket = 6;
            // Fires on a part are removed while the part is being removed, before it leaves the
            // ship.
            ship.Parts.PartRemoving += OnPartRemoving;
            ship.Components.Add(this);
        }

        public void GetIntegrityHash(IntegrityHash iHash)
        {
            // Only the number of fires feeds the integrity hash, not their cells or source
            // players.
            _fireLocs.Count.GetIntegrityHash(iHash);
        }

        public void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            // The pooled list is released when the block ends, so a plain List copy is what gets
            // written.
            using (var tempFires = TempList<(IntVector2 Loc, int SourcePlayer)>.Alloc())
            {
                foreach (var loc in _fireLocs)
                    tempFires.Add((loc, _firesByLoc[loc].SourcePlayer));

                writer.WriteToPath("FiresV2", new List<(IntVector2 Loc, int SourcePlayer)>(tempFires));

                // Each job is written under its list index as the path name; the third fire's job
                // goes to "2".
                var fireJobWriter = writer.GetWriterAtPath("FireJobs");
                for (int i = 0; i < _fireLocs.Count; ++i)
                {
                    var loc = _fireLocs[i];
                    var job = _firesByLoc[loc].Job;
                    job.WriteTo(fireJobWriter.GetWriterAtPath(i.ToString()));
                }
            }
        }

        public void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            // Newer data carries source players. Older data under "Fires" has only cells, so those
            // fires keep whatever source player AddFire picked.
            if (reader.HasValueAt("FiresV2"))
            {
                var fires = reader
                    .ReadFromPath<List<(IntVector2, int)>>("FiresV2");
                foreach (var (loc, sourcePlayer) in fires)
                {
                    // Loading goes through the full AddFire path, so sprites, jobs, effect rects
                    // and events are rebuilt, and only the source player is overwritten
                    // afterwards.
                    AddFire(loc);
                    _firesByLoc[loc].SourcePlayer = sourcePlayer;
                }
            }
            else
            {
                var fires = reader.ReadFromPath<List<IntVector2>>("Fires");
                foreach (var loc in fires)
                    AddFire(loc);
            }

            // Jobs are matched by index, which lines up with WriteTo because AddFire appends each
            // loaded fire in file order.
            if (reader.HasValueAt("FireJobs"))
            {
                var fireJobReader = reader.GetReaderAtPath("FireJobs");
                for (int i = 0; i < _fireLocs.Count; ++i)
                {
                    var loc = _fireLocs[i];
                    var job = _firesByLoc[loc].Job;
                    job.ReadFrom(fireJobReader.GetReaderAtPath(i.ToString()));
                }
            }
        }

        /// <summary>
        /// A second fire on a burning cell throws in Dictionary.Add, after FireAdding has been
        /// raised and the quads created, which is why the spread code checks HasFireAt first.
        /// </summary>
        public void AddFire(IntVector2 loc)
        {
            FireAdding?.Invoke(loc);

            var sprite = Ship.Renderer.GetLayerQuads(Rules.FireSpriteLayer)
                .CreateQuad(MakeQuad(Rules.FireSprite, loc),
                    Rules.FireSprite.SubLayerIndex);
            var indicatorSprite = Ship.Renderer
                .GetLayerQuads(Rules.IndicatorSpriteLayer)
                .CreateQuad(MakeQuad(Rules.IndicatorSprite, loc, false),
                    Rules.IndicatorSprite.SubLayerIndex);
            var job = new FireExtinguishJob(Rules, loc, Rand);
            // Credit goes to the simulation's current action source player, or to the ship's own
            // player when there is no Sim. Because FixedUpdate pushes a fire's source player while
            // spreading, a fire started by player 2 passes credit for player 2 to each fire it
            // spreads to.
            _firesByLoc.Add(loc, new FireState(sprite, indicatorSprite, job,
                Sim?.CurrentActionSourcePlayer ?? Ship.Metadata.PlayerIndex));
            _fireLocs.Add(loc);
            Ship.Jobs.AddJob(job);
            // An inactive component waits for OnComponentActivated to start the effect.
            if (_firesByLoc.Count == 1 && IsActive)
                CreateFireEffects();

            // Node creation is deferred, so the node may still be null here. When it exists,
            // intensity equals the fire count, so three fires give intensity 3.
            if (_effectNode != null)
                _effectNode.Parameters.Intensity = _firesByLoc.Count;
            AddToEffectRects(loc);

            (Ship.Parts[loc, PartRectType.Physical] as IPartMembers)
                ?.OnFireAdded();
            FireAdded?.Invoke(loc);
        }

        public void RemoveFire(IntVector2 loc)
        {
            FireRemoving?.Invoke(loc);

            // Throws if the cell is not burning. OnPartRemoving checks HasFireAt first, and
            // ClearFires passes only burning cells.
            var state = _firesByLoc[loc];
            // Crew are released as the job leaves the job list, so nobody keeps working on a
            // removed job.
            Ship.Jobs.RemoveJob(state.Job, true);
            // The cell must leave the dictionary before RemoveFromEffectRects runs, because that
            // method uses HasFireAt to choose which cells to re-add.
            _firesByLoc.Remove(loc);
            _fireLocs.Remove(loc);
            // Both quads are owned by this FireState, so disposing them here ends the fire's
            // sprites.
            state.Quad.Dispose();
            state.IndicatorQuad.Dispose();

            if (_effectNode != null)
                _effectNode.Parameters.Intensity = _firesByLoc.Count;
            RemoveFromEffectRects(loc);
            // The last fire going out ends the effect gently. Deactivation, by contrast, ends it
            // immediately.
            if (_firesByLoc.Count == 0 && IsActive)
                DestroyFireEffects(false);

            (Ship.Parts[loc, PartRectType.Physical] as IPartMembers)
                ?.OnFireRemoved();
            FireRemoved?.Invoke(loc);
        }

        /// <summary>Puts out every fire, oldest first, as RemoveFire does one.</summary>
        public void ClearFires()
        {
            // Copied first because RemoveFire changes the list during the loop.
            using (var locs = TempList<IntVector2>.Alloc(_fireLocs))
            {
                for (int i = 0; i < locs.Count; ++i)
                    RemoveFire(locs[i]);
            }
        }

        /// <summary>
        /// The fires <paramref name="playerIndex"/> started no longer count as that player's: their
        /// source becomes -5, no player.
        /// </summary>
        public void ClearAllFireSourcePlayer(int playerIndex)
        {
            foreach (var fire in _firesByLoc.Values)
            {
                if (fire.SourcePlayer == playerIndex)
                    fire.SourcePlayer = -5;
            }
        }

        /// <summary>
        /// Dictionary lookup only; the mode and part checks are in CanAddFireAt.
        /// </summary>
        public bool HasFireAt(IntVector2 loc) => _firesByLoc.ContainsKey(loc);
        
        public bool CanAddFireAt(IntVector2 loc) => 
            CanAddFireAt(loc, out var _);

        public bool CanAddFireAt(IntVector2 loc, out Part part)
        {
            // The mode may keep a ship from catching fire (Career's junk ships).
            if (HasFireAt(loc) || Sim?.Mode.CanStartFire(Ship) == false)
            {
                part = null;
                return false;
            }

            // The part can be non-null while the method returns false, when that part is not
            // flammable or is travel-blocked at the cell.
            part = Ship.Parts[loc, PartRectType.Physical];
            return part != null && part.Rules.Flammable
                && !part.IsTravelBlocked(loc, TravelDirection.None);
        }

        /// <summary>
        /// Throws when no fire burns at the cell.
        /// </summary>
        public FireExtinguishJob GetFireJob(IntVector2 loc) => _firesByLoc[loc].Job;

        bool ICustomEffectShape.IntersectsWith(RotRect rr)
        {
            // The query shape is moved into ship space, the space the rects use. With no fires the
            // set is empty and the answer is false.
            rr = Ship.TransformShapeFromWorld(rr);
            foreach (var r in _effectRects)
            {
                if (((Rect)r).IntersectsWith(rr))
                    return true;
            }
            return false;
        }

        bool ICustomEffectShape.IntersectsWith(Circle circ)
        {
            circ = Ship.TransformShapeFromWorld(circ);
            foreach (var r in _effectRects)
            {
                if (((Rect)r).IntersectsWith(circ))
                    return true;
            }
            return false;
        }

        Vector2 ICustomEffectShape.FindClosestPoint(Vector2 point)
        {
            point = Ship.TransformPointFromWorld(point);
            // Squared distances are enough to choose the nearest rect. The point is clamped only
            // into the winner and then mapped back to world. With no rects the result is the ship
            // origin in world space.
            float shortestLen = float.MaxValue;
            Vector2 shortestClampPoint = default;
            foreach (var r in _effectRects)
            {
                var rect = (Rect)r;
                var len = rect.DistanceSquaredTo(point);
                if (len < shortestLen)
                {
                    shortestLen = len;
                    shortestClampPoint = rect.ClampPoint(point);
                }
            }
            return Ship.TransformPointToWorld(shortestClampPoint);
        }
        
        Vector2 ICustomEffectShape.GetRandomPoint(Rand rand)
        {
            // Each fire cell is equally likely, whatever the size of the rect it sits in. The
            // point falls inside that cell's one-by-one square.
            var fireLoc = rand.SelectElement(_fireLocs);
            return rand.PointInside(
                new Rect(fireLoc, Vector2.One)
            );
        }

        protected override void OnComponentActivated()
        {
            // Rebuilds the effect for fires that outlived a deactivation.
            if (_firesByLoc.Count > 0)
                CreateFireEffects();
        }

        protected override void OnComponentDeactivated()
        {
            if (_firesByLoc.Count > 0)
                DestroyFireEffects(true);
        }

        /// <summary>
        /// Deferred through EnqueueNonDeterministic. By the time the action runs, the Sim may be
        /// gone, or an earlier queued call may already have made the node, so both are checked
        /// before creating one.
        /// </summary>
        private void CreateFireEffects()
        {
            Sim.EnqueueNonDeterministic(() =>
            {
                if (Sim == null || _effectNode != null)
                    return;

                // Always play at 0,0 on the ship
                _effectNode = MultiMediaEffectNode.Alloc(
                    Rules.FireEffects, Ship, Vector2.Zero, Direction.Zero);
                _effectNode.Parameters.CustomShape = this;
                _effectNode.PlayContinuous();
            });
        }

        private void DestroyFireEffects(bool immediate)
        {
            Sim.EnqueueNonDeterministic(() =>
            {
                if (_effectNode == null)
                    return;

                // EndContinuous with immediate true cuts the effect at once; false lets it end
                // naturally.
                _effectNode.EndContinuous(immediate);
                _effectNode = null;
            });
        }

        /// <summary>
        /// If a rect already contains the cell, nothing changes. Otherwise, every rect that
        /// contains the cell once passed through Inflate(1, 1) is removed and folded, with the new
        /// cell, into one bounding rect.
        /// </summary>
        private void AddToEffectRects(IntVector2 fireLoc)
        {
            using (var rectsToMerge = TempList<IntRect>.Alloc())
            {
                foreach (var r in _effectRects)
                {
                    if (r.Contains(fireLoc))
                        return; // No further work required
                    if (r.Inflate(1, 1).Contains(fireLoc))
                        rectsToMerge.Add(r);
                }

                var newRect = new IntRect(fireLoc, IntVector2.One);
                foreach (var r in rectsToMerge)
                {
                    newRect = IntRect.BoundRects(newRect, r);
                    _effectRects.Remove(r);
                }
                _effectRects.Add(newRect);
            }
        }

        /// <summary>
        /// Every rect containing the removed cell is dropped, and the remaining burning cells of
        /// those rects are added back one by one. Merged bounds can therefore shrink or split
        /// again.
        /// </summary>
        private void RemoveFromEffectRects(IntVector2 fireLoc)
        {
            using (var rectsToMerge = TempList<IntRect>.Alloc())
            using (var firesToReAdd = TempList<IntVector2>.Alloc())
            {
                // First, remove the rects that contain the fire to remove
                foreach (var r in _effectRects)
                {
                    if (r.Contains(fireLoc))
                    {
                        rectsToMerge.Add(r);
                        foreach (var loc in r)
                        {
                            // Keep track of the fires we'll have to add back
                            if (HasFireAt(loc))
                                firesToReAdd.Add(loc);
                        }
                    }
                }

                // Remove all affected rects
                foreach (var r in rectsToMerge)
                    _effectRects.Remove(r);

                // And now, re-add fires minus the one to remove
                foreach (var loc in firesToReAdd)
                    AddToEffectRects(loc);
            }
        }

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            // At most one tick runs per fixed update. With a 1 s interval and 0.4 s steps, the
            // accumulator reads 0.4, 0.8, then 1.2 and ticks leaving 0.2, then 0.6, then 1.0 and
            // ticks again: ticks land on the third and fifth steps.
            _accumulatedUpdateTime += fixedUpdater.Interval;
            if (_accumulatedUpdateTime >= Rules.UpdateInterval)
            {
                _accumulatedUpdateTime -= Rules.UpdateInterval;
                // Count is read on each pass, so fires appended by spreading during this loop are
                // also visited in the same tick.
                for (int i = 0; i < _fireLocs.Count; ++i)
                {
                    var fireLoc = _fireLocs[i];
                    // The push credits any spread fire, damage or crew death during this cell's
                    // turn to the player who started the fire.
                    using (Sim.PushCurrentActionSourcePlayer(_firesByLoc[fireLoc].SourcePlayer))
                    {
                        RandomlySpreadFire(fireLoc);

                        // Fire on an invulnerable ship still spreads but deals no damage and kills
                        // no crew.
                        if (!Ship.IsInvulnerable)
                        {
                            var part = Ship.Parts[fireLoc, PartRectType.Physical];
                            var damageFactor = part.Rules.FireDamageFactor
                                .GetValue(part);
                            // A zero factor only nicks a part at full health. A part with
                            // MaxHealth 100 drops to 99 and then takes nothing more from fire.
                            if (damageFactor == 0)
                            {
                                if (part.Health == part.Rules.MaxHealth)
                                    part.Health--;
                            }
                            else
                            {
                                // Rounded up: DamagePerUpdate 3 with factor 0.5 gives 1.5, so 2 is
                                // taken.
                                part.Health -= (int)Math.Ceiling(
                                    Rules.DamagePerUpdate * damageFactor);
                            }
                            RandomlyKillCrew(fireLoc);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each of the four neighbours gets its own roll. Up is Y - 1. A roll succeeds only if the
        /// neighbour is not burning, has a flammable physical part, neither side blocks travel
        /// toward the other, and no wall separates the two parts.
        /// </summary>
        private void RandomlySpreadFire(IntVector2 fireLoc)
        {
            var thisPart = Ship.Parts[fireLoc, PartRectType.Normal];

            var leftLoc = new IntVector2(fireLoc.X - 1, fireLoc.Y);
            if (Rand.Single() < Rules.SpreadChancePerUpdate && !HasFireAt(leftLoc))
            {
                var part = Ship.Parts[leftLoc, PartRectType.Physical];
                if (part != null && part.Rules.Flammable
                    && !part.IsTravelBlocked(
                        leftLoc, TravelDirection.Right)
                    && !thisPart.IsTravelBlocked(
                        fireLoc, TravelDirection.Left)
                    && !thisPart.IsWalledAgainst(part, leftLoc))
                    AddFire(leftLoc);
            }
            
            var rightLoc = new IntVector2(fireLoc.X + 1, fireLoc.Y);
            if (Rand.Single() < Rules.SpreadChancePerUpdate && !HasFireAt(rightLoc))
            {
                var part = Ship.Parts[rightLoc, PartRectType.Physical];
                if (part != null && part.Rules.Flammable
                    && !part.IsTravelBlocked(
                        rightLoc, TravelDirection.Left)
                    && !thisPart.IsTravelBlocked(
                        fireLoc, TravelDirection.Right)
                    && !thisPart.IsWalledAgainst(part, rightLoc))
                    AddFire(rightLoc);
            }
            
            var upLoc = new IntVector2(fireLoc.X, fireLoc.Y - 1);
            if (Rand.Single() < Rules.SpreadChancePerUpdate && !HasFireAt(upLoc))
            {
                var part = Ship.Parts[upLoc, PartRectType.Physical];
                if (part != null && part.Rules.Flammable
                    && !part.IsTravelBlocked(
                        upLoc, TravelDirection.Down)
                    && !thisPart.IsTravelBlocked(
                        fireLoc, TravelDirection.Up)
                    && !thisPart.IsWalledAgainst(part, upLoc))
                    AddFire(upLoc);
            }
            
            var downLoc = new IntVector2(fireLoc.X, fireLoc.Y + 1);
            if (Rand.Single() < Rules.SpreadChancePerUpdate && !HasFireAt(downLoc))
            {
                var part = Ship.Parts[downLoc, PartRectType.Physical];
                if (part != null && part.Rules.Flammable
                    && !part.IsTravelBlocked(
                        downLoc, TravelDirection.Up)
                    && !thisPart.IsTravelBlocked(
                        fireLoc, TravelDirection.Down)
                    && !thisPart.IsWalledAgainst(part, downLoc))
                    AddFire(downLoc);
            }
        }

        private void RandomlyKillCrew(IntVector2 loc)
        {
            // One roll per cell per tick, and at most one crew member dies per roll.
            if (Rand.Single() < Rules.KillChancePerUpdate)
            {
                var crewAtLoc = Ship.Crew.GetCrewAt(loc.X, loc.Y);
                for (int i = 0; i < crewAtLoc.Count; ++i)
                {
                    var crew = crewAtLoc[i].Soul;
                    // When immunity is on, crew holding any extinguisher ammo are skipped. With A
                    // carrying an extinguisher and B not, B dies.
                    if (Rules.ImmuneWhenCarryingExtinguisher)
                    {
                        if (crew.CarriedAmmo.QuantityOfType(
                            Rules.FireExtinguishAmmo) != 0)
                        {
                            continue;
                        }
                    }
                    crew.Kill(DeathCause.Fire);
                    break;
                }
            }
        }

        private void OnPartRemoving(Part part)
        {
            // Every cell of the part's physical rect is checked, since one part can hold several
            // fires.
            foreach (var loc in part.PhysicalRect)
            {
                if (HasFireAt(loc))
                    RemoveFire(loc);
            }
        }

        /// <summary>
        /// Per-fire state. Only SourcePlayer can change after creation, through loading or
        /// ClearAllFireSourcePlayer.
        /// </summary>
        private class FireState
        {
            public readonly ManagedAtlasQuad Quad;
            public readonly ManagedAtlasQuad IndicatorQuad;
            public readonly FireExtinguishJob Job;
            public int SourcePlayer;

            public FireState(ManagedAtlasQuad quad,
                ManagedAtlasQuad indicatorQuad, FireExtinguishJob job,
                int sourcePlayer)
            {
                Quad = quad;
                IndicatorQuad = indicatorQuad;
                Job = job;
                SourcePlayer = sourcePlayer;
            }
        }

        /// <summary>
        /// A part at a fire's physical cell that implements this is told after each fire is added
        /// or removed there.
        /// </summary>
        public interface IPartMembers
        {
            void OnFireAdded();
            void OnFireRemoved();
        }
    }
}
