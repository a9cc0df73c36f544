using Garvetix.Ships;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Halfling.Network;
using Halfling.Scene2D;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	/// <summary>
	/// An MP input that applies some resource tile changes to a ship.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UpdateResources")]
	class MPUpdateResourcesInput : MPInput
	{

		// Tracks optimistic updates that were executed locally immediately,
		// so that that they can be reversed later when the authoritative
		// state comes in over the network later.
		private static readonly ConditionalWeakTable<Ship, List<ResourcesUpdateInfo>> s_localOptimisticUpdates = new ConditionalWeakTable<Ship, List<ResourcesUpdateInfo>>();

		/// <summary>
		/// Local-only event: it is not serialized and is carried through GetLocalData and
		/// SetLocalData.
		/// </summary>
		public event EventHandler<EventArgs> ResourcesUpdated;

		/// <summary>
		/// Gets the resources updates that will get applied once this input is executed.
		/// </summary>
		[Serialize]
		public ResourcesUpdateInfo UpdateInfo { get; private set; }

		/// <summary>
		/// Gets whether the inner update info has no changes to its types.
		/// </summary>
		public override bool IsEmpty => !UpdateInfo.HasModifications;

		public MPUpdateResourcesInput(ResourcesUpdateInfo rui)
		{
			if (rui == null) { throw new ArgumentNullException(nameof(rui)); }
			// The input keeps its own clone, which Dispose later releases.
			UpdateInfo = rui.Clone();
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{

			var rui = UpdateInfo;

			// Optimistically execute the changes locally, and store them
			// in a cache in case they need to be undone once the authoritative
			// data gets back from the peer who is actually host of the game.
			rui.ApplyOptimistic();
			// Retained because the cache shares this object with the input, and Dispose releases
			// the input's hold.
			rui.Retain();
			var updates = s_localOptimisticUpdates.GetOrCreateValue(rui.Ship);
			updates.Add(rui);

		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{

			var rui = UpdateInfo;

			if (!rui.HasShip || !rui.Ship.ExistsInSim(game.Sim)) { return; }
			// A rejected input of this player still retires its optimistic update, but is not applied.
			bool rejected = !rui.Ship.Commands.IsCommandableBy(playerIndex);

			// Check this status now, because we won't know by the end of this method
			// whether the method is executing due to a locally made input, as opposed
			// to an input that is received remotely. We can determine it with certainty
			// only at the beginning of the method.
			bool isLocalPlayer = (playerID == game.NetManager.LocalPlayerID);
			if (rejected && !isLocalPlayer) { return; }

			// Always works on the same ship's list, creating an empty one when none exists.
			var updates = s_localOptimisticUpdates.GetOrCreateValue(rui.Ship);

			// Execute all the optimisitic updates in reverse in order to
			// restore the ship back to the authoritative state that's coming
			// in over the network.
			for (int i = updates.Count - 1; i >= 0; i--)
			{
				// Undoing in reverse order restores the state to what it was before any
				// prediction, even when the predictions depend on each other.
				using (var reversedOptimistic = updates[i].Reverse())
				{
					reversedOptimistic.ApplyOptimistic();
				}
			}

			// Clear the oldest (first) optimistic update if this input is being locally executed
			// but it matches the optimistics update we generated. This works since inputs
			// local to this player are always in the correct order, since Halfling sim sends
			// them to itself over the network in strict order.
			if (isLocalPlayer && updates.Count > 0 && updates[0].MatchesUpdates(rui))
			{
				// Only the front entry is compared; each of this player's own inputs confirms
				// exactly one prediction, oldest first.
				updates[0].Release();
				updates.RemoveAt(0);
			}

			// Apply the authoritative state.
			if (!rejected && rui.CanApply())
			{
				// The event fires only when the authoritative change actually applied.
				rui.Apply();
				ResourcesUpdated?.Invoke(this, EventArgs.Empty);
			}

			// Apply the optimistic updates in the correct order after the authoritative
			// resource values have gotten applied. Also remove any optimistic updates
			// that turn out to be illegal after the authoritative state has been applied.
			for (int i = 0; i < updates.Count; i++)
			{
				var optimistic = updates[i];
				if (optimistic.CanApplyOptimistic())
				{
					optimistic.ApplyOptimistic();
				}
				else
				{
					// Removing the entry shifts the rest down, so i is decremented to look at the
					// next one.
					updates.RemoveAt(i);
					optimistic.Release();
					i--;
				}
			}

		}

		public override void Dispose()
		{
			// Releases the hold that matches the Clone made in the constructor.
			UpdateInfo.Release();
		}

		public override object GetLocalData()
		{
			return ResourcesUpdated;
		}

		public override void SetLocalData(object obj)
		{
			ResourcesUpdated = (EventHandler<EventArgs>)obj;
		}

	}

}
