/*
 * Lays out a Domination map from the match's random seed. Spawn points go on the rim of a circle
 * sized by the total area of all points, then lone capture points go on the symmetry axis or at
 * the center, then sets of capture points with one point per team. Every later point is checked
 * against those already in the lists, so spawns go first, lone points next and sets last. The
 * layout is symmetric: either mirrored across the vertical axis (two teams only, by coin flip) or
 * rotated about the origin in equal steps, which is why the circle is always centered at
 * Vector2D.Zero.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;
using System;
using System.Collections.Generic;
using System.Linq;
using Time = Halfling.Timing.Time;

namespace Garvetix.Modes.MultiPlayer.Pvp.Domination
{
    internal class DominationMap
    {
        public readonly List<CapturePoint> CapturePoints = new List<CapturePoint>();
        public readonly List<SpawnPoint> SpawnPoints = new List<SpawnPoint>();

        public DominationMap()
        { }

        /// <summary>
        /// Placement tries for one mirrored lone point or one set before the whole attempt is
        /// abandoned.
        /// </summary>
        private const int MAX_TRIES = 100;

        public static DominationMap Generate(DominationModeRules rules, DominationMapRules mapRules, DominationInit init)
        {
            // One FastRand feeds every attempt, so a retry continues the sequence and differs from
            // the failed one; there is no attempt limit, and the method returns only when
            // TryGenerate succeeds.
            var rand = new FastRand(init.RandSeed);

            for (; ; ) {
                var map = TryGenerate(rand, rules, mapRules, init);
                if (map != null) {
                    return map;
                }
            }
        }

        private static DominationMap TryGenerate(Rand rand, DominationModeRules rules, DominationMapRules mapRules, DominationInit init)
        {
            if (rules == null) {
                throw new ArgumentNullException(nameof(rules));
            }
            if (init == null) {
                throw new ArgumentNullException(nameof(init));
            }

            var map = new DominationMap();
            // Copied so the rounding and counting below never change the shared rules arrays.
            var cpCounts = (int[])mapRules.CapturePointTypeCounts.Clone();
            var startingCpCounts = (int[])mapRules.StartingCapturePointTypeCountsPerTeam.Clone();
            var id = 0;

            // Each count becomes a multiple of Teams or one more, the extra being a lone point:
            // with 3 teams a count of 8 has leftover 2 and becomes 6 + 1 = 7, while 6 stays 6.
            for (var i = 0; i < cpCounts.Length; i++) {
                var leftOver = cpCounts[i] % mapRules.Teams;
                if (leftOver > 0) {
                    cpCounts[i] -= leftOver;
                    cpCounts[i]++;
                }
            }

            // Sized from the rounded counts, so any lone point is included in the area.
            var mapCircle = ComputeMapCircle(rules, cpCounts, mapRules.Teams);
            // The && short-circuits, so the coin is drawn only for two teams and the random
            // sequence shifts accordingly.
            var mirrored = mapRules.Teams == 2 && rand.Boolean();

            var spType = rules.SpawnPointType;
            var spIndex = 0;
            var spLocs = GetSpawnLocations(rand, mapCircle, mirrored, mapRules.Teams);
            if (spLocs == null) {
                return null;
            }
            foreach (var loc in spLocs) {
                // Spawns face the map center and take their index in creation order, which matches
                // the rotation order of their locations.
                map.SpawnPoints.Add(new SpawnPoint(spType, loc, loc.DirectionTo(mapCircle.Center), spIndex));
                spIndex++;
            }

            using (var loneCpTypes = TempList<int>.Alloc()) {
                for (var i = 0; i < cpCounts.Length; i++) {
                    // A count still off a multiple of Teams marks the lone point of that type;
                    // removing it leaves whole sets, so with 3 teams a count of 7 gives one lone
                    // point and then two sets of three.
                    if (cpCounts[i] % mapRules.Teams > 0) {
                        loneCpTypes.Add(i);
                        cpCounts[i]--;
                    }
                }
                rand.RandomizeOrder(loneCpTypes);
                foreach (var loneCpType in loneCpTypes) {
                    var loneCpRules = rules.CapturePointTypes[loneCpType];
                    var loc = map.GetLoneLocation(rand, mapCircle, loneCpRules.Radius, mirrored, loneCpRules.MinDistanceBuffer);
                    if (loc == null) {
                        return null;
                    }
                    // Lone points get team argument -1 and take the lowest ids, as they are
                    // created before any set.
                    map.CapturePoints.Add(new CapturePoint(loneCpRules, loc.Value, -1, init, id++));
                }
            }

            using (var setCpTypes = TempList<int>.Alloc()) {
                for (var i = 0; i < cpCounts.Length; i++) {
                    while (cpCounts[i] > 0) {
                        setCpTypes.Add(i);
                        // One entry per full set, so a type with 6 points and 3 teams appears
                        // twice in the shuffle.
                        cpCounts[i] -= mapRules.Teams;
                    }
                }
                rand.RandomizeOrder(setCpTypes);
                foreach (var setCpType in setCpTypes) {
                    var setCpRules = rules.CapturePointTypes[setCpType];
                    var setLocs = map.GetSetLocations(rand, mapCircle, setCpRules.Radius, mirrored, setCpRules.MinDistanceBuffer, mapRules.Teams);
                    if (setLocs == null) {
                        return null;
                    }
                    // When owned, point i of the set gets (team + i) mod Teams: with 3 teams and
                    // the primary nearest a team-2 spawn, the points get 2, 0 and 1.
                    var team = map.GetClosestSpawnPoint(setLocs[0]).Team;
                    for (var i = 0; i < setLocs.Count; i++) {
                        var setLoc = setLocs[i];
                        // A nonzero starting count gives the whole set owners; each owned set
                        // uses up one of that count.
                        var cpTeam = startingCpCounts[setCpType] > 0 ? (team + i) % mapRules.Teams : -1;
                        map.CapturePoints.Add(new CapturePoint(setCpRules, setLoc, cpTeam, init, id++));
                    }
                    if (startingCpCounts[setCpType] > 0) {
                        startingCpCounts[setCpType]--;
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// The area is treated as a disc, so radius = sqrt(area / pi): 2 teams with spawn
        /// AreaExpand 100 plus five points of AreaExpand 50 give 450 and a radius of about 11.97.
        /// </summary>
        private static Circle ComputeMapCircle(DominationModeRules rules, int[] cpCounts, int teams)
        {
            var area = teams * rules.SpawnPointType.AreaExpand;
            for (var i = 0; i < cpCounts.Length; i++) {
                area += rules.CapturePointTypes[i].AreaExpand * cpCounts[i];
            }
            var radius = Mathx.Sqrt(area / 3.1415927f);
            return new Circle(Vector2D.Zero, radius);
        }

        /// <summary>
        /// Lone points have no siblings because they map onto themselves. In mirrored layouts they
        /// lie on the line x = center.X and are tried up to MAX_TRIES times at random heights;
        /// otherwise only the center is tried, once, so a second lone point must clear the first
        /// one there.
        /// </summary>
        private Vector2D? GetLoneLocation(Rand rand, Circle mapCircle, float radius, bool mirrored, float minDistance)
        {
            if (mirrored) {
                for (int i = 0; i < MAX_TRIES; i++) {
                    var loc = new Vector2D(mapCircle.Center.X, mapCircle.Center.Y + rand.Single(-mapCircle.Radius, mapCircle.Radius));
                    if (IsValidLocation(new Circle(loc, radius), minDistance, Enumerable.Empty<Vector2D>())) {
                        return loc;
                    }
                }
                return null;
            } else {
                if (IsValidLocation(new Circle(mapCircle.Center, radius), minDistance, Enumerable.Empty<Vector2D>())) {
                    return mapCircle.Center;
                } else {
                    return null;
                }
            }
        }

        private static List<Vector2D> GetSpawnLocations(Rand rand, Circle mapCircle, bool mirrored, int teams)
        {
            var locs = new List<Vector2D>();
            // Spawns sit on the rim itself and are not checked for spacing; a mirrored layout
            // always starts on the left and reflects to the right.
            var loc = mapCircle.FindPointAtDirection(mirrored ? Direction.Left : rand.Direction());
            locs.Add(loc);
            locs.AddRange(GetSiblingLocations(loc, mirrored, teams));
            return locs;
        }

        private List<Vector2D> GetSetLocations(Rand rand, Circle mapCircle, float radius, bool mirrored, float minDistance, int teams)
        {
            var locs = new List<Vector2D>();
            Vector2D loc;
            for (int i = 0; ; i++) {
                if (i >= MAX_TRIES) {
                    return null;
                }
                loc = rand.PointInside(mapCircle);
                locs.Clear();
                locs.AddRange(GetSiblingLocations(loc, mirrored, teams));
                // Only the primary is checked against placed points, and since everything placed
                // so far shares the same symmetry, each sibling keeps the same gaps. Siblings are
                // checked only for spacing from the primary, and the center distance keeps copies
                // from crowding the middle.
                if (loc.DistanceTo(mapCircle.Center) >= minDistance
                    && IsValidLocation(new Circle(loc, radius), minDistance, locs)) {
                    // The primary goes first, so the caller uses index 0 for the closest-spawn
                    // lookup and i as the rotation step.
                    locs.Insert(0, loc);
                    return locs;
                }
            }
        }

        private bool IsValidLocation(Circle circle, float minDistance, IEnumerable<Vector2D> siblingLocs)
        {
            foreach (var cp in CapturePoints) {
                var cpCircle = cp.Circle;
                var distance = cpCircle.DistanceTo(circle);
                // The gap must clear both the new point's buffer and the placed point's own radius
                // plus buffer.
                if (distance < minDistance || distance < cp.Rules.Radius + cp.Rules.MinDistanceBuffer) {
                    return false;
                }
            }

            foreach (var sp in SpawnPoints) {
                var spCircle = sp.Circle;
                var distance = spCircle.DistanceTo(circle);
                if (distance < minDistance || distance < sp.Rules.Radius + sp.Rules.MinDistanceBuffer) {
                    return false;
                }
            }

            foreach (var siblingLoc in siblingLocs) {
                // Sibling circles use the new point's radius, and only minDistance applies between
                // them.
                var distance = circle.DistanceTo(new Circle(siblingLoc, circle.Radius));
                if (distance < minDistance) {
                    return false;
                }
            }

            return true;
        }

        private static IEnumerable<Vector2D> GetSiblingLocations(Vector2D loc, bool mirrored, int teams)
        {
            if (mirrored) {
                yield return new Vector2D(-loc.X, loc.Y);
            } else {
                // Rotation is about the origin, not the map center, so it relies on the map circle
                // being centered at zero.
                var angleDelta = Angle.ThreeSixty / (float)teams;
                for (int i = 1; i < teams; i++) {
                    yield return loc.RotateAroundOrigin(angleDelta * i);
                }
            }
        }

        private SpawnPoint GetClosestSpawnPoint(Vector2D loc)
        {
            SpawnPoint result = null;
            var minDistance = float.MaxValue;
            foreach (var sp in SpawnPoints) {
                // Squared distance keeps the order without a square root; ties keep the earlier
                // spawn, and an empty spawn list gives null.
                var distance = sp.Location.DistanceSquaredTo(loc);
                if (distance < minDistance) {
                    result = sp;
                    minDistance = distance;
                }
            }
            return result;
        }
    }
}
