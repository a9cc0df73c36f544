using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Random;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Halfling.Developer.Editing;
using System.Linq;
using System.Threading;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Ships.Stages
{
	/// <summary>
	/// Places parts at locations that are close by walking distance to PlaceNear parts while
	/// steering away from parts already used or near Avoid parts.
	/// </summary>
	class PlacePartInProximityStage : PlacePartStage
	{
		[Serialize(Optional = true)]
		[EditableAttribute]
		public int SearchRange = 15;
		
		[Serialize(Optional = true)]
		[EditableAttribute]
		public ProximatePart[] PlaceNear = new ProximatePart[0];
		
		[Serialize(Optional = true)]
		[EditableAttribute]
		public PartRules[] Avoid = new PartRules[0];

		/// <summary>
		/// Both tables are per thread so concurrent generations sharing this stage do not mix
		/// state.
		/// </summary>
		private readonly ThreadLocal<Dictionary<Part, float>> _usedParts = new ThreadLocal<Dictionary<Part, float>>(() => new Dictionary<Part, float>());
		private readonly ThreadLocal<Dictionary<IntRect, float>> _cachedNetWeights = new ThreadLocal<Dictionary<IntRect, float>>(() => new Dictionary<IntRect, float>());

		public PlacePartInProximityStage()
		{
		}
		
		[GenericConstructor]
		protected PlacePartInProximityStage(GenericSerialReader reader)
		: base(reader)
		{
		}
		
		[ReflectiveSerialization(Explicit = true)]
		[ReflectiveEditing(Explicit = true)]
		public class ProximatePart
		{
			[Serialize(Optional = true)]
			[EditableAttribute]
			public PartRules Part;
			
			[Serialize(Optional = true)]
			[EditableAttribute]
			public float Weight = 1;

			[GenericConstructor]
			protected ProximatePart(GenericSerialReader reader)
			{
				reader.ReflectiveRead(this, false);
				if (Part == null)
				{
					Part = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>().ShipRules.Parts[0];
				}
			}
		}

		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			// Initialize the set of used parts: the ship parts will have been weighted by
			// how close they are to the prohibited parts. This way we can reliably avoid setting
			// this new part too close to the prohibited parts
			if (Avoid.Length > 0)
			{
				// Parts near avoided parts are pre-marked as used, which lowers the net weight of
				// locations near them.
				foreach (Part part in currentShip.Parts.Where(p => Avoid.Contains(p.Rules)))
				{
					MarkPartsAsUsed(GetProximateParts(currentShip, part.PhysicalRect));
				}
			}
			
			foreach (var cmd in base.Generate(currentShip, rand))
			{
				yield return cmd;
			}
			
			// Cleared at the end so the next run starts with no leftover usage or cached weights.
			_usedParts.Value.Clear();
			_cachedNetWeights.Value.Clear();
		}

		protected override void OnPlacingPart(Ship ship, PartRules part, IntRect loc, int rot)
		{
			// Record the parts the new part has been placed close to
			IntRect physicalRect = part.GetPhysicalRect(loc.Location, rot);
			MarkPartsAsUsed(GetProximateParts(ship, physicalRect));

			// Clear any cached part weights because now there's a new part in the ship that might affect them
			_cachedNetWeights.Value.Clear();
		}

		protected override LocationComparison GetLocationComparison(Ship ship, Rand rand)
		{
			return CompareForProximity;
		}

		private int CompareForProximity(Ship ship, IntRect aLoc, int aRot, IntRect bLoc, int bRot)
		{
			// We consider "net weight" to be the sum of the weights of all of the parts that we're close to,
			// minus the parts that we're already close to, because we don't want too many parts in the same place
			float aWeightDiff = GetCachedNetWeight(ship, aLoc);
			float bWeightDiff = GetCachedNetWeight(ship, bLoc);

			// Prefer the location that has the greater weight
			return aWeightDiff.CompareTo(bWeightDiff);
		}

		private float GetCachedNetWeight(Ship ship, IntRect loc)
		{
			if (_cachedNetWeights.Value.TryGetValue(loc, out var cachedWeight))
			{
				return cachedWeight;
			}
			
			// We consider "net weight" to be the sum of the weights of all of the parts that we're close to,
			// minus the parts that we're already close to, because we don't want too many parts in the same place
			float weight = GetNetWeight(GetProximateParts(ship, loc));

			// This cache prevents calculating proximity more than once for each potential part location
			_cachedNetWeights.Value.Add(loc, weight);
			
			return weight;
		}

		private float GetNetWeight(Dictionary<Part, float> proximateParts)
		{
			float weight = 0;
			foreach ((Part part, float closeness) in proximateParts)
			{
				_usedParts.Value.TryGetValue(part, out float alreadyClose);
				// Only the closeness beyond what is already used counts; a part at closeness 0.8
				// already used at 0.5 adds 0.3 times its weight, and never less than zero.
				weight += Mathx.Max(0, closeness - alreadyClose) * GetPartWeight(part);
			}
			return weight;
		}

		private void MarkPartsAsUsed(Dictionary<Part, float> proximateParts)
		{
			foreach ((Part part, float weight) in proximateParts)
			{
				if (_usedParts.Value.TryGetValue(part, out float falloff))
				{
					// Repeated use accumulates but is capped at 1, the highest closeness a part
					// can have.
					_usedParts.Value[part] = Mathx.Min(1, weight + falloff);
				}
				else
				{
					_usedParts.Value.Add(part, weight);
				}
			}
		}

		private Dictionary<Part, float> GetProximateParts(Ship ship, IntRect searchOrigin)
		{
			var ret = new Dictionary<Part, float>();
			// If any cell of the origin has no physical part, the location yields no proximate
			// parts and a net weight of zero.
			if (searchOrigin.Any(c => !ship.Parts.HasPartAt(c, PartRectType.Physical)))
			{
				return ret;
			}
			foreach ((IntVector2 cell, int distance) in ship.Paths.BreadthFirstPassabilitySearch(searchOrigin, SearchRange))
			{
				Part part = ship.Parts[cell, PartRectType.Physical];
				if (GetPartWeight(part) > 0)
				{
					// Closeness falls linearly with distance; with SearchRange 15, distance 3
					// gives 0.8 and distance 15 gives 0.
					float closeness = 1 - distance / (float)SearchRange;
					// The same part can be reached through several cells, so only its nearest
					// closeness is kept.
					if (!ret.TryGetValue(part, out float alreadySeen) || closeness > alreadySeen)
					{
						ret[part] = closeness;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns the weight of the first PlaceNear entry matching the part's rules, or zero if
		/// none match.
		/// </summary>
		private float GetPartWeight(Part part)
		{
			foreach (ProximatePart proximatePart in PlaceNear)
			{
				if (proximatePart.Part == part.Rules)
				{
					return proximatePart.Weight;
				}
			}
			return 0;
		}
	}
}
