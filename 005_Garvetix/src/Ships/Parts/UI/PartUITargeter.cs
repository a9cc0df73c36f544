/*
 * Registers UI targeter components in two static indexes so they can be looked up by targeter ID:
 * one entry per ID on each part, and a list per ID on each ship. Entries are added when the
 * component joins a part or its part attaches to a ship. The matching removal or detach takes them
 * out and throws if the entry is missing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;

namespace Garvetix.Ships.Parts.UI
{
	internal class PartUITargeter : OperationalPartComponent
    {
        /// <summary>
        /// Keyed weakly by part, so a part's map goes away once the part is collected; the inner
        /// map holds one targeter per ID.
        /// </summary>
        private static readonly ConditionalWeakTable<Part, Dictionary<ID<PartTargeterGuiRules>, PartUITargeter>>
			s_partUITargeters =
				new ConditionalWeakTable<Part, Dictionary<ID<PartTargeterGuiRules>, PartUITargeter>>();

		private static readonly
			ConditionalWeakTable<Ship, Dictionary<ID<PartTargeterGuiRules>, List<PartUITargeter>>>
			s_shipUITargeters =
				new ConditionalWeakTable<Ship, Dictionary<ID<PartTargeterGuiRules>, List<PartUITargeter>>>();

		public PartUITargeterRules Rules
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return Unsafe.As<PartUITargeterRules>(base.Rules);
			}
		}

		public PartUITargeter(PartUITargeterRules rules) : base(rules)
		{
		}

		public static PartUITargeter GetOnPart(Part part, ID<PartTargeterGuiRules> targeterID)
		{
			if (part == null)
			{
				throw new ArgumentNullException("part");
			}

			if (s_partUITargeters.TryGetValue(part, out var indexedTargeters) &&
				indexedTargeters.TryGetValue(targeterID, out var targeter))
			{
				return targeter;
			}

			// Null means no targeter with this ID is on the part, including when the part was
			// never indexed.
			return null;
		}

		public static void GetAllOnShip(Ship ship, ID<PartTargeterGuiRules> targeterID,
			ICollection<PartUITargeter> targeters)
		{
			if (ship == null)
			{
				throw new ArgumentNullException("ship");
			}

			if (targeters == null)
			{
				throw new ArgumentNullException("targeters");
			}

			if (s_shipUITargeters.TryGetValue(ship, out var indexedTargeters) &&
				indexedTargeters.TryGetValue(targeterID, out var targeterList))
			{
				for (int i = 0; i < targeterList.Count; i++)
				{
					targeters.Add(targeterList[i]);
				}
			}
		}

		protected sealed override void OnAddedToPart2(Part part)
		{
			var indexedTargeters = s_partUITargeters.GetValue(part,
				_ => new Dictionary<ID<PartTargeterGuiRules>, PartUITargeter>());
			// Dictionary.Add throws if the part already has a targeter with the same ID.
			indexedTargeters.Add(Rules.TargeterID, this);
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			if (!s_partUITargeters.TryGetValue(part, out var indexedTargeters) ||
				!indexedTargeters.Remove(Rules.TargeterID))
			{
				throw new System.InvalidOperationException("Wasn't associated with the part.");
			}
		}

		protected sealed override void OnPartAttaching(Ship ship)
		{
			var indexedTargeters = s_shipUITargeters.GetValue(ship,
				(_) => new Dictionary<ID<PartTargeterGuiRules>, List<PartUITargeter>>());

			// The list for an ID is created the first time a targeter with that ID attaches to
			// this ship.
			if (!indexedTargeters.TryGetValue(Rules.TargeterID, out var targeterList))
			{
				indexedTargeters.Add(Rules.TargeterID, targeterList = new List<PartUITargeter>());
			}

			targeterList.Add(this);
		}

		protected sealed override void OnPartDetached(Ship ship)
		{
			if (!s_shipUITargeters.TryGetValue(ship, out var indexedTargeters) ||
				!indexedTargeters.TryGetValue(Rules.TargeterID, out var targeterList) || !targeterList.Remove(this))
			{
				throw new InvalidOperationException("Wasn't associated with the ship.");
			}

			// Dropping the empty list makes the ID absent from the ship's index again.
			if (targeterList.Count == 0)
			{
				indexedTargeters.Remove(Rules.TargeterID);
			}
		}
	}
}
