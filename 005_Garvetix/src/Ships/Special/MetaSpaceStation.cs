/*
 * Presents a space station uniformly, whether it is a live SpaceStation or a StasisSpaceStation.
 * Each accessor reads the live station when one is held and otherwise falls back to the stasis
 * station and its spawner. GetStation wraps whichever kind matches a MetaShip, and implicit
 * conversions accept either station type.
 */
using Garvetix.Game;
using Garvetix.Modes.Career.Missions;
using Garvetix.Ships.AI;
using Garvetix.Ships.AI.StasisModules;
using Garvetix.Simulation.Stasis;
using System;

namespace Garvetix.Ships.Special
{
	internal readonly record struct MetaSpaceStation {
		/// <summary>
		/// The constructors set exactly one of these two fields and leave the other null.
		/// </summary>
		private readonly SpaceStation station;
		private readonly StasisSpaceStation stasisStation;

		public SpaceStation Station => station;
		public StasisSpaceStation StasisStation => stasisStation;

		public Ship? PhysicalShip => Station?.Ship;
		public StasisSpawner? Spawner => StasisStation?.StasisSpawner;

		/// <summary>
		/// Builds a new MetaShip on each read, from the live ship if there is one and otherwise
		/// from the stasis spawner.
		/// </summary>
		public MetaShip MetaShip
			=> Station != null
				? new MetaShip(Station.Ship)
				: new MetaShip(StasisStation!.StasisSpawner);

		public ObjectID StationID
			=> Station?.Ship.UniqueID ?? StasisStation.StasisSpawner.ReservedObjectID;

		public Halfling.Geometry.Vector2 DetWorldCenter
			=> Station?.Ship.DetWorldCenter ?? StasisStation.StasisSpawner.Location;

		public bool IsOperating => Station?.IsOperating ?? StasisStation.IsOperating;

		public MetaSpaceStation(SpaceStation station) {
			if (station == null) {
				throw new ArgumentNullException(nameof(station));
			}

			this.station = station;
			stasisStation = null!;
		}

		public MetaSpaceStation(StasisSpaceStation stasisStation) {
			if (stasisStation == null) {
				throw new ArgumentNullException(nameof(stasisStation));
			}

			station = null!;
			this.stasisStation = stasisStation;
		}

		/// <summary>
		/// Stasis stations yield null unless their spawner is a StasisShipSpawner that carries the
		/// AI mission provider module.
		/// </summary>
		public MissionList? GetProvidedMissions() {
			if (Station != null) {
				return Station.Ship.AI?.GetProvidedMissions(null);
			} else {
				var retv = (stasisStation.StasisSpawner as StasisShipSpawner)?.
					GetStasisModule<AIStasisMissionProviderModule>();
				return retv?.Missions;
			}
		}

		/// <summary>
		/// Returns null, not a default struct, when no station is found.
		/// </summary>
		public static MetaSpaceStation? GetStation(MetaShip ship, bool onlyOperating) {
			if (ship.Ship != null) {
				var station = SpaceStation.GetStation(ship.Ship, onlyOperating: onlyOperating);
				return station == null ? default(MetaSpaceStation?) : new MetaSpaceStation(station);
			} else {
				var station = StasisSpaceStation.GetStation(ship.Spawner!, onlyOperating: onlyOperating);
				return station == null ? default(MetaSpaceStation?) : new MetaSpaceStation(station);
			}
		}

		/// <summary>
		/// Both conversions go through the constructors, so converting null throws
		/// ArgumentNullException.
		/// </summary>
		public static implicit operator MetaSpaceStation(SpaceStation station)
			=> new MetaSpaceStation(station);

		public static implicit operator MetaSpaceStation(StasisSpaceStation stasisStation)
			=> new MetaSpaceStation(stasisStation);
	}
}
