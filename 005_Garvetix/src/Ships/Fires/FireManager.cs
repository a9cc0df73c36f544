/*
 * Tracks the fires on one ship, one per grid cell, and on a periodic fixed-update tick lets each
 * fire spread to neighbouring flammable cells, kill crew and damage its part. `_firesByLoc` gives
 * lookup by cell, while `_fireLocs` keeps creation order, which drives both update order and write
 * order so that random numbers are drawn the same way each time. Every add or remove goes through
 * `AddFire`/`RemoveFire`, which keep both collections, the merged effect rectangles, part
 * notifications and fixed-update enablement in step. They also start or stop the continuous flame
 * effect when the fire count moves between zero and one.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling.Scene2D;

namespace Garvetix.Ships.Fires;

/// <summary>
/// The component on a <see cref="Ships.Ship"/> that manages the fires burning on it.
/// </summary>
internal class FireManager : PermanentShipComponent, ICustomEffectShape
{
    /// <summary>
    /// The running flame effect; it is set and cleared only inside the deferred callbacks queued by
    /// `CreateFireEffects` and `DestroyFireEffects`.
    /// </summary>
    private MultiMediaEffectNode? _effectNode;
    private readonly Dictionary<IntVector2, Fire> _firesByLoc = new Dictionary<IntVector2, Fire>();
    /// <summary>
    /// Same locations as the dictionary keys, in the order fires were added; it is unique because
    /// the dictionary rejects duplicate cells.
    /// </summary>
    private readonly List<IntVector2> _fireLocs = new List<IntVector2>();
    /// <summary>
    /// Ship-local cell rectangles grouped from adjacent fires. A rectangle can cover cells without
    /// fire because merging takes the bounding box.
    /// </summary>
    private readonly HashSet<IntRect> _effectRects = new HashSet<IntRect>();
    /// <summary>
    /// Carries the leftover time between fire updates, so uneven fixed steps still average out to
    /// one update per `Rules.UpdateInterval`.
    /// </summary>
    private Time _accumulatedUpdateTime;

    /// <summary>
    /// The rules for fire.
    /// </summary>
    public FireRules Rules => Ship.Rules.Fire;

    /// <summary>
    /// The number of fires currently burning on this ship.
    /// </summary>
    public int FireCount => _fireLocs.Count;

    /// <summary>
    /// Returns null when no fire burns at the cell.
    /// </summary>
    public Fire? this[IntVector2 loc]
    {
        get
        {
            _firesByLoc.TryGetValue(loc, out var fire);
            return fire;
        }
    }

    public event Action<Fire>? FireAdded;
    public event Action<Fire>? FireRemoved;

    /// <summary>
    /// Fixed updating stays off until the first fire is added. Subscribing to part removal lets
    /// fires on a removed part be dropped first.
    /// </summary>
    public FireManager(Ship ship)
        : base(ship)
    {
        FixedUpdateBucket = 6;
        RefreshFixedUpdateEnabled();

        ship.Parts.PartRemoving += OnPartRemoving;
        ship.Components.Add(this);
    }

    /// <summary>
    /// Only the enabled flag and the fire count enter the hash, not fire positions.
    /// </summary>
    public void GetIntegrityHash(IntegrityHash iHash)
    {
        FixedUpdatingEnabled.GetIntegrityHash(iHash);
        _fireLocs.Count.GetIntegrityHash(iHash);
    }

    public void WriteTo(GenericSerialWriter writer)
    {
        if (writer is null)
        {
            throw new ArgumentNullException(nameof(writer));
        }

        // Pooled list; the using declaration returns it at the end of the method.
        using var fires = TempList<Fire>.Alloc();

        //Write them in the order in which they were created.
        //This is important because it affects the state of the random number generator.
        foreach (var loc in _fireLocs)
        {
            fires.List.Add(_firesByLoc[loc]);
        }

        writer.WriteToPath("Fires", fires.List);
    }

    public void ReadFrom(GenericSerialReader reader)
    {
        if (reader is null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        // With no "Fires" entry the ship is left without fires.
        if (reader.HasValueAt("Fires"))
        {
            var fires = reader.ReadFromPath<List<Fire>>("Fires");

            //Read them in the order we wrote them - this leaves the random number generator in
            //    the state it was in when they were written.
            foreach (var fire in fires)
            {
                // Going through `AddFire` rebuilds effects, rectangles, part notifications and
                // events just as for a newly started fire.
                AddFire(fire);
            }
        }
    }

    /// <summary>
    /// Adds an existing fire to this ship at the same location it had previously.
    /// </summary>
    public void AddFire(Fire fire)
    {
        // Any fire that already has a ship is rejected, including one already on this ship.
        if (fire == null)
        {
            throw new ArgumentNullException(nameof(fire));
        }
        else if (fire.Ship != null)
        {
            throw new InvalidOperationException("Fire has already been added to a ship.");
        }

        // A second fire on an occupied cell throws here, before any other state has changed.
        _firesByLoc.Add(fire.Location, fire);
        _fireLocs.Add(fire.Location);
        ((IFireMembers)fire).OnAdded(Ship);

        // The effect is created only for the first fire and only while the component is active.
        // Otherwise `OnComponentActivated` creates it later.
        if (_firesByLoc.Count == 1 && IsActive)
        {
            CreateFireEffects();
        }

        AddToEffectRects(fire.Location);

        //Let the part know that a fire has started.
        ((IPartMembers?)fire.Part)?.OnFireAdded();
        RefreshFixedUpdateEnabled();

        FireAdded?.Invoke(fire);
    }

    public void AddFire(IntVector2 loc)
    {
        // Converts a random extinguish time into physics steps, rounding up: 2.51 s at 60 updates
        // per second gives 150.6, which becomes 151 steps. The source player falls back to the
        // ship's own player index when the null-conditional yields null.
        var timeToExtinguish = Rand.Time(Rules.FireExtinguishTime);
        var timeToExtinguishSteps = (int)Mathx.Ceiling((double)timeToExtinguish * GameApp.Rules.Simulation.PhysicsUpdatesPerSecond);
        var fire = new Fire(Ship.Rules, loc, timeToExtinguishSteps, Sim?.CurrentActionSourcePlayer ?? Ship.Metadata.PlayerIndex);

        AddFire(fire);
    }

    public void RemoveFire(Fire fire)
    {
        if (fire == null)
        {
            throw new ArgumentNullException(nameof(fire));
        }
        else if (fire.Ship != Ship)
        {
            throw new InvalidOperationException("Fire was not added to the ship.");
        }

        // The part is captured before `OnRemoved` runs and is told only after the fire has left
        // every collection.
        var part = fire.Part;
        ((IFireMembers)fire).OnRemoved();

        _firesByLoc.Remove(fire.Location);
        _fireLocs.Remove(fire.Location);
        // Must follow removal from `_firesByLoc` so that `HasFireAt` no longer counts this cell
        // when rectangles are rebuilt.
        RemoveFromEffectRects(fire.Location);

        if (_firesByLoc.Count == 0 && IsActive)
        {
            // Removing the last fire ends the effect gracefully (not immediate), unlike
            // deactivation.
            DestroyFireEffects(false);
        }

        ((IPartMembers?)part)?.OnFireRemoved();
        RefreshFixedUpdateEnabled();

        FireRemoved?.Invoke(fire);
    }

    public void RemoveFire(IntVector2 loc)
    {
        // Throws `KeyNotFoundException` when no fire burns at the cell.
        var fire = _firesByLoc[loc];
        RemoveFire(fire);
    }

    public void ClearFires() //Extinguish all fires.
    {
        // The keys are copied because `RemoveFire` changes the dictionary while the loop runs.
        using (var locs = TempList<IntVector2>.Alloc(_firesByLoc.Keys))
        {
            locs.List.Sort(); //Deterministic order

            for (var i = 0; i < locs.List.Count; i++)
            {
                RemoveFire(locs.List[i]);
            }
        }
    }

    public bool HasFireAt(IntVector2 loc)
    {
        return _firesByLoc.ContainsKey(loc);
    }

    public bool CanAddFireAt(IntVector2 loc)
    {
        return CanAddFireAt(loc, out _);
    }

    public bool CanAddFireAt(IntVector2 loc, [MaybeNullWhen(false)] out Part part)
    {
        if (HasFireAt(loc)) //Already have a fire here.
        {
            part = null;
            return false;
        }
        else
        {
            // False when a fire is already there, when the cell has no physical part or a
            // non-flammable one, or when the part reports travel blocked there with
            // `TravelDirection.None`.
            part = Ship.Parts[loc, PartRectType.Physical]; //Part not flammable?
            return part != null && part.Rules.Flammable 
                && !part.IsTravelBlocked(loc, TravelDirection.None);
        }
    }

    /// <summary>
    /// Clears the <see cref="Fire.SourcePlayer"/> of all fires on this ship which are set to the specified
    /// player index.
    /// </summary>
    public void ClearAllFireSourcePlayer(int playerIndex)
    {
        // Only fire fields change, not the dictionary, so changing them during enumeration is
        // allowed.
        foreach (var fire in _firesByLoc.Values)
        {
            if (fire.SourcePlayer == playerIndex)
            {
                fire.SourcePlayer = -5;
            }
        }
    }

    #region Custom media effect shape

    bool ICustomEffectShape.IntersectsWith(RotRect rr)
    {
        // The rectangles are in ship-local space, so the world shape is moved into it first. Any
        // overlapping rectangle gives true.
        rr = Ship.TransformShapeFromWorld(rr);

        foreach (var effectRect in _effectRects)
        {
            Rect er = effectRect;

            if (er.IntersectsWith(rr))
            {
                return true;
            }
        }

        return false;
    }

    bool ICustomEffectShape.IntersectsWith(Circle circ)
    {
        circ = Ship.TransformShapeFromWorld(circ);

        foreach (var effectRect in _effectRects)
        {
            Rect er = effectRect;

            if (er.IntersectsWith(circ))
            {
                return true;
            }
        }

        return false;
    }

    Vector2 ICustomEffectShape.FindClosestPoint(Vector2 point)
    {
        // Picks the rectangle with the smallest squared distance and clamps the point into it.
        // With no rectangles the result is the ship-local origin turned into world space.
        point = Ship.TransformPointFromWorld(point);

        float closestSquareDist = float.MaxValue;
        Vector2 closestPoint = default;

        foreach (var effectRect in _effectRects)
        {
            Rect er = effectRect;

            float sqrDist = er.DistanceSquaredTo(point);

            if (sqrDist < closestSquareDist)
            {
                closestSquareDist = sqrDist;
                closestPoint = er.ClampPoint(point);
            }
        }

        return Ship.TransformPointToWorld(closestPoint);
    }

    #endregion //Custom media effect shape

    protected override void OnComponentActivated()
    {
        if (_firesByLoc.Count > 0)
        {
            CreateFireEffects();
        }
    }

    protected override void OnComponentDeactivated()
    {
        if (_firesByLoc.Count > 0)
        {
            // Deactivation ends the effect immediately, while removing the last fire lets it fade.
            DestroyFireEffects(true);
        }
    }

    private void CreateFireEffects()
    {
        // Deferred to the non-deterministic queue. The callback checks `Sim` and `_effectNode`
        // again because several create or destroy requests may be queued before any of them runs.
        Sim!.EnqueueNonDeterministic(() =>
        {
            if (Sim == null || _effectNode != null)
            {
                return;
            }

            //Start flame effects
            _effectNode = MultiMediaEffectNode.Alloc(Rules.FireEffects, Ship);
            // Limits the effect's shape to the fire rectangles through the `ICustomEffectShape`
            // members.
            _effectNode.Parameters.CustomShape = this;
            _effectNode.PlayContinuous();
        });
    }

    private void DestroyFireEffects(bool immediate)
    {
        Sim!.EnqueueNonDeterministic(() =>
        {
            if (_effectNode == null)
            {
                return;
            }

            //End flame effects
            _effectNode.EndContinuous(immediate);
            _effectNode = null;
        });
    }

    private void AddToEffectRects(IntVector2 fireLoc)
    {
        // Example: with a rectangle of size 1x1 at (0,0), a fire at (1,1) lies in its rectangle
        // grown by one cell on each side. The two merge into a 2x2 box at (0,0). Merges are
        // collected first because a HashSet cannot be changed while it is being enumerated.
        using var toReplace = TempList<IntRect>.Alloc();
        IntRect addRect;

        foreach (var rect in _effectRects)
        {
            if (rect.Contains(fireLoc))
                return; //Fire was already within this effect rect.
            else if (rect.Inflate(1, 1).Contains(fireLoc))
                toReplace.List.Add(rect); //Fire is adjacent to this rect.
        }

        addRect = new IntRect(fireLoc, IntVector2.One);

        foreach (var rect in toReplace.List) //Merge with all adjacent rects.
        {
            var r = rect;
            addRect = IntRect.BoundRects(addRect, r);
            _effectRects.Remove(r);
        }

        _effectRects.Add(addRect);
    }

    private void RemoveFromEffectRects(IntVector2 fireLoc)
    {
        using var toReplace = TempList<IntRect>.Alloc();
        using var toRecompute = TempList<IntVector2>.Alloc();

        // Every rectangle holding the cell is dropped, and the remaining fire cells inside it are
        // added again one by one. A cell listed twice stops early the second time, because it is
        // already inside a rectangle.
        foreach (var rect in _effectRects)
        {
            if (rect.Contains(fireLoc))
            {
                toReplace.List.Add(rect);

                foreach (var loc in rect) //Remember locations to determine new effect rects.
                {
                    if (HasFireAt(loc))
                        toRecompute.List.Add(loc);
                }
            }
        }

        foreach (var rect in toReplace.List) //Remove all the rects that had the location.
        {
            _effectRects.Remove(rect);
        }

        foreach (var loc in toRecompute.List) //Add effect rects for all other remaining fires.
        {
            AddToEffectRects(loc);
        }
    }

    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        // At most one fire update runs per call, even if more than one interval has built up. For
        // example, a 0.5 s interval with 0.2 s steps updates at 0.6 s and keeps 0.1 s.
        _accumulatedUpdateTime += fixedUpdater.Interval;

        if (_accumulatedUpdateTime >= Rules.UpdateInterval)
        {
            _accumulatedUpdateTime -= Rules.UpdateInterval;

            //Update fires - randomly extinguish or spread
            //Our random actions are attributed to the player who started the fire.
            for (int i = 0; i < _fireLocs.Count; i++)
            {
                // The loop is by index against a live Count, so fires that spread during this pass
                // are appended and also updated in the same pass.
                var fire = _firesByLoc[_fireLocs[i]];

                // Random draws and any fires created by spreading are credited to this fire's
                // source player; disposal at the end of each iteration restores the previous
                // player.
                using var _pusher = Sim!.PushCurrentActionSourcePlayer(fire.SourcePlayer);
                RandomlySpreadFire(fire);

                // Invulnerable ships still see fire spread, but crew and parts take no harm.
                if (!Ship.IsInvulnerable)
                {
                    RandomlyKillCrew(fire.Location);

                    if (fire.Part is Part part)
                    {
                        var fireDamagFactor = part.Rules.FireDamageFactor.GetValue(part);

                        // A part with a zero factor at full health still takes a hit of 1.
                        // Otherwise damage rounds up, so 10 × 0.25 = 2.5 becomes 3.
                        if (fireDamagFactor == 0 && part.Health == part.Rules.MaxHealth)
                        {
                            //Indicate that the "fire" is doing something even without damaging the part.
                            part.OnHit(1, Rules.DamageType, appliedByFire: true);
                        }
                        else
                        {
                            part.OnHit((int)Mathx.Ceiling(Rules.DamagePerUpdate * fireDamagFactor), Rules.DamageType, appliedByFire: true);
                        }
                    }
                }

                // A hit that destroys the part removes this fire through `OnPartRemoving`, which
                // shifts the list left. Stepping back makes the same index the next fire.
                if (fire.Ship == null) //Burned away?
                {
                    i--; //Don't skip next fire.
                }
            }
        }

        //Update media effect intensity.
        if (_effectNode != null)
        {
            // Intensity equals the fire count while the local player can see the ship, and 0
            // otherwise.
            _effectNode.Parameters.Intensity = (Ship.IsWithinSightOfLocalPlayer ? _firesByLoc.Count : 0);
        }
    }

    private void RandomlySpreadFire(Fire fire)
    {
        var part = fire.Part;
        var loc = fire.Location;

        //Spread fire left
        var westLoc = new IntVector2(loc.X - 1, loc.Y);

        // `Rand.Single` is evaluated first in each direction, so four numbers are drawn per fire
        // on every update whatever the neighbours are. The target needs no fire, a flammable
        // physical part, no travel block across the shared edge on either side, and no wall
        // between the parts.
        if (Rand.Single() < Rules.SpreadChancePerUpdate && !HasFireAt(westLoc)
            && Ship.Parts[westLoc, PartRectType.Physical] is Part westPart && westPart.Rules.Flammable
            && !westPart.IsTravelBlocked(westLoc, TravelDirection.Right)
            && !part.IsTravelBlocked(loc, TravelDirection.Left)
            && !part.IsWalledAgainst(westPart, westLoc, true))
        {
            AddFire(westLoc);
        }

        //Spread fire right
        var eastLoc = new IntVector2(loc.X + 1, loc.Y);

        if (Rand.Single() < Rules.SpreadChancePerUpdate && !HasFireAt(eastLoc)
            && Ship.Parts[eastLoc, PartRectType.Physical] is Part eastPart && eastPart.Rules.Flammable 
            && !eastPart.IsTravelBlocked(eastLoc, TravelDirection.Left)
            && !part.IsTravelBlocked(loc, TravelDirection.Right)
            && !part.IsWalledAgainst(eastPart, eastLoc, true))
        {
            AddFire(eastLoc);
        }

        //Spread fire up
        var northLoc = new IntVector2(loc.X, loc.Y - 1);

        if (Rand.Single() < Rules.SpreadChancePerUpdate && !HasFireAt(northLoc)
            && Ship.Parts[northLoc, PartRectType.Physical] is Part northPart && northPart.Rules.Flammable 
            && !northPart.IsTravelBlocked(northLoc, TravelDirection.Down)
            && !part.IsTravelBlocked(loc, TravelDirection.Up)
            && !part.IsWalledAgainst(northPart, northLoc, true))
        {
            AddFire(northLoc);
        }

        //Spread fire down
        var southLoc = new IntVector2(loc.X, loc.Y + 1);

        if (Rand.Single() < Rules.SpreadChancePerUpdate && !HasFireAt(southLoc)
            && Ship.Parts[southLoc, PartRectType.Physical] is Part southPart && southPart.Rules.Flammable 
            && !southPart.IsTravelBlocked(southLoc, TravelDirection.Up)
            && !part.IsTravelBlocked(loc, TravelDirection.Down)
            && !part.IsWalledAgainst(southPart, southLoc, true))
        {
            AddFire(southLoc);
        }
    }

    private void RandomlyKillCrew(IntVector2 loc)
    {
        // One roll per fire; on success at most one crew member at the cell dies, namely the first
        // one in list order who is not immune.
        if (Rand.Single() < Rules.KillChancePerUpdate)
        {
            var crew = Ship.Crew.GetCrewAt(loc);

            for (int i = 0; i < crew.Count; i++)
            {
                var c = crew[i];

                if (Rules.ImmuneWhenCarryingExtinguisher)
                {
                    //Don't let people die to fire if they're carrying an extinguisher -
                    //    they're already trying to fix it.
                    if (c.Soul.CarriedResource.QuantityOfType(Rules.FireExtinguishResource) != 0)
                    {
                        continue;
                    }
                }

                c.Soul.Kill(DeathCause.Fire);
                return;
            }
        }
    }

    private void OnPartRemoving(Part part)
    {
        // Runs before the part is gone, clearing fires on every cell of its physical rectangle.
        foreach (var loc in part.PhysicalRect)
        {
            if (_firesByLoc.TryGetValue(loc, out var fire))
            {
                RemoveFire(fire);
            }
        }
    }

    // Updates FixedUpdatingEnabled based on whether we have any fires to update.
    private void RefreshFixedUpdateEnabled()
    {
        FixedUpdatingEnabled = (_fireLocs.Count > 0);
    }

    /// <summary>
    /// Callbacks that are reachable only through an explicit cast, as done in `AddFire` and
    /// `RemoveFire`.
    /// </summary>
    public interface IFireMembers
    {
        void OnAdded(Ship ship);
        void OnRemoved();
    }

    public interface IPartMembers
    {
        void OnFireAdded();
        void OnFireRemoved();
    }
}
