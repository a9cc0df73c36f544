/*
 * Keeps a registry, per ship, of the beacon components that are currently operational.
 * OnOperational appends the component to its ship's list, and OnNonOperational removes it,
 * throwing if it was not listed. GetAllOnShip and HasOnShip read that list, and a ship with no
 * entry counts as having none. The ConditionalWeakTable does not keep a ship alive. GetAllOnShip
 * hands back the registry's live list, not a snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Ftl
{
    internal class FtlBeacon : OperationalPartComponent
    {
        /// <summary>
        /// The list is created on the first operational beacon of a ship and is left in place,
        /// possibly empty, after the last beacon is removed.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, List<FtlBeacon>> s_shipFtlBeacons = new ConditionalWeakTable<Ship, List<FtlBeacon>>();

        public FtlBeacon(FtlBeaconRules rules)
            : base(rules)
        {
        }

        public static IEnumerable<FtlBeacon> GetAllOnShip(Ship ship)
        {
            if (ship == null)
                throw new System.ArgumentNullException(nameof(ship));

            if (s_shipFtlBeacons.TryGetValue(ship, out var beacons))
                return beacons;
            else
                return Enumerable.Empty<FtlBeacon>();
        }

        public static bool HasOnShip(Ship ship)
        {
            if (ship == null)
                throw new System.ArgumentNullException(nameof(ship));

            return s_shipFtlBeacons.TryGetValue(ship, out var list) && list.Count > 0;
        }

        protected sealed override void OnOperational()
        {
            var beacons = s_shipFtlBeacons.GetValue(Ship, static _ => new List<FtlBeacon>());
            beacons.Add(this);
        }

        protected sealed override void OnNonOperational()
        {
            if (!s_shipFtlBeacons.TryGetValue(Ship, out var beacons) || !beacons.Remove(this))
                throw new System.InvalidOperationException("Wasn't associated with a ship.");
        }
    }
}
