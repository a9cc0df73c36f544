/*
 * Keeps a live list of Steam Workshop items that hold a fleet, and offers it to the GUI as a data
 * source of virtual sub-folders. When Steam is initialized, the constructor scans the subscribed,
 * installed items whose folder has a fleet.rules file. It then registers callbacks for later
 * installs, subscriptions and unsubscriptions. New items go through ProcessNewFleets, which splits
 * them into batches and queries Steam for each batch asynchronously. On the main thread it then
 * adds a sub-folder titled from the query result. _folders and _foldersByID are added to together
 * and removed from together.
 */
using Halfling;
using Halfling.Gui.Components.DataBinding;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;
using Halfling.IO;
using Steamworks;
using Garvetix.Steamworks;
using Garvetix.Ships;

namespace Garvetix.MainMenu.GUI
{
	using EnumerationEventArgs = DataRangeEventArgs;

	class WorkshopFleetFolders : IDataSource<ShipLibrary.VirtualSubFolder>
	{
		/// <summary>
		/// Backs every IDataSource and IEnumerable member below, so changes made here reach the GUI
		/// through its events.
		/// </summary>
		private readonly ListDataSource<ShipLibrary.VirtualSubFolder> _folders
			= new ListDataSource<ShipLibrary.VirtualSubFolder>(autoDispose: true);
		/// <summary>
		/// Maps each Workshop item ID to its sub-folder; unsubscribe uses it to find the entry to
		/// remove, and ProcessNewFleets uses it to skip IDs already added.
		/// </summary>
		private readonly Dictionary<PublishedFileId_t, ShipLibrary.VirtualSubFolder>
			_foldersByID = new Dictionary<PublishedFileId_t, ShipLibrary.VirtualSubFolder>();

		public WorkshopFleetFolders()
		{
			// Without Steam nothing is scanned and no callbacks are registered, so the source
			// stays empty.
			if (Steam.IsInitialized)
			{
				// 1. Handle items that are already subscribed
				uint count = SteamUGC.GetNumSubscribedItems();
				if (count > 0)
				{
					var dest = new List<(PublishedFileId_t ID, AbsolutePath Folder)>();
					var published = new PublishedFileId_t[(int)count];
					// GetSubscribedItems returns how many IDs it wrote, so count is reassigned and
					// the loop reads only filled slots.
					count = SteamUGC.GetSubscribedItems(published, (uint)published.Length);

					for (int i = 0; i < count; i++)
					{
						var publishedId = published[i];
						var state = (EItemState)SteamUGC.GetItemState(publishedId);
						// Only items that are installed and whose install folder can be read are
						// kept; 10 * 1024 is the capacity given for the returned folder string.
						if (state.HasFlag(EItemState.k_EItemStateInstalled)
							&& SteamUGC.GetItemInstallInfo(publishedId, out _, out var folder, 10 * 1024, out _))
						{
							var folderPath = new AbsolutePath(folder);
							// A folder without fleet.rules at its root is skipped here, so it
							// never reaches the details query.
							if (File.Exists(folderPath / "fleet.rules"))
							{
								dest.Add((publishedId, folderPath));
							}
						}
					}
					ProcessNewFleets(dest);
				}
				// 2. Handle items that are installed later
				Steam.RegisterCallback<ItemInstalled_t>(OnWorkshopItemInstalled);
				// 3. Handle items that are subscribed later (but not installed yet)
				Steam.RegisterCallback<RemoteStoragePublishedFileSubscribed_t>(OnWorkshopItemSubscribed);
				// 4. Handle unsubscribed items
				Steam.RegisterCallback<RemoteStoragePublishedFileUnsubscribed_t>(OnWorkshopItemUnsubscribed);
			}
		}

		#region IDataSource

		/// <summary>
		/// Each event is forwarded to _folders, so subscribers see the adds from ProcessNewFleets
		/// and the removes from the unsubscribe handler.
		/// </summary>
		event EventHandler<EnumerationEventArgs> IDataSource<ShipLibrary.VirtualSubFolder>.DataRangeAdding
		{
			add => _folders.DataRangeAdding += value;
			remove => _folders.DataRangeAdding -= value;
		}
		event EventHandler<EnumerationEventArgs> IDataSource<ShipLibrary.VirtualSubFolder>.DataRangeAdded
		{
			add => _folders.DataRangeAdded += value;
			remove => _folders.DataRangeAdded -= value;
		}
		event EventHandler<EnumerationEventArgs> IDataSource<ShipLibrary.VirtualSubFolder>.DataRangeUpdating
		{
			add => _folders.DataRangeUpdating += value;
			remove => _folders.DataRangeUpdating -= value;
		}
		event EventHandler<EnumerationEventArgs> IDataSource<ShipLibrary.VirtualSubFolder>.DataRangeUpdated
		{
			add => _folders.DataRangeUpdated += value;
			remove => _folders.DataRangeUpdated -= value;
		}
		event EventHandler<EnumerationEventArgs> IDataSource<ShipLibrary.VirtualSubFolder>.DataRangeRemoving
		{
			add => _folders.DataRangeRemoving += value;
			remove => _folders.DataRangeRemoving -= value;
		}
		event EventHandler<EnumerationEventArgs> IDataSource<ShipLibrary.VirtualSubFolder>.DataRangeRemoved
		{
			add => _folders.DataRangeRemoved += value;
			remove => _folders.DataRangeRemoved -= value;
		}

