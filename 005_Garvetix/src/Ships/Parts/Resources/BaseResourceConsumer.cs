/*
 * Tracks resource consumers on ship parts through two static indexes and a set of targeted
 * supplier parts kept by each consumer. When a consumer is added to a part, it is listed under its
 * resource type, and also under ResourceRules.Stackable if that type is stackable; removal undoes
 * the same entries. AddSupplierTarget and RemoveSupplierTarget keep supplier targets in both
 * directions: in the consumer's own set and in a reverse table from supplier part to consumers.
 * Targets are restored from ship metadata when the part attaches, and all of them are dropped when
 * it detaches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Resources;
using Halfling.Collections;

namespace Garvetix.Ships.Parts.Resources
{
	internal abstract class BaseResourceConsumer : OperationalPartComponent
	{
		// Indexes all resource consumers of a given type by the part they belong to.
		private static readonly
			ConcurrentDictionary<ID<ResourceRules>, ConditionalWeakTable<Part, List<BaseResourceConsumer>>>
			s_partResourceConsumers =
				new ConcurrentDictionary<ID<ResourceRules>, ConditionalWeakTable<Part, List<BaseResourceConsumer>>>();

		/// <summary>
		/// Reverse of each consumer's _targetedSuppliers: maps a supplier part, held weakly, to the
		/// consumers that target it. An entry exists only while at least one consumer targets that
		/// part.
		/// </summary>
		private static readonly ConditionalWeakTable<Part, List<BaseResourceConsumer>> s_supplierTargets =
			new ConditionalWeakTable<Part, List<BaseResourceConsumer>>();

		/// <summary>
		/// Null whenever nothing is targeted; it is created on the first target and reset to null
		/// after the last one is removed.
		/// </summary>
		private HashSet<Part> _targetedSuppliers;

		public abstract ID<ResourceRules> ResourceType { get; }

		public ResourceRules ResourceTypeRules => ResourceType.GetResourceRules();

		protected BaseResourceConsumer(OperationalPartComponentRules rules) : base(rules)
		{
		}

		public void AddSupplierTarget(Part supplierPart)
		{
			if (supplierPart == null)
			{
				throw new ArgumentNullException("supplierPart");
			}

			if (_targetedSuppliers == null)
			{
				_targetedSuppliers = new HashSet<Part>();
			}

			// The duplicate check runs before the reverse table is touched, so a rejected call
			// leaves both indexes unchanged.
			if (!_targetedSuppliers.Add(supplierPart))
			{
				throw new InvalidOperationException("The specified supplier part was already targeted.");
			}

			var suppliersTargeted = s_supplierTargets.GetOrCreateValue(supplierPart);
			suppliersTargeted.Add(this);
		}

		public void RemoveSupplierTarget(Part supplierPart)
		{
			if (supplierPart == null)
			{
				throw new ArgumentNullException("supplierPart");
			}

			if (_targetedSuppliers == null || !_targetedSuppliers.Remove(supplierPart))
			{
				throw new InvalidOperationException("The specified supplier part was not being targeted.");
			}

			if (_targetedSuppliers.Count == 0)
			{
				_targetedSuppliers = null;
			}

			// The set and s_supplierTargets are updated together, so a target that was in the set
			// must also have a reverse entry here.
			if (!s_supplierTargets.TryGetValue(supplierPart, out var consumers))
			{
				throw new InvalidOperationException("Internal error.");
			}

			consumers.Remove(this);
			// Dropping the empty list keeps DoesSupplierHaveTarget false for parts that no
			// consumer targets any more.
			if (consumers.Count == 0)
			{
				s_supplierTargets.Remove(supplierPart);
			}
		}

		// Indicates whether this resource consumer is targeting the specified part to search for
		// suppliers. It does not guarantee the part can be a valid supplier nor that there is
		// a valid path to the part.
		public bool IsTargetingSupplier(Part supplierPart)
		{
			return _targetedSuppliers != null && _targetedSuppliers.Contains(supplierPart);
		}

		// Returns true if any of the resource suppliers that are being targeted
		// have at least one valid supplier, meaning that there is a valid path
		// to them and they satisfy their own requirements to be a resource supplier.
		public bool HasTarget(ID<ResourceRules> resourceType)
		{
			if (_targetedSuppliers == null)
			{
				return false;
			}

			foreach (var supplier in _targetedSuppliers)
			{
				if (!supplier.HasPathTo(Part, true)) continue;

				// A supplier counts once it has a path back to this part and any simple storage of
				// the given type on it is a valid source; the first match ends the search.
				foreach (var storage in BaseResourceStorage.GetAllSimpleStoragesOfTypeOnPart(resourceType, supplier))
				{
					if (((IResourceSource)storage).IsValidResourceSource)
					{
						return true;
					}
				}
			}

			return false;
		}

		// Returns the parts that this resource consumer is targeting to search for
		// suppliers.
		public IEnumerable<Part> GetSupplierTargets()
		{
			// Returns the live set, not a copy, so adding or removing targets while a caller
			// enumerates it breaks that enumeration.
			return _targetedSuppliers ?? (IEnumerable<Part>)Array.Empty<Part>();
		}

		public static IEnumerable<BaseResourceConsumer> GetAllOfTypeOnPart(ID<ResourceRules> resourceType, Part part)
		{
			if (part == null)
			{
				throw new ArgumentNullException("part");
			}

			if (s_partResourceConsumers.TryGetValue(resourceType, out var partToConsumer) &&
				partToConsumer.TryGetValue(part, out var consumers))
			{
				return consumers;
			}

			return Array.Empty<BaseResourceConsumer>();
		}

		public static void GetSupplierTargets(Part supplier, ICollection<BaseResourceConsumer> targets)
		{
			if (supplier == null)
			{
				throw new ArgumentNullException("supplier");
			}

			if (targets == null)
			{
				throw new ArgumentNullException("targets");
			}

			if (s_supplierTargets.TryGetValue(supplier, out var consumers))
			{
				targets.AddRange(consumers);
			}
		}

		public static bool IsSupplierTargetingPart(Part supplier, Part target)
		{
			if (supplier == null)
			{
				throw new ArgumentNullException("supplier");
			}

			if (target == null)
			{
				throw new ArgumentNullException("target");
			}

			if (!s_supplierTargets.TryGetValue(supplier, out var consumers))
			{
				return false;
			}

			for (int i = 0; i < consumers.Count; i++)
			{
				if (consumers[i].Part == target)
				{
					return true;
				}
			}

			return false;
		}

		public static bool DoesSupplierHaveTarget(Part supplier, ID<ResourceRules>? resourceType = null)
		{
			if (supplier == null)
			{
				throw new ArgumentNullException("supplier");
			}

			if (!s_supplierTargets.TryGetValue(supplier, out var consumers))
			{
				return false;
			}

			if (!resourceType.HasValue)
			{
				return true;
			}

			var resourceTypeValue = resourceType.GetValueOrDefault();
			for (int i = 0; i < consumers.Count; i++)
			{
				var consumer = consumers[i];
				// A FlexResourceGrid that does not prefer the type still falls through to the
				// plain ResourceType comparison.
				if (consumer is FlexResourceGrid flexer && flexer.HasPreferredResourceType(resourceTypeValue))
				{
					return true;
				}
				else if (consumer.ResourceType == resourceTypeValue)
				{
					return true;
				}
			}

			return false;
		}

		protected sealed override void OnAddedToPart2(Part part)
		{
			Index(ResourceType, part);
			// The check is skipped when the type already is Stackable, so the consumer is not
			// listed twice; OnRemovedFromPart2 applies the same test so that both entries are
			// removed.
			if (ResourceType != ResourceRules.Stackable && ResourceTypeRules.IsStackable)
			{
				Index(ResourceRules.Stackable, part);
			}

			// Subclasses hook in here because this override is sealed; the hook runs after
			// indexing, so the consumer can already be found.
			OnAddedToPart3(part);
		}

		protected virtual void OnAddedToPart3(Part part)
		{
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			Remove(ResourceType, part);
			if (ResourceType != ResourceRules.Stackable && ResourceTypeRules.IsStackable)
			{
				Remove(ResourceRules.Stackable, part);
			}

			OnRemovedFromPart3(part);
		}

		protected virtual void OnRemovedFromPart3(Part part)
		{
		}

		protected sealed override void OnPartAttached()
		{
			var saveData = new PartSaveData(Part);
			// A saved target is skipped if no exact part matches it or if that part can no longer
			// supply this ResourceType.
			if (Ship.Metadata.ResourceSupplierTargets.TryGetKeys(saveData, out var targets))
			{
				foreach (var target in targets)
				{
					var targetPart = Ship.Parts.GetExactPart(target, PartRectType.Normal);
					if (targetPart != null && targetPart.Rules.CanBeResourceSupplierForType(ResourceType))
					{
						AddSupplierTarget(targetPart);
					}
				}
			}

			OnPartAttached2();
		}

		protected virtual void OnPartAttached2()
		{
		}

		protected sealed override void OnPartDetaching()
		{
			// Removes one item per pass so the set is never changed while it is being enumerated;
			// after the last removal the set is null, ?. yields null, and the comparison ends the
			// loop.
			while (_targetedSuppliers?.Count  > 0)
			{
				RemoveSupplierTarget(_targetedSuppliers.GetAnyItem());
			}

			OnPartDetaching2();
		}

		protected virtual void OnPartDetaching2()
		{
		}

		private void Index(ID<ResourceRules> type, Part part)
		{
			var partToConsumer =
				s_partResourceConsumers.GetOrAdd(type, _ => new ConditionalWeakTable<Part, List<BaseResourceConsumer>>());
			var consumers = partToConsumer.GetValue(part, _ => new List<BaseResourceConsumer>());
			consumers.Add(this);
		}

		private void Remove(ID<ResourceRules> type, Part part)
		{
			// Throws if this consumer was never indexed under type on part, which catches add and
			// remove calls that are out of step.
			if (!s_partResourceConsumers.TryGetValue(type, out var partToConsumer) ||
				!partToConsumer.TryGetValue(part, out var consumers) || !consumers.Remove(this))
			{
				throw new InvalidOperationException("Was not associated with part.");
			}
		}
	}
}
