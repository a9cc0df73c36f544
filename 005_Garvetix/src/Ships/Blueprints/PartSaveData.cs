/*
 * Serializable record of one placed part, holding its rules ID, grid location and rotation, and
 * compared by value. The static helpers take an array of these and compute the bounding rectangle
 * of their part rects, or its integer centre.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Blueprints
{
	[ReflectiveSerialization(Explicit = true)]
	partial struct PartSaveData : IEquatable<PartSaveData>
	{
		/// <summary>
		/// Also read from data stored under the names RulesID or IDString.
		/// </summary>
		[Serialize(AlternateAliases = new[] { "RulesID", "IDString" })]
		public ID<PartRules> ID;
		[Serialize]
		public IntVector2 Location;
		[Serialize(Optional = true)]
		public int Rotation;

		public PartSaveData(ID<PartRules> id, IntVector2 loc, int rot)
		{
			ID = id;
			Location = loc;
			Rotation = rot;
		}

		readonly public bool Equals(PartSaveData other)
		{
			return ID == other.ID && Location.Equals(ref other.Location) && Rotation == other.Rotation;
		}

		readonly public override bool Equals(object obj)
		{
			return obj is PartSaveData psd && Equals(psd);
		}

		readonly public override int GetHashCode()
		{
			// Combines the three fields with the multiply-by-397-and-XOR pattern, so equal values
			// hash equally.
			int hashCode = ID.GetHashCode();
			hashCode = (hashCode * 397) ^ Location.GetHashCode();
			hashCode = (hashCode * 397) ^ Rotation;
			return hashCode;
		}

		public static IntVector2 GetCenter(ShipRules shipRules, PartSaveData[] parts)
		{
			var rect = GetBounds(shipRules, parts);
			return rect.IntCenter;
		}

		/// <summary>
		/// Throws on null; an empty array gives IntRect.Zero because bounds stays null. Otherwise
		/// each part's rect is merged into the running bounds with BoundRects.
		/// </summary>
		public static IntRect GetBounds(ShipRules shipRules, PartSaveData[] parts)
		{
			if (parts is null)
				throw new ArgumentNullException(nameof(parts));

			IntRect? bounds = null;
			foreach (var psd in parts)
			{
				var newRect = GetPartRect(shipRules, psd);
				if (bounds is null)
				{
					bounds = newRect;
				}
				else
				{
					var oldBounds = bounds.Value;
					bounds = IntRect.BoundRects(ref oldBounds, ref newRect);
				}
			}

			if (bounds is null)
				return IntRect.Zero;

			return bounds.Value;
		}

		readonly public override string ToString()
		{
			return $"{{ID: {ID}, Location: {Location}, Rotation: {Rotation}}}";
		}

		public static bool operator ==(PartSaveData psd1, PartSaveData psd2)
		{
			return psd1.Equals(psd2);
		}

		public static bool operator !=(PartSaveData psd1, PartSaveData psd2)
		{
			return !psd1.Equals(psd2);
		}
	}
}
