using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Halfling.Geometry;

namespace Garvetix.Ships.Resources {
	internal partial class ResourceManager {
		private static bool IsNonPlayerNugget(Nugget nugget) {
			return (nugget.Flags & NuggetFlags.BelongsToPlayer) == 0;
		}

		/// <summary>Nearer to <paramref name="center"/> first; equally near nuggets by ID, so every peer sorts alike.</summary>
		private static int CompareNuggetsByDistance(Nugget n1, Nugget n2, Vector2 center) {
			float dist1 = n1.DetWorldLocation.DistanceSquaredTo(center);
			float dist2 = n2.DetWorldLocation.DistanceSquaredTo(center);
			int result = dist1.CompareTo(dist2);
			if (result != 0)
				return result;
			return n1.UniqueID.CompareTo(n2.UniqueID);
		}

		/// <summary>
		/// Whether <paramref name="sink"/> may take from <paramref name="source"/>: another
		/// object, of the type the sink looks for (any for a Stackable sink), that the sink
		/// outranks, and with something left after the pickups already promised.
		/// </summary>
		private bool TryAddSink(ref SinkInfo sink, SourceInfo source) {
			var resourceSource = source.Source;
			if (ReferenceEquals(resourceSource, sink.Sink))
				return false;
			if (sink.SourceType != ResourceRules.Stackable && resourceSource.ResourceType != sink.SourceType)
				return false;
			if (!sink.Sink.CheckPriority(resourceSource, false, MPValueType.Confirmed))
				return false;
			return resourceSource.Resources - (source.AnticipatedPickUp?.GetCount(Ship, MPValueType.Confirmed) ?? 0) > 0;
		}

		/// <summary>Ships holding more of <paramref name="resourceType"/> first, then the nearer.</summary>
		private int CompareBuyableShips(Ship s1, Ship s2, ID<ResourceRules> resourceType) {
			int result = s2.Resources.GetResourceTotal(resourceType).CompareTo(s1.Resources.GetResourceTotal(resourceType));
			if (result != 0)
				return result;
			return CompareShipsByDistance(s1, s2);
		}
	}
}
