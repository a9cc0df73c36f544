/*
 * A planned ship part that builds its components from its rules and computes which placement rules
 * it breaks. It also tracks whether a built part matches it and receives buff values from the
 * ship's blueprint buff managers. The parts manager drives validity and matching through the
 * explicit IBlueprintPartMethods calls. Attaching to a ship registers the part as a buff receiver
 * for each buff type its rules accept, and detaching unregisters it. Each lifecycle step is passed
 * on to every component in the order attaching, attached, detaching, detached.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Halfling.Geometry;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;
using BBuffProvider = Garvetix.Ships.Blueprints.Buffs.BlueprintPartBuffProvider;

namespace Garvetix.Ships.Blueprints {
	using BlueprintPartBuffProvider = Buffs.BlueprintPartBuffProvider;

	class BlueprintPart : CommonBasePart, BlueprintPartsManager.IBlueprintPartMethods, IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart> {
		/// <summary>
		/// Lifecycle calls a part makes on its components. For each component, OnAddedToPart comes
		/// before any attach call, and OnRemovedFromPart comes after the detach calls.
		/// </summary>
		public interface IBlueprintPartComponentMethods {
			void OnAddedToPart(BlueprintPart part);
			void OnRemovedFromPart(BlueprintPart part);

			void OnPartAttaching(Ship ship);
			void OnPartAttached();
			void OnPartDetaching();
			void OnPartDetached(Ship ship);
		}

		public event EventHandler<EventArgs> IsValidChanged;

		public event Action<BuffType, float> BuffAdded;
		public event Action<BuffType, float> BuffUpdated;
		public event Action<BuffType, float> BuffRemoved;
		public event Action<BuffType, BBuffProvider> BuffProviderAdded;
		public event Action<BuffType, BBuffProvider> BuffProviderRemoved;

		public IEnumerable<BlueprintPartComponent> Components => _components;
		/// <summary>
		/// Valid only when there are no reasons at all, because reasons are combined as flags.
		/// </summary>
		public bool IsValid => InvalidReasons == InvalidReasons.None;
		public InvalidReasons InvalidReasons {
			get => p_invalidReasons;
			private set {
				// Example: going from NotContiguous to NotContiguous plus ProhibitedZones stores
				// the new value but raises no event, since the part was invalid both before and
				// after.
				if(value != p_invalidReasons) {
					var oldVal = IsValid;
					p_invalidReasons = value;
					if(IsValid != oldVal) {
						IsValidChanged?.Invoke(this, EventArgs.Empty);
					}
				}
			}
		}
		public Part MatchingPhysicalPart { get; private set; } // Lets us know whether this part is currently built
		/// <summary>
		/// The destroyed part of the same rules in this part's place (its wreck), if the ship has
		/// one.
		/// </summary>
		public DestroyedPart MatchingDestroyedPart => Ship?.DestroyedParts.GetExactPart(Rules, Location, Rotation);
		/// <summary>
		/// Null until the first buff arrives; after that it is a read-only view over the dictionary
		/// that the buff callbacks change.
		/// </summary>
		public System.Collections.ObjectModel.ReadOnlyDictionary<BuffType, float> Buffs { get; private set; } // Reflects the current levels of each buff on this part
		public override bool HasComponents => _components.Count > 0;

		readonly List<BlueprintPartComponent> _components = new List<BlueprintPartComponent>();
		readonly Dictionary<Data.ID<PartComponentRules>, BlueprintPartComponent> _componentsByID = new Dictionary<Data.ID<PartComponentRules>, BlueprintPartComponent>();
		InvalidReasons p_invalidReasons;
		Dictionary<BuffType, float> _buffs;

		public BlueprintPart(PartRules rules, IntVector2 loc, int rot, bool isDoingTempValidityCheckUpdate) : base(rules, loc, rot) {
			using(var components = TempList<BlueprintPartComponent>.Alloc()) {
				foreach(var component in rules.BlueprintComponents) {
					// A lightweight validity pass creates only the components marked for it.
					if(isDoingTempValidityCheckUpdate && !component.IncludeInLightweightBlueprintUpdates) continue;
					// A component bound to one rotation is skipped at any other. For example, a
					// component set to rotation 1 is left out of a part placed with rotation 0.
					if(component.OnlyWithRotation.HasValue && component.OnlyWithRotation.Value != rot) {
						continue;
					}

					components.Add(component.CreateBlueprintComponent());
				}

				// All remaining components are added as one batch through AddComponents.
				if(components.Count > 0) {
					AddComponents(components);
				}
			}
		}

		public void AddComponent(BlueprintPartComponent component) {
			if(component == null) throw new ArgumentNullException(nameof(component));
			_components.Add(component);
			// Dictionary.Add throws if the part already holds a component with the same rules ID.
			_componentsByID.Add(component.Rules.ID, component);

			var comp = (IBlueprintPartComponentMethods)component;
			comp.OnAddedToPart(this);
			// If the part is not yet on a ship, the attach calls come later from
			// OnShipComponentAttaching.
			if(Ship != null) {
				comp.OnPartAttaching(Ship);
				comp.OnPartAttached();
			}
		}

		public void AddComponents(IList<BlueprintPartComponent> components) {
			if(components == null) throw new ArgumentNullException(nameof(components));
			// Every component is registered before any callback runs, so during the callbacks each
			// component in the batch can already be found by GetComponent.
			for(int i=0;i<components.Count;i++) {
				var component = components[i];
				_components.Add(component);
				_componentsByID.Add(component.Rules.ID, component);
			}

			for(int i=0;i<components.Count;i++) {
				var comp = (IBlueprintPartComponentMethods)components[i];
				comp.OnAddedToPart(this);
				if(Ship != null) {
					comp.OnPartAttaching(Ship);
					comp.OnPartAttached();
				}
			}
		}

		public void RemoveComponent(BlueprintPartComponent component) {
			if(component == null) throw new ArgumentNullException(nameof(component));
			_components.Remove(component);
			_componentsByID.Remove(component.Rules.ID);

			var comp = (IBlueprintPartComponentMethods)component;
			// The detach calls come before OnRemovedFromPart, which clears the component's Part.
			if(Ship != null) {
				comp.OnPartDetaching();
				comp.OnPartDetached(Ship);
			}
			comp.OnRemovedFromPart(this);
		}

		public T GetComponent<T>(Data.ID<PartComponentRules> id) where T : class {
			// Throws rather than returning null, both for a missing ID and for a component of
			// another type.
			if(_componentsByID.TryGetValue(id, out var component)) {
				if(!(component is T result)) {
					throw new InvalidOperationException($"Component '{id}' in part '{Rules.ID}' is not of type '{typeof(T)}'.");
				}
				return result;
			}
			throw new InvalidOperationException($"No component named '{id}' in part '{Rules.ID}'.");
		}

		public IEnumerable<BlueprintDoor> GetBlueprintDoors() {
			// Looks up the ship's planned door at each door location of the part's rect and skips
			// empty spots. This requires the part to be on a ship.
			foreach(var loc in DoorsManager.GetAllDoorLocationsFor(Rect)) {
				var door = Ship.BlueprintDoors[loc];
				if(door != null) {
					yield return door;
				}
			}
		}

		public float? GetBuffProviders(BuffType buffType, IList<BBuffProvider> providers) {
			// Hands off to the ship's buff manager for that type, which fills providers for this
			// part.
			return Ship.BlueprintParts.GetBuffManager(buffType).GetBuffProviders(this, providers);
		}

		public void OnPartUIToggleStatesChanged() {
			foreach(var component in _components) {
				component.OnPartUIToggleStatesChanged();
			}
		}



		void BlueprintPartsManager.IBlueprintPartMethods.UpdateValidity(Ship ship) {
			// Each check adds its own flag, so every broken rule is reported. For example, a
			// non-contiguous part that also lies outside MaxBorders gets both NotContiguous and
			// MaxBordersExceeded.
			var newInvalidReasons = InvalidReasons.None;

			if(!ship.BlueprintContiguity.IsPartContiguous(this)) {
				newInvalidReasons |= InvalidReasons.NotContiguous;
			}
			if(ship.BlueprintParts.IsProhibitedAt(PhysicalRect)) {
				newInvalidReasons |= InvalidReasons.ProhibitedZones;
			}
			if(!ship.Rules.MaxBorders.Contains(Rect)) {
				newInvalidReasons |= InvalidReasons.MaxBordersExceeded;
			}
			if(!ship.BlueprintParts.HasPartsInCategories(Rules.RequiresCategories)) {
				newInvalidReasons |= InvalidReasons.RequiredCategoriesNotMet;
			}
			// Zero slots left is allowed; only going below zero counts as exceeded.
			if(ship.BlueprintParts.CategorySlotsRemaining(Rules.TypeCategories) < 0) {
				newInvalidReasons |= InvalidReasons.CategorySlotsExceeded;
			}
			// A part that cannot be built is valid only while a built part matches it.
			if(!Rules.IsBuildable && MatchingPhysicalPart == null) {
				newInvalidReasons |= InvalidReasons.PartNotBuildable;
			}


			// Assigned once at the end, so IsValidChanged fires at most once per check.
			InvalidReasons = newInvalidReasons;
		}

		void BlueprintPartsManager.IBlueprintPartMethods.ClearInvalidReasons() {
			InvalidReasons = InvalidReasons.None;
		}

		void BlueprintPartsManager.IBlueprintPartMethods.OnMatched(Part matchingPart) {
			MatchingPhysicalPart = matchingPart;
		}

		void BlueprintPartsManager.IBlueprintPartMethods.OnUnmatched() {
			MatchingPhysicalPart = null;
		}



		/// <summary>
		/// Buffs are placed using the physical rect rather than Rect.
		/// </summary>
		IntRect IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.Rect => PhysicalRect;
		PartInfo IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.PartInfo => this;
		void IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.OnBuffAdded(BuffType buffType, float buffValue) {
			if(_buffs == null) {
				// Created when the first buff arrives, together with the Buffs view.
				_buffs = new Dictionary<BuffType, float>();
				Buffs = new System.Collections.ObjectModel.ReadOnlyDictionary<BuffType, float>(_buffs);
			}
			// Add throws if the same buff type arrives twice without a removal in between.
			_buffs.Add(buffType, buffValue);
			BuffAdded?.Invoke(buffType, buffValue);
		}

		void IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.OnBuffUpdated(BuffType buffType, float buffValue) {
			_buffs[buffType] = buffValue;
			BuffUpdated?.Invoke(buffType, buffValue);
		}

		void IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.OnBuffRemoved(BuffType buffType) {
			// Reads the value before removing it, so the event reports the last level. This throws
			// if no such buff is held.
			var oldValue = _buffs[buffType];
			_buffs.Remove(buffType);
			BuffRemoved?.Invoke(buffType, oldValue);
		}

		void IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.OnBuffProviderAdded(BuffType buffType, BlueprintPartBuffProvider provider) {
			BuffProviderAdded?.Invoke(buffType, provider);
		}

		void IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.OnBuffProviderRemoved(BuffType buffType, BlueprintPartBuffProvider provider) {
			BuffProviderRemoved?.Invoke(buffType, provider);
		}

		protected override void OnShipComponentAttaching(Ship ship) {
			// Uses the ship passed in. Rules with no receivable buffs register with no manager.
			if(Rules.ReceivableBuffs != null) {
				foreach(var buffType in Rules.ReceivableBuffs) {
					ship.BlueprintParts.GetBuffManager(buffType).AddBuffReceiver(this);
				}
			}

			foreach(var component in _components) {
				((IBlueprintPartComponentMethods)component).OnPartAttaching(ship);
			}
		}

		protected override void OnComponentAttached(Halfling.Scene2D.SceneNode node) {
			foreach(var component in _components) {
				((IBlueprintPartComponentMethods)component).OnPartAttached();
			}
		}

		protected override void OnComponentDetaching(Halfling.Scene2D.SceneNode node) {
			if(Rules.ReceivableBuffs != null) {
				foreach(var buffType in Rules.ReceivableBuffs) {
					// Unregisters from the same buff managers the part joined while attaching.
					Ship.BlueprintParts.GetBuffManager(buffType).RemoveBuffReceiver(this);
				}
			}

			foreach(var component in _components) {
				((IBlueprintPartComponentMethods)component).OnPartDetaching();
			}
		}

		protected override void OnShipComponentDetached(Ship ship) {
			foreach(var component in _components) {
				((IBlueprintPartComponentMethods)component).OnPartDetached(ship);
			}
		}

		protected override bool ShipHasDoorAt(IntVector2 cell, Crew.TravelDirection dir) {
			// Crew travel is checked against planned doors, not built ones.
			return Ship.BlueprintDoors.HasDoorAt(cell, dir);
		}

	}

}
