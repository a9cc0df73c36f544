/*
 * Implements a UI trigger on a part. Trigger raises the Triggered event to its subscribers. An
 * optional auto-trigger component on the same part can fire this trigger by forwarding its own
 * Triggered event. The trigger registers itself by trigger ID in a weakly keyed per-part
 * dictionary when added to a part, and in a per-ship list when its part attaches, so lookups by
 * part or by ship can find it. Each removal throws when the matching registration is missing.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Parts.Logic;
using Halfling.Gui.Quick;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.UI
{
	class PartUITrigger : OperationalPartComponent, IPartComponentTrigger
	{
		/// <summary>
		/// Allows only one trigger per ID on a part; a duplicate ID makes Dictionary.Add throw in
		/// OnAddedToPart2.
		/// </summary>
		private static readonly ConditionalWeakTable<Part, Dictionary<ID<PartTriggerGuiRules>, PartUITrigger>> s_partUITriggers = new ConditionalWeakTable<Part, Dictionary<ID<PartTriggerGuiRules>, PartUITrigger>>();
		private static readonly ConditionalWeakTable<Ship, Dictionary<ID<PartTriggerGuiRules>, List<PartUITrigger>>> s_shipUITriggers = new ConditionalWeakTable<Ship, Dictionary<ID<PartTriggerGuiRules>, List<PartUITrigger>>>();

		/// <summary>
		/// Set only when the rules name an auto trigger. It is subscribed on add and unsubscribed
		/// on removal.
		/// </summary>
		IPartComponentTrigger _autoTrigger;

		public PartUITriggerRules Rules { get; }

		public event EventHandler<EventArgs> Triggered;

		#region Construction

		public PartUITrigger(PartUITriggerRules rules)
			: base(rules)
		{
			this.Rules = rules;
		}

		#endregion

		#region Public

		/// <summary>Invokes <see cref="Triggered"/>.</summary>
		public void Trigger()
		{
			// With no subscribers this does nothing. Handlers run synchronously, in the order they
			// subscribed.
			Triggered?.Invoke(this, EventArgs.Empty);
		}

		public static PartUITrigger GetOnPart(Part part, ID<PartTriggerGuiRules> triggerID)
		{
			if(part == null)
				throw new ArgumentNullException(nameof(part));

			// Returns null when the part has no UI triggers, or none with this ID.
			return s_partUITriggers.TryGetValue(part, out var partUITriggers) && partUITriggers.TryGetValue(triggerID, out var partUITrigger) ? partUITrigger : null;
		}

		public static void GetAllOnShip(Ship ship, ID<PartTriggerGuiRules> triggerID, ICollection<PartUITrigger> triggers)
		{
			if(ship == null)
				throw new ArgumentNullException(nameof(ship));
			if(triggers == null)
				throw new ArgumentNullException(nameof(triggers));

			// Results are appended without clearing the caller's collection. An unknown ship or ID
			// adds nothing.
			if(s_shipUITriggers.TryGetValue(ship, out var shipUITriggers) && shipUITriggers.TryGetValue(triggerID, out var shipUITriggerList))
				for(int i = 0; i < shipUITriggerList.Count; i++)
					triggers.Add(shipUITriggerList[i]);
		}

		#endregion

		#region OperationalPartComponent

		protected sealed override void OnAddedToPart2(Part part)
		{
			if(Rules.AutoTrigger.HasValue)
			{
				_autoTrigger = part.GetComponent<IPartComponentTrigger>(Rules.AutoTrigger.Value);
				// Because this class implements IPartComponentTrigger, one UI trigger can act as
				// another trigger's auto trigger, or as a toggle's auto on or off trigger.
				_autoTrigger.Triggered += OnAutoTriggered;
			}

			var triggersForPart = s_partUITriggers.GetValue(part, _ => new Dictionary<ID<PartTriggerGuiRules>, PartUITrigger>());
			triggersForPart.Add(this.Rules.TriggerID, this);
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			// Unsubscribes before dropping the reference, so the source component's event no
			// longer calls this trigger.
			if(_autoTrigger != null)
			{
				_autoTrigger.Triggered -= OnAutoTriggered;
				_autoTrigger = null;
			}

			if(s_partUITriggers.TryGetValue(part, out var partToggles) && partToggles.Remove(Rules.TriggerID))
				return;
			throw new InvalidOperationException("Wasn't associated with the part.");
		}

		protected sealed override void OnPartAttaching(Ship ship)
		{
			var triggersForShip = s_shipUITriggers.GetValue(ship, _ => new Dictionary<ID<PartTriggerGuiRules>, List<PartUITrigger>>());
			// The list for an ID is created the first time that ID is used on this ship.
			if(!triggersForShip.TryGetValue(this.Rules.TriggerID, out var shipTriggers))
				triggersForShip.Add(this.Rules.TriggerID, shipTriggers = new List<PartUITrigger>());

			shipTriggers.Add(this);
		}

		protected sealed override void OnPartDetached(Ship ship)
		{
			if(!s_shipUITriggers.TryGetValue(ship, out var shipTriggers) || !shipTriggers.TryGetValue(Rules.TriggerID, out var shipTriggerList) || !shipTriggerList.Remove(this))
				throw new InvalidOperationException("Wasn't associated with the ship.");

			// Removes the list once empty, so only IDs that are still in use stay in the ship's
			// dictionary.
			if(shipTriggerList.Count == 0)
				shipTriggers.Remove(Rules.TriggerID);
		}

		#endregion

		void OnAutoTriggered(object sender, EventArgs e)
		{
			// Fires this trigger's own Triggered event whenever the auto-trigger source fires.
			Trigger();
		}
	}
}
