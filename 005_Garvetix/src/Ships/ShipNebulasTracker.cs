/*
 * Tracks the nebulas a ship is currently inside, each with a type, a strength from 0 to 1, a
 * contiguity index and the buff providers it added. The simulation's nebula manager drives it
 * through the explicit interface members SetNebulaStrength and Clear. These add, update or remove
 * entries and keep the ship's buffs and sensor caches in step. Read-only properties combine the
 * entries: range and damping factors multiply per-nebula lerps. Hiding and FTL checks look for an
 * entry whose strength meets its type's threshold.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Nebulas;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Ships
{
	class ShipNebulasTracker : SimpleShipComponent, SimNebulasManager.IShipNebulasTrackerMembers
	{
		/// <summary>
		/// Holds at most one entry per nebula type ID, because SetNebulaStrength updates a matching
		/// entry instead of adding, and every stored strength is above 0.
		/// </summary>
		private readonly List<NebulaState> _currentNebulas = new List<NebulaState>();

		public ShipNebulasTracker(Ship ship)
			: base(ship)
		{
		}

		public int Count => _currentNebulas.Count;

		public (NebulaTypeRules, float) this[int i]
		{
			get
			{
				var state = _currentNebulas[i];
				return (state.Type, state.Strength);
			}
		}

		/// <summary>
		/// Gets the type of nebula that mainly controls this ship.
		/// </summary>
		public NebulaTypeRules DominantType
		{
			get
			{
				// Keeps the strongest entry, with ties going to the earlier one; with no entries
				// it returns null.
				NebulaTypeRules type = null;
				float strength = 0;
				for (int i = 0; i < _currentNebulas.Count; i++)
				{
					var state = _currentNebulas[i];
					if (state.Strength > strength)
					{
						type = state.Type;
						strength = state.Strength;
					}
				}
				return type;
			}
		}

		public float SightRangeFactor
		{
			get
			{
				float factor = 1;
				for (int i = 0; i < _currentNebulas.Count; i++)
				{
					var state = _currentNebulas[i];
					// Each nebula pulls the factor from 1 toward its type's factor by its
					// strength, and the results multiply; e.g. two factor-0.5 nebulas at strengths
					// 0.5 and 1 give 0.75 × 0.5 = 0.375. An empty list gives 1.
					factor *= Mathx.Lerp(1, state.Type.SightRangeFactor, state.Strength);
				}
				return factor;
			}
		}

		public float RadarRangeFactor
		{
			get
			{
				float factor = 1;
				for (int i = 0; i < _currentNebulas.Count; i++)
				{
					var state = _currentNebulas[i];
					// Same multiplied lerp as SightRangeFactor, using each type's radar factor.
					factor *= Mathx.Lerp(1, state.Type.RadarRangeFactor, state.Strength);
				}
				return factor;
			}
		}

		public float LinearDampingFactor
		{
			get
			{
				float factor = 1;
				for (int i = 0; i < _currentNebulas.Count; i++)
				{
					var state = _currentNebulas[i];
					// Same multiplied lerp, using each type's linear damping factor.
					factor *= Mathx.Lerp(1, state.Type.LinearDampingFactor, state.Strength);
				}
				return factor;
			}
		}

		public float AngularDampingFactor
		{
			get
			{
				float factor = 1;
				for (int i = 0; i < _currentNebulas.Count; i++)
				{
					var state = _currentNebulas[i];
					// Same multiplied lerp, using each type's angular damping factor.
					factor *= Mathx.Lerp(1, state.Type.AngularDampingFactor, state.Strength);
				}
				return factor;
			}
		}

		public int? HidesToOutsideObservers
		{
			get
			{
				for (int i = 0; i < _currentNebulas.Count; i++)
				{
					var state = _currentNebulas[i];
					// A type with no threshold never hides; the first entry that meets its
					// threshold wins, so its contiguity index is returned even if a later entry
					// also qualifies.
					if (state.Type.HidesToOutsideObserversThreshold is float threshold
						&& state.Strength >= threshold)
					{
						return state.ContiguityIndex;
					}
				}
				return null;
			}
		}

		public int? HidesRadarToOutsideObservers
		{
			get
			{
				for (int i = 0; i < _currentNebulas.Count; i++)
				{
					var state = _currentNebulas[i];
					// Same first-match rule as HidesToOutsideObservers, using the radar threshold.
					if (state.Type.HidesRadarToOutsideObserversThreshold is float threshold
						&& state.Strength >= threshold)
					{
						return state.ContiguityIndex;
					}
				}
				return null;
			}
		}

		public bool ProhibitFtlJumpIn
		{
			get
			{
				for (int i = 0; i < _currentNebulas.Count; i++)
				{
					var state = _currentNebulas[i];
					// True as soon as any entry meets its type's jump-in threshold; types with no
					// threshold never block.
					if (state.Type.ProhibitFtlJumpInThreshold is float threshold
						&& state.Strength >= threshold)
					{
						return true;
					}
				}
				return false;
			}
		}

		public bool ProhibitFtlJumpOut
		{
			get
			{
				for (int i = 0; i < _currentNebulas.Count; i++)
				{
					var state = _currentNebulas[i];
					if (state.Type.ProhibitFtlJumpOutThreshold is float threshold
						&& state.Strength >= threshold)
					{
						return true;
					}
				}
				return false;
			}
		}

		public float GetNebulaStrength(ID<NebulaTypeRules> type)
		{
			for (int i = 0; i < _currentNebulas.Count; i++)
			{
				var state = _currentNebulas[i];
				// A type not present gives 0, the same as no nebula at all.
				if (state.Type.ID == type)
				{
					return state.Strength;
				}
			}
			return 0;
		}

		void SimNebulasManager.IShipNebulasTrackerMembers.SetNebulaStrength(
			NebulaTypeRules type, float strength, out float prevStrength, int? contiguityIndex)
		{
			if (type == null)
			{
				throw new ArgumentNullException(nameof(type));
			}

			// Strength must lie in [0, 1]; 0 means leave the nebula.
			if (strength < 0 || strength > 1)
			{
				throw new ArgumentOutOfRangeException(nameof(strength));
			}

			for (int i = 0; i < _currentNebulas.Count; i++)
			{
				var state = _currentNebulas[i];
				if (state.Type.ID == type.ID)
				{
					// We've found an existing nebula state.
					prevStrength = state.Strength;
					// An exact float comparison; any change in strength or index goes on to update
					// or remove.
					if (prevStrength.Equals(strength)
						&& contiguityIndex == state.ContiguityIndex)
					{
						// If either the strength or the contiguity index changes, then we have more work
						// to do. Otherwise our job is done here.
						return;
					}
					else if (strength <= 0)
					{
						// If the strength is zero, then instead of just changing the strength, we should
						// remove the whole thing.
						RemoveBuffs(state.BuffProviders, type);
						// Removing shifts later entries down, but the method returns right after,
						// so the loop index is not reused.
						_currentNebulas.RemoveAt(i);
						Ship.Sensors.ClearCaches();
					}
					else
					{
						// If the strength is not zero, then we just need to update the state.
						state.Strength = strength;
						// A nonzero strength needs a contiguity index, since .Value throws on
						// null.
						state.ContiguityIndex = contiguityIndex.Value;
						// NebulaState is a struct, so the changed copy must be written back into
						// the list.
						_currentNebulas[i] = state;
						UpdateBuffStrengths(state.BuffProviders, type, strength);
						Ship.Sensors.ClearCaches();
					}
					return;
				}
			}

			// At this point, we haven't found an existing buff.
			prevStrength = 0;
			// A zero strength for a type not present changes nothing and only reports prevStrength
			// 0.
			if (strength > 0)
			{
				CreateBuffProviders(out var buffProviders, type, strength);
				_currentNebulas.Add(new NebulaState(type, strength,
					contiguityIndex.Value,
					buffProviders
				));
				Ship.Sensors.ClearCaches();
			}
		}

		void SimNebulasManager.IShipNebulasTrackerMembers.Clear()
		{
			// Each call with strength 0 removes entry 0 and its buffs, so the loop ends on an
			// empty list; the null index is fine because the removal path never reads it.
			while (_currentNebulas.Count > 0)
			{
				((SimNebulasManager.IShipNebulasTrackerMembers)this).SetNebulaStrength(
					_currentNebulas[0].Type, 0, out _, null);
			}
		}

		/// <summary>
		/// Relies on buffProviders[i] having been built from type.Buffs[i], so the same index finds
		/// the buff type and its manager.
		/// </summary>
		private void RemoveBuffs(SimpleWholeShipBuffProvider[]? buffProviders, in NebulaTypeRules type)
		{
			if (buffProviders != null)
			{
				for (int i = 0; i < buffProviders.Length; i++)
				{
					var buffType = type.Buffs![i].BuffType;
					var buffManager = Ship.Parts.GetBuffManager(buffType);
					buffManager.RemoveWholeShipBuffProvider(buffProviders[i]);
				}
			}
		}

		private void UpdateBuffStrengths(SimpleWholeShipBuffProvider[]? buffProviders,
			in NebulaTypeRules type, float strength)
		{
			if (buffProviders != null)
			{
				for (int i = 0; i < buffProviders.Length; i++)
				{
					var buffAmount = type.Buffs![i].BuffAmount;
					// Scales the type's amount by the new strength; e.g. amount 0.2 at strength
					// 0.5 gives 0.1.
					buffProviders[i].BuffValue = buffAmount * strength;
				}
			}
		}

		private void CreateBuffProviders(out SimpleWholeShipBuffProvider[]? buffProviders,
			in NebulaTypeRules type, float strength)
		{
			if (type.Buffs != null)
			{
				// One provider per buff of the type, in the same order, which RemoveBuffs and
				// UpdateBuffStrengths depend on.
				buffProviders = new SimpleWholeShipBuffProvider[type.Buffs.Length];
				for (int i = 0; i < type.Buffs.Length; i++)
				{
					var buff = type.Buffs[i];
					var buffManager = Ship.Parts.GetBuffManager(buff.BuffType);
					var buffProvider = new SimpleWholeShipBuffProvider(buff.BuffAmount * strength, "Nebula");
					buffProviders[i] = buffProvider;
					// Every part of the ship gets the buff.
					buffManager.AddWholeShipBuffProvider(buffProvider);
				}
			}
			else
			{
				// A type without buffs stores null, which the remove and update helpers skip.
				buffProviders = null;
			}
		}

		/// <summary>
		/// A value type, so reading it from the list gives a copy.
		/// </summary>
		private record struct NebulaState(NebulaTypeRules Type, float Strength, int ContiguityIndex,
			SimpleWholeShipBuffProvider[]? BuffProviders);
	}
}