		int IDataSource<ShipLibrary.VirtualSubFolder>.Count => _folders.Count;
		ShipLibrary.VirtualSubFolder IDataSource<ShipLibrary.VirtualSubFolder>.this[int index]
			=> _folders[index];

		#endregion
		#region IEnumerable

		IEnumerator<ShipLibrary.VirtualSubFolder> IEnumerable<ShipLibrary.VirtualSubFolder>.GetEnumerator()
			=> _folders.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => _folders.GetEnumerator();

		#endregion
		#region Event Handlers

		/// <summary>
		/// Installs for other apps are ignored; the folder is read where the callback runs, but the
		/// list changes only inside the main-thread action.
		/// </summary>
		private void OnWorkshopItemInstalled(ItemInstalled_t e)
		{
			string folder;

			if (e.m_unAppID != Steam.AppID)
			{
				return;
			}
			if (!SteamUGC.GetItemInstallInfo(e.m_nPublishedFileId, out _, out folder, 10 * 1024, out _))
			{
				return;
			}

			App.Director.ExecuteOnMainThread(() =>
			{
				var fleets = new List<(PublishedFileId_t ID, AbsolutePath Folder)>
				{
					(e.m_nPublishedFileId, new AbsolutePath(folder))
				};
				ProcessNewFleets(fleets);
			});
		}
		/// <summary>
		/// Acts only if the item is already installed when the subscription arrives; otherwise
		/// nothing is added here.
		/// </summary>
		private void OnWorkshopItemSubscribed(RemoteStoragePublishedFileSubscribed_t e)
		{
			string folder;
			var state = (EItemState)SteamUGC.GetItemState(e.m_nPublishedFileId);
			if (!state.HasFlag(EItemState.k_EItemStateInstalled))
			{
				return;
			}
			if (!SteamUGC.GetItemInstallInfo(e.m_nPublishedFileId, out _, out folder, 10 * 1024, out _))
			{
				return;
			}

			App.Director.ExecuteOnMainThread(() =>
			{
				var fleets = new List<(PublishedFileId_t ID, AbsolutePath Folder)>
				{
					(e.m_nPublishedFileId, new AbsolutePath(folder))
				};
				ProcessNewFleets(fleets);
			});
		}
		private void OnWorkshopItemUnsubscribed(RemoteStoragePublishedFileUnsubscribed_t e)
		{
			if (e.m_nAppID != Steam.AppID)
			{
				return;
			}

			App.Director.ExecuteOnMainThread(() =>
			{
				// Remove with an out value both tests and fetches, so an ID that was never added
				// is ignored.
				if (_foldersByID.Remove(e.m_nPublishedFileId, out var folder))
				{
					_folders.Remove(folder);
				}
			});
		}

		#endregion
		#region Internal implementation

		// Don't want to spam one query for 10k fleets at a time lol
		const int MaxPerQuery = 50;

		/// <summary>
		/// Splits the list into batches of MaxPerQuery; e.g. 120 items give the ranges 0–50, 50–100
		/// and 100–120, each sent as its own query.
		/// </summary>
		private void ProcessNewFleets(List<(PublishedFileId_t ID, AbsolutePath Folder)> fleets)
		{
			for (int start = 0; start < fleets.Count; start += MaxPerQuery)
			{
				ProcessNewFleets(fleets, start, Mathx.Min(start + MaxPerQuery, fleets.Count));
			}
		}

		/// <summary>
		/// Runs as async void, so the batching loop returns before any query completes, and batches
		/// may finish in any order.
		/// </summary>
		private async void ProcessNewFleets(
			List<(PublishedFileId_t ID, AbsolutePath Folder)> fleets, int startIndex, int endIndex)
		{
			// Copies this batch's IDs into an array of endIndex - startIndex slots, so request
			// slot i matches fleets[startIndex + i].
			var ids = new PublishedFileId_t[endIndex - startIndex];
			for (int i = startIndex; i < endIndex; i++)
			{
				ids[i - startIndex] = fleets[i].ID;
			}

			var handle = SteamUGC.CreateQueryUGCDetailsRequest(ids, (uint)ids.Length);
			// A missing or non-matching async result, or a status other than OK, drops the whole
			// batch with nothing added.
			if (await Steam.GetAsyncResult<SteamUGCQueryCompleted_t>(SteamUGC.SendQueryUGCRequest(handle))
				is not SteamUGCQueryCompleted_t result)
				return;
			if (result.m_eResult != EResult.k_EResultOK)
				return;

			App.Director.ExecuteOnMainThread(() =>
			{
				for (int i = 0; i < (int)result.m_unNumResultsReturned; i++)
				{
					var success = SteamUGC.GetQueryUGCResult(handle, (uint)i, out var info);
					// It's a real shame that GetQueryUGCResult doesn't return a PublishedFileId_t when we already
					// know which number we want to get the result for.
					if (!_foldersByID.ContainsKey(info.m_nPublishedFileId))
					{
						// The folder is picked by position in the batch, relying on result i
						// matching the i-th requested ID.
						var folder = fleets[startIndex + i].Folder;
						// The display title is the Workshop item title, and the item ID in text
						// form is the third argument.
						var subFolder = new ShipLibrary.VirtualSubFolder(folder, info.m_rgchTitle,
							info.m_nPublishedFileId.ToString());
						_folders.Add(subFolder);
						_foldersByID.Add(info.m_nPublishedFileId, subFolder);
					}
				}
			});
		}

		#endregion
	}
}
