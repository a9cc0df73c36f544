/*
 * Base class for a behaviour attached to a planned part. The part drives it through the explicit
 * interface calls, which set Part before OnAddedToPart and clear it after OnRemovedFromPart. Every
 * other step is passed straight to a protected virtual hook that subclasses override. Ship, Sim
 * and Game come from the part and are null while the component is on no part.
 */
using Garvetix.Game;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using System;

namespace Garvetix.Ships.Blueprints {
	abstract class BlueprintPartComponent : BlueprintPart.IBlueprintPartComponentMethods, IComparable<BlueprintPartComponent> {
		public BlueprintPart Part { get; private set; }
		public Ship Ship => Part?.Ship;
		public SimRoot Sim => Part?.Sim;
		public GameRoot Game => Part?.Game;
		public PartComponentRules Rules { get; }

		protected BlueprintPartComponent(PartComponentRules rules) {
			if(rules == null) throw new ArgumentNullException(nameof(rules));
			Rules = rules;
		}

		public virtual void OnPartUIToggleStatesChanged() {
		}

		/// <summary>
		/// Orders components by their parts' locations, then by rules ID when two share a location.
		/// Both components must be on a part.
		/// </summary>
		public int CompareTo(BlueprintPartComponent pc) {
			if(pc == null) throw new ArgumentNullException(nameof(pc));
			var result = Part.Location.CompareTo(pc.Part.Location); // Sort by location first
			if(result == 0) {
				return Rules.ID.CompareTo(pc.Rules.ID); // Then sort by ID
			}
			return result;
		}



		void BlueprintPart.IBlueprintPartComponentMethods.OnAddedToPart(BlueprintPart part) {
			// Set before the hook runs, so an override can already use Part.
			Part = part;
			OnAddedToPart(part);
		}

		void BlueprintPart.IBlueprintPartComponentMethods.OnRemovedFromPart(BlueprintPart part) {
			OnRemovedFromPart(part);
			Part = null;
		}

		void BlueprintPart.IBlueprintPartComponentMethods.OnPartAttaching(Ship ship) {
			OnPartAttaching(ship);
		}

		void BlueprintPart.IBlueprintPartComponentMethods.OnPartAttached() {
			OnPartAttached();
		}

		void BlueprintPart.IBlueprintPartComponentMethods.OnPartDetaching() {
			OnPartDetaching();
		}

		void BlueprintPart.IBlueprintPartComponentMethods.OnPartDetached(Ship ship) {
			OnPartDetached(ship);
		}

		protected virtual void OnAddedToPart(BlueprintPart part) {
		}

		protected virtual void OnRemovedFromPart(BlueprintPart part) {
		}

		protected virtual void OnPartAttaching(Ship ship) {
		}

		protected virtual void OnPartAttached() {
		}

		protected virtual void OnPartDetaching() {
		}

		protected virtual void OnPartDetached(Ship ship) {
		}

	}

}
