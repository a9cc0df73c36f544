using System;
using System.Collections.Generic;
using Garvetix.Game.Multiplayer.MPInputs;
using Halfling.Collections;

namespace Garvetix.Ships.Parts.Resources
{
	/// <summary>
	/// Undo and redo of a ship's resource handling changes (tile types, toggles, supplier links),
	/// kept as the reverse of each registered update; undo and redo go out as resource inputs, the
	/// same as the edits themselves.
	/// </summary>
	class ResourcesHistoryManager
	{
		/// <summary>
		/// At most this many undo steps are kept; older ones are released first.
		/// </summary>
		const int MAX_UNDO_HISTORY = 100;
		readonly List<ResourcesUpdateInfo> _undoHistory = new();
		readonly List<ResourcesUpdateInfo> _redoHistory = new();


		public Ship Ship { get; }
		public bool HasUndo => _undoHistory.Count > 0;
		public bool HasRedo => _redoHistory.Count > 0;
		/// <summary>
		/// Last() throws on an empty list, so check HasUndo or HasRedo before reading these.
		/// </summary>
		public ResourcesUpdateInfo LatestUndo => _undoHistory.Last();
		public ResourcesUpdateInfo LatestRedo => _redoHistory.Last();


		public ResourcesHistoryManager(Ship ship)
		{
			if (ship == null) throw new ArgumentNullException(nameof(ship));
			Ship = ship;
		}


		/// <summary>
		/// Clears history completely.
		/// This should be called when the history becomes invalid, like when a ship is closed.
		/// </summary>
		public void Clear()
		{
			ClearUndo();
			ClearRedo();
		}
		/// <summary>
		/// Clears undo history.
		/// </summary>
		public void ClearUndo()
		{
			// Entries are released before removal, so cleared history must never be reused.
			for (int i = 0; i < _undoHistory.Count; i++) _undoHistory[i].Release();
			_undoHistory.Clear();
		}
		/// <summary>
		/// Clears redo history.
		/// </summary>
		public void ClearRedo()
		{
			for (int i = 0; i < _redoHistory.Count; i++) _redoHistory[i].Release();
			_redoHistory.Clear();
		}

		/// <summary>
		/// Registers the specified update by storing it in the undo history so it can be undone.
		/// </summary>
		public void RegisterUpdate(ResourcesUpdateInfo sui)
		{
			if (sui == null) throw new ArgumentNullException(nameof(sui));
			
			// If nothing happened, just return without adding to the queue, nothing to undo or anything
			if (!sui.HasModifications) return;

			// Generate reverse update to be able to undo the specified update
			ResourcesUpdateInfo undoUpdate = sui.Reverse();

			// A change that sets what was already set reverses to nothing; it is not kept.
			if (undoUpdate.HasModifications)
			{
				ClearRedo();
				TrimOldUndo(1);
				_undoHistory.Add(undoUpdate);
			}
			else undoUpdate.Release();
		}

		/// <summary>
		/// Undoes the last performed change.
		/// </summary>
		public void PerformUndo()
		{
			if (!HasUndo) throw new InvalidOperationException("Nothing to undo!");

			// The popped update is disposed when this block ends, so its reverse must be built
			// before then.
			using (ResourcesUpdateInfo undoUpdate = Pop(_undoHistory))
			{
				// When the update cannot apply, it has already been popped and is disposed, so
				// that undo step is lost.
				if (!undoUpdate.CanApply()) throw new InvalidOperationException("Can't apply undo.");

				// The redo entry is built from the undo before it is disposed; redo mirrors this
				// in the other direction.
				_redoHistory.Add(undoUpdate.Reverse());
				
				// We use multiplayer inputs to make the undo/redo synced for hosted simulators.
				// We can safely do this, since we know it's the same undo queue for all parties
				Ship.Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(undoUpdate));
				Ship.Metadata.HasUnsavedChanges = true;
			}
		}

		/// <summary>
		/// Redoes the last performed undo.
		/// </summary>
		public void PerformRedo()
		{
			if (!HasRedo) throw new InvalidOperationException("Nothing to redo!");

			using (ResourcesUpdateInfo redoUpdate = Pop(_redoHistory))
			{
				if (!redoUpdate.CanApply()) throw new InvalidOperationException("Can't apply redo.");

				_undoHistory.Add(redoUpdate.Reverse());
				
				// We use multiplayer inputs to make the undo/redo synced for hosted simulators.
				// We can safely do this, since we know it's the same undo queue for all parties
				Ship.Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(redoUpdate));
				Ship.Metadata.HasUnsavedChanges = true;
			}
		}
		
		static ResourcesUpdateInfo Pop(List<ResourcesUpdateInfo> history)
		{
			ResourcesUpdateInfo data = history[^1];
			history.RemoveAt(history.Count - 1);
			return data;
		}

		void TrimOldUndo(int toBeAdded)
		{
			// With a limit of 100 and 100 stored, adding one drops the oldest so the count stays
			// at 100.
			while (_undoHistory.Count > 0 && _undoHistory.Count + toBeAdded > MAX_UNDO_HISTORY)
			{
				_undoHistory[0].Release();
				_undoHistory.RemoveAt(0);
			}
		}
	}
}
