/*
 * Indexes UI targetor components by targetor ID so they can be found on one part or across a whole
 * ship. A targetor enters the per-part dictionary when it is added to a part. It enters the
 * per-ship list when its part attaches to a ship. Each matching removal throws if the entry is
 * missing, so add and remove, and attach and detach, must come in pairs.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Parts.Logic;
using Halfling.Gui.Quick;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.UI
{
	class PartUITargetor : OperationalPartComponent
	{
		/// <summary>
		/// Allows only one targetor per ID on a part: Dictionary.Add in OnAddedToPart2 throws
		/// ArgumentException when two targetors on the same part share an ID.
		/// </summary>
		private static readonly ConditionalWeakTable<Part, Dictionary<ID<PartTargetorGuiRules>, PartUITargetor>> s_partUITargetors = new ConditionalWeakTable<Part, Dictionary<ID<PartTargetorGuiRules>, PartUITargetor>>();
		/// <summary>
		/// For each ship, every targetor ID maps to all targetors on that ship's parts that use it,
		/// in the order they attached.
		/// </summary>
		private static readonly ConditionalWeakTable<Ship, Dictionary<ID<PartTargetorGuiRules>, List<PartUITargetor>>> s_shipUITargetors = new ConditionalWeakTable<Ship, Dictionary<ID<PartTargetorGuiRules>, List<PartUITargetor>>>();

		public PartUITargetorRules Rules { get; }

		#region Construction

		public PartUITargetor(PartUITargetorRules rules)
			: base(rules)
		{
			this.Rules = rules;
		}

		#endregion

		#region Public

		public static PartUITargetor GetOnPart(Part part, ID<PartTargetorGuiRules> targetorID)
		{
			if(part == null)
				throw new ArgumentNullException(nameof(part));

			// Returns null when the part has no targetors, or none with this ID.
			return s_partUITargetors.TryGetValue(part, out var partTargetors) && partTargetors.TryGetValue(targetorID, out var partTargetor) ? partTargetor : null;
		}

		public static void GetAllOnShip(Ship ship, ID<PartTargetorGuiRules> targetorID, ICollection<PartUITargetor> targetors)
		{
			if(ship == null)
				throw new ArgumentNullException(nameof(ship));
			if(targetors == null)
				throw new ArgumentNullException(nameof(targetors));

			// Results are appended without clearing the caller's collection. An unknown ship or ID
			// adds nothing.
			if(s_shipUITargetors.TryGetValue(ship, out var shipTargetors) && shipTargetors.TryGetValue(targetorID, out var shipTargetorList))
				for(int i = 0; i < shipTargetorList.Count; i++)
					targetors.Add(shipTargetorList[i]);
		}

		#endregion

		protected sealed override void OnAddedToPart2(Part part)
		{
			var targetorsForPart = s_partUITargetors.GetValue(part, _ => new Dictionary<ID<PartTargetorGuiRules>, PartUITargetor>());
			targetorsForPart.Add(this.Rules.TargetorID, this);
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			if(s_partUITargetors.TryGetValue(part, out var partTargetors) && partTargetors.Remove(Rules.TargetorID))
				return;
			throw new InvalidOperationException("Wasn't associated with the part.");
		}

		protected sealed override void OnPartAttaching(Ship ship)
		{
			var targetorsForShip = s_shipUITargetors.GetValue(ship, _ => new Dictionary<ID<PartTargetorGuiRules>, List<PartUITargetor>>());
			// The list for an ID is created the first time that ID is used on this ship.
			if(!targetorsForShip.TryGetValue(this.Rules.TargetorID, out var shipTargetors))
				targetorsForShip.Add(this.Rules.TargetorID, shipTargetors = new List<PartUITargetor>());

			shipTargetors.Add(this);
		}

		protected sealed override void OnPartDetached(Ship ship)
		{
			if(!s_shipUITargetors.TryGetValue(ship, out var shipTargetors) || !shipTargetors.TryGetValue(Rules.TargetorID, out var shipTargetorList) || !shipTargetorList.Remove(this))
				throw new InvalidOperationException("Wasn't associated with the ship.");

			// Removes the list once it is empty, so a ship's dictionary holds only IDs that still
			// have at least one targetor.
			if(shipTargetorList.Count == 0)
				shipTargetors.Remove(Rules.TargetorID);
		}
	}
}
