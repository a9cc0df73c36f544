/*
 * Tracks whether a station is operating, keeps its ship's weapons suppressed while it is not, and
 * switches it to operating during a fixed update once no enemy ship and no enemy ship spawner in
 * stasis lies within a check distance. Live stations and stasis stations share one list per
 * SimRoot. Entries are added on activation or by RegisterStasisStation and removed on deactivation
 * or by UnregisterStasisStation, and the static queries read that list. While active, the station
 * is also listed as an avoidable doodad. Its operating state is copied to and from
 * StasisSpaceStation components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Generators.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Special
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Station")]
	class SpaceStation : Landmark, IAvoidableDoodad
	{
		/// <summary>
		/// The table keys each list weakly on its SimRoot, so a list lives only as long as its
		/// simulation. Live SpaceStation instances and StasisSpaceStation entries sit together in
		/// it as MetaSpaceStation.
		/// </summary>
		private static readonly ConditionalWeakTable<Simulation.SimRoot, List<MetaSpaceStation>> s_simStations = new ConditionalWeakTable<Simulation.SimRoot, List<MetaSpaceStation>>();

		private bool p_isOperating;
		[Serialize(Optional = true)]
		public bool IsOperating
		{
			get
			{
				return p_isOperating;
			}
			// With a ship attached, the new state reaches the weapons at once. Without one the
			// value is only stored, and OnShipComponentAttaching applies it later.
			set
			{
				p_isOperating = value;
				if (Ship != null)
					Ship.Weapons.SuppressAllWeapons = !value;
			}
		}

		public override bool? ShowGhost
		{
			// Yields null rather than false before discovery and true afterwards, so it never
			// returns false.
			get
			{
				if (!IsDiscovered)
					return null;
				return true;
			}
		}

		public SpaceStation()
			: base(default(ID<DoodadRules>))
		{
		}

		[GenericConstructor]
		public SpaceStation(GenericSerialReader reader)
			: base(reader)
		{
		}

		public override void CopyToStasisComponents(IEnumerable<SceneComponent> components)
		{
			base.CopyToStasisComponents(components);
			// Each StasisSpaceStation among the components receives the state. If there are none,
			// nothing is copied.
			foreach (StasisSpaceStation ss in components.OfType<StasisSpaceStation>())
			{
				ss.IsOperating = IsOperating;
			}
		}

		public override void CopyFromStasisComponents(IEnumerable<SceneComponent> components)
		{
			base.CopyFromStasisComponents(components);
			// If several StasisSpaceStation components are present, the last one enumerated
			// decides the state.
			foreach (StasisSpaceStation ss in components.OfType<StasisSpaceStation>())
			{
				IsOperating = ss.IsOperating;
			}
		}

		protected sealed override void OnShipComponentAttaching(Ship ship)
		{
			ship.Weapons.SuppressAllWeapons = !IsOperating;
		}

		protected override void OnShipComponentDetached(Ship ship)
		{
			// Clears suppression so the ship's weapons are not left suppressed once this component
			// leaves it.
			ship.Weapons.SuppressAllWeapons = false;
		}

		protected sealed override void OnComponentActivated2()
		{
			List<MetaSpaceStation> ss;
			// The first station activated in a simulation creates that simulation's list.
			if (!s_simStations.TryGetValue(Sim, out ss))
				s_simStations.Add(Sim, ss = new List<MetaSpaceStation>());
			ss.Add(this);
			Sim.Doodads.AddAvoidableDoodad(this);
		}

		protected sealed override void OnComponentDeactivated2()
		{
			List<MetaSpaceStation> ss;
			// Deactivating without a matching activation throws, whether the simulation has no
			// list or this station is not in it.
			if (!s_simStations.TryGetValue(Sim, out ss))
				throw new InvalidOperationException("SpaceStation wasn't registered to a SimRoot.");
			if (!ss.Remove(this))
				throw new InvalidOperationException("SpaceStation wasn't registered to a SimRoot.");
			Sim.Doodads.RemoveAvoidableDoodad(this);
		}

		/// <summary>
		/// The bounding circle is inflated by the avoidance distance, so avoiders see the station
		/// that much larger than its ship.
		/// </summary>
		Circle IAvoidableDoodad.WorldCircle => Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.CareerMode.AIStationAvoidanceDistance);

		float IAvoidableDoodad.Mass => float.PositiveInfinity;

		Vector2 IAvoidableDoodad.LinearVelocity => Ship.Physics.Body.LinearVelocity;

		bool IAvoidableDoodad.MatchesTags(HashSet<ID<SimObjectSpawner>> tags)
		{
			// False when either tag set is null, and true when the two share at least one tag.
			return tags != null && Ship.Tags != null && tags.Overlaps(Ship.Tags);
		}

		/// <summary>
		/// All stations by default; <paramref name="significantOnly"/> keeps those whose ship the
		/// mode counts as significant (a station in stasis always is).
		/// </summary>
		public static IEnumerable<MetaSpaceStation> GetStations(Simulation.SimRoot sim, bool onlyOperating = false, bool significantOnly = false)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));

			// The filters are deferred LINQ over the live list, so enumerating the result later
			// reflects stations registered after the call. With neither flag set, the list itself
			// is returned.
			if (s_simStations.TryGetValue(sim, out List<MetaSpaceStation>? stations))
			{
				IEnumerable<MetaSpaceStation> result = onlyOperating ? stations.Where(ss => ss.IsOperating) : stations;
				return significantOnly ? result.Where(ss => ss.MetaShip.IsSignificant) : result;
			}
			else
			{
				return Enumerable.Empty<MetaSpaceStation>();
			}
		}

		public static int GetStationCount(Simulation.SimRoot sim, bool onlyOperating)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));

			if (s_simStations.TryGetValue(sim, out List<MetaSpaceStation>? stations))
			{
				if (onlyOperating)
					return stations.Count(ss => ss.IsOperating);
				else
					return stations.Count;
			}
			else
			{
				return 0;
			}
		}

		public static SpaceStation? GetStation(Ship ship, bool onlyOperating)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));

			SpaceStation? station = GetLandmark(ship) as SpaceStation;
			if (onlyOperating)
			{
				// The comparison with true makes a missing station and a non-operating one both
				// return null.
				if (station?.IsOperating != true)
					return null;
			}
			return station;
		}

		public static void RegisterStasisStation(Simulation.SimRoot sim, StasisSpaceStation stasisStation)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));
			if (stasisStation == null)
				throw new ArgumentNullException(nameof(stasisStation));

			if (!s_simStations.TryGetValue(sim, out List<MetaSpaceStation>? stations))
				s_simStations.Add(sim, stations = new List<MetaSpaceStation>());
			stations.Add(stasisStation);
		}

		public static void UnregisterStasisStation(Simulation.SimRoot sim, StasisSpaceStation stasisStation)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));
			if (stasisStation == null)
				throw new ArgumentNullException(nameof(stasisStation));

			// Throws when the simulation has no list or when the entry is absent from it.
			if (!s_simStations.TryGetValue(sim, out List<MetaSpaceStation>? stations) || !stations.Remove(stasisStation))
				throw new InvalidOperationException("StasisSpaceStation wasn't registered to a SimRoot.");
		}

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			base.FixedUpdate(fixedUpdater, root);
			// The enemy check runs only while the station is not yet operating.
			if (!IsOperating)
			{
				var checkDist = GameApp.Rules.CareerMode.StationOperationalEnemyCheckDistance;
				var circle = new Circle(Ship.DetWorldCenter, checkDist);
				// Both tests must come out clear. If the check distance were 1000, one enemy ship
				// intersecting the 1000-radius circle around the station, or one enemy ship
				// spawner in stasis within it, keeps the station down for that update.
				if (!Sim.Ships.DetHasIntersectingWith(circle, true, s => s.IsEnemiesWith(Ship))
					&& !Sim.Stasis.DetHasSpawnersWithin(circle, ss => ss is StasisShipSpawner sss && Ship.IsEnemiesWith(sss.ObjectAllegiance)))
				{
					IsOperating = true;
				}
			}
		}

		/// <summary>
		/// Stations hostile to the local player get no colour of their own.
		/// </summary>
		public override Color? IndicatorColor => Ship.IsEnemiesWithLocalPlayer ? null : GameApp.Rules.Game.GameGui.ObjectIndicators.SpaceStationColor;
	}
}
