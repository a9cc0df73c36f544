/*
 * Defines a stat for display through an ID and a format key, and can also name a built-in
 * PartRules property as its default source. TryGetDefaultBuiltinStatValues reads that property
 * from a given part and packs it into a PartStatValues with one, two or four numbers, scaling
 * fractions to percentages. It returns false when no default is set, or when the part's value for
 * that stat is neutral (zero resistance, penetration resistance at or below 1, no crew capacity or
 * zero speed factors).
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using System;
using Garvetix.Ships;
using Halfling.Geometry;

namespace Garvetix.Game
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class PartStatRules
	{
		/// <summary>
		/// Which PartRules property a stat reads; each member has one case in the switch below.
		/// </summary>
		public enum BuiltinStat
		{
			Cost,
			Size,
			PhysicalSize,
			Density,
			TotalWeight,
			MaxHealth,
			ExplosiveDamageAbsorption,
			ExplosiveDamageResistance,
			InitialPenetrationResistance,
			ContinuingPenetrationResistance,
			CrewCapacity,
			CrewSpeedFactor,
			CrewCongestedSpeedFactor,
			CrewFireSpeedFactor,
		}

		[Serialize] public ID<PartStatRules> ID;
		[Serialize] public string FormatKey;
		/// <summary>
		/// Null means the stat has no built-in default, and the method then returns false.
		/// </summary>
		[Serialize(Optional = true)] public BuiltinStat? DefaultBuiltinStat;

		/// <summary>
		/// A null part throws even when no default stat is set, because the part is checked first.
		/// </summary>
		public bool TryGetDefaultBuiltinStatValues(PartRules part, out PartStatValues statValues)
		{
			if (part == null)
			{
				throw new ArgumentNullException(nameof(part));
			}
			if (!DefaultBuiltinStat.HasValue)
			{
				statValues = null;
				return false;
			}
			switch (DefaultBuiltinStat.Value)
			{
				case BuiltinStat.Cost:
					statValues = new PartStatValues(part.Cost);
					return true;
				case BuiltinStat.Size:
					statValues = new PartStatValues(part.Size.X, part.Size.Y);
					return true;
				case BuiltinStat.PhysicalSize:
					var p = part.GetPhysicalSize(0);
					statValues = new PartStatValues(p.X, p.Y);
					return true;
				case BuiltinStat.Density:
					statValues = new PartStatValues(part.Density);
					return true;
				case BuiltinStat.TotalWeight:
					statValues = new PartStatValues(part.GetTotalWeight());
					return true;
				case BuiltinStat.MaxHealth:
					statValues = new PartStatValues(part.MaxHealth);
					return true;
				case BuiltinStat.ExplosiveDamageAbsorption:
					// Absorption is scaled to a percentage, for example 0.25 becomes 25, and
					// unlike the resistance case it is returned even when it is zero.
					statValues = new PartStatValues(part.ExplosiveDamageAbsorption.Min.BaseValue * 100);
					return true;
				case BuiltinStat.ExplosiveDamageResistance:
					// A zero resistance returns false, so the caller gets no values for it.
					if (!part.ExplosiveDamageResistance.Min.BaseValue.Equals(0))
					{
						statValues = new PartStatValues(part.ExplosiveDamageResistance.Min.BaseValue * 100);
						return true;
					}
					else
					{
						statValues = null;
						return false;
					}
				case BuiltinStat.InitialPenetrationResistance:
					// Only values above 1 count, and the amount over 1 is returned, so 1.5 becomes
					// 0.5, while values of 1 or less return false.
					if (part.InitialPenetrationResistance.Min.BaseValue > 1)
					{
						statValues = new PartStatValues(part.InitialPenetrationResistance.Min.BaseValue - 1);
						return true;
					}
					else
					{
						statValues = null;
						return false;
					}
				case BuiltinStat.ContinuingPenetrationResistance:
					if (part.ContinuingPenetrationResistance.Min.BaseValue > 1)
					{
						statValues = new PartStatValues(part.ContinuingPenetrationResistance.Min.BaseValue - 1);
						return true;
					}
					else
					{
						statValues = null;
						return false;
					}
				case BuiltinStat.CrewCapacity:
					// A capacity of zero or less returns false.
					if (part.CrewCapacity > 0)
					{
						statValues = new PartStatValues(part.CrewCapacity);
						return true;
					}
					else
					{
						statValues = null;
						return false;
					}
				case BuiltinStat.CrewSpeedFactor:
					// Four directional factors, in the order left, right, up, down, each scaled to
					// a percentage, so 0.8 becomes 80. The same pattern is used for the congested
					// and fire factors below.
					if (part.CrewSpeedFactor.IsNonZero)
					{
						statValues = new PartStatValues(part.CrewSpeedFactor.Left * 100, part.CrewSpeedFactor.Right * 100, part.CrewSpeedFactor.Up * 100, part.CrewSpeedFactor.Down * 100);
						return true;
					}
					else
					{
						statValues = null;
						return false;
					}
				case BuiltinStat.CrewCongestedSpeedFactor:
					if (part.CrewCongestedSpeedFactor.IsNonZero)
					{
						statValues = new PartStatValues(part.CrewCongestedSpeedFactor.Left * 100, part.CrewCongestedSpeedFactor.Right * 100, part.CrewCongestedSpeedFactor.Up * 100, part.CrewCongestedSpeedFactor.Down * 100);
						return true;
					}
					else
					{
						statValues = null;
						return false;
					}
				case BuiltinStat.CrewFireSpeedFactor:
					if (part.CrewFireSpeedFactor.IsNonZero)
					{
						statValues = new PartStatValues(part.CrewFireSpeedFactor.Left * 100, part.CrewFireSpeedFactor.Right * 100, part.CrewFireSpeedFactor.Up * 100, part.CrewFireSpeedFactor.Down * 100);
						return true;
					}
					else
					{
						statValues = null;
						return false;
					}
				default:
					// Reached only for values outside the declared enum members, for example a
					// cast int.
					throw new ArgumentOutOfRangeException();
			}
		}
	}
}
