using System.Collections;
using Halfling;
using Halfling.Gui.Components.DataBinding;
using Halfling.IO;

namespace Garvetix.Game
{
	/// <summary>
	/// Manages a bunch of save games and caches their information
	/// </summary>
	internal class SavedGameLibrary : IDisposable, IEnumerable<AbsolutePath>, IDataSource<AbsolutePath>
	{
		private readonly FileSystemWatcher _fsw;

		public AbsolutePath Folder { get; }

		public event Action<AbsolutePath>? SaveAdded;

		public event Action<AbsolutePath>? SaveRemoved;

		public int Count => _saves.Count;

		public AbsolutePath this[int index] => _saves[index];

		event EventHandler<DataRangeEventArgs> IDataSource<AbsolutePath>.DataRangeAdding
		{
			add => e_dataRangeAdding += value;
			remove => e_dataRangeAdding -= value;
		}
		private event EventHandler<DataRangeEventArgs>? e_dataRangeAdding;

		event EventHandler<DataRangeEventArgs> IDataSource<AbsolutePath>.DataRangeAdded
		{
			add => e_dataRangeAdded += value;
			remove => e_dataRangeAdded -= value;
		}
		private event EventHandler<DataRangeEventArgs>? e_dataRangeAdded;

		event EventHandler<DataRangeEventArgs> IDataSource<AbsolutePath>.DataRangeUpdating
		{
			add { } // This kind of update is impossible.
			remove { }
		}

		event EventHandler<DataRangeEventArgs> IDataSource<AbsolutePath>.DataRangeUpdated
		{
			add { } // This kind of update is impossible.
			remove { }
		}

		event EventHandler<DataRangeEventArgs> IDataSource<AbsolutePath>.DataRangeRemoving
		{
			add => e_dataRangeRemoving += value;
			remove => e_dataRangeRemoving -= value;
		}
		private event EventHandler<DataRangeEventArgs>? e_dataRangeRemoving;

		event EventHandler<DataRangeEventArgs> IDataSource<AbsolutePath>.DataRangeRemoved
		{
			add => e_dataRangeRemoved += value;
			remove => e_dataRangeRemoved -= value;
		}
		private event EventHandler<DataRangeEventArgs>? e_dataRangeRemoved;

		private readonly List<AbsolutePath> _saves = new List<AbsolutePath>();

		public SavedGameLibrary(AbsolutePath folder)
		{
			if (folder == null) throw new ArgumentNullException(nameof(folder));
			Folder = folder;
			Directory.CreateDirectory(folder);

			// Create a list of saves
			foreach (string fileName in Directory.GetFiles(folder, "*.savedgame"))
			{
				_saves.Add(new AbsolutePath(fileName));
			}

			// Sort them by date
			_saves.Sort(s_comparer);

			// Watch the Saved Games folder and update the list if anything changes, because
			// we want to show information about whichever game we're currently saving to in
			// the correct positions.
			_fsw = new FileSystemWatcher(folder);
			// LastWrite is watched so a resave raises Changed, which re-sorts the save to the
			// front.
			_fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
			_fsw.Filter = "*.savedgame";
			_fsw.Created += OnSaveAdded;
			_fsw.Deleted += OnSaveRemoved;
			_fsw.Renamed += OnSaveRenamed;
			_fsw.Changed += OnSaveChanged;
			_fsw.EnableRaisingEvents = true;
		}

		public void Dispose()
		{
			_fsw.EnableRaisingEvents = false;
			_fsw.Dispose();
		}

		IEnumerator IEnumerable.GetEnumerator()
			=> GetEnumerator();

		public IEnumerator<AbsolutePath> GetEnumerator()
			=> _saves.GetEnumerator();

		private void OnSaveAdded(object sender, FileSystemEventArgs e)
		{
			// Watcher events arrive on a background thread; list edits and data-range events are
			// marshalled to the main thread so bound UI sees them in order.
			App.Director.ExecuteOnMainThread(() =>
			{
				// Look at the file list manually, because we can't guarantee that the filesystem watcher's event handlers
				// will be hit in the right order (e.g., we might get added() then renamed() or removed() before
				// we handle added()

				// Insertion sort
				AbsolutePath newPath = new AbsolutePath(e.FullPath);
				// A path that is already listed (e.g. another file renamed onto it) is taken out first,
				// then re-inserted at the position its current times call for.
				RemoveListed(newPath);
				// BinarySearch relies on the list already being in s_comparer order; a found match
				// means the path is already listed.
				int index = _saves.BinarySearch(newPath, s_comparer);
				if (index >= 0) { throw new Exception($"Already has save '{e.Name}' in list, index {index}."); }
				// A negative result is the complement of the insertion point, so ~index keeps the
				// list sorted.
				index = ~index; // Do the classic ~, which means "You want to insert it at position index."
				// Adding fires before the insert and Added after, with the same index, so
				// listeners can track positions.
				e_dataRangeAdding?.Invoke(this, new DataRangeEventArgs(startIndex: index, count: 1));
				_saves.Insert(index, newPath);
				SaveAdded?.Invoke(newPath);
				e_dataRangeAdded?.Invoke(this, new DataRangeEventArgs(startIndex: index, count: 1));
			});
		}

		private void OnSaveRemoved(object sender, FileSystemEventArgs e)
		{
			App.Director.ExecuteOnMainThread(() => RemoveListed(new AbsolutePath(e.FullPath)));
		}

		private void RemoveListed(AbsolutePath removedPath)
		{
			// Removal searches linearly because the file's times may already have changed, so
			// a binary search by date could miss it.
			int index = _saves.IndexOf(removedPath);
			// A path that is not listed is ignored, so duplicate or late delete events do
			// nothing.
			if (index >= 0)
			{
				e_dataRangeRemoving?.Invoke(this, new DataRangeEventArgs(startIndex: index, count: 1));
				_saves.RemoveAt(index);
				SaveRemoved?.Invoke(removedPath);
				e_dataRangeRemoved?.Invoke(this, new DataRangeEventArgs(startIndex: index, count: 1));
			}
		}

		private void OnSaveRenamed(object sender, RenamedEventArgs e)
		{
			// A rename counts as a removal only if the old name was a save, and as an addition
			// only if the new name is one, so renames into or out of the extension are handled.
			if (e.OldName!.EndsWith(".savedgame", StringComparison.OrdinalIgnoreCase))
				OnSaveRemoved(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(e.OldFullPath), e.OldName));
			if (e.Name!.EndsWith(".savedgame", StringComparison.OrdinalIgnoreCase))
				OnSaveAdded(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(e.FullPath), e.Name));
		}

		private void OnSaveChanged(object sender, FileSystemEventArgs e)
		{
			// To ensure the save list is sorted appropriately, we need to remove and re-add the save if the time has changed
			if (File.GetLastWriteTimeUtc(e.FullPath) > File.GetCreationTimeUtc(e.FullPath))
			{
				// The save was modified and not created
				OnSaveRemoved(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(e.FullPath), e.Name));
				// Removing then re-adding moves the save to the position its new write time calls
				// for.
				OnSaveAdded(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(e.FullPath), e.Name));
			}
		}

		private static int CompareSaves(AbsolutePath path1, AbsolutePath path2)
		{
			// By last modified (descending)
			int result = File.GetLastWriteTime(path2).CompareTo(File.GetLastWriteTime(path1));
			if (result != 0) return result;

			// By last creation time (descending)
			result = File.GetCreationTime(path2).CompareTo(File.GetCreationTime(path1));
			if (result != 0) return result;

			// Alphabetical
			return path1.CompareTo(path2);
		}

		private static readonly IComparer<AbsolutePath> s_comparer = Comparer<AbsolutePath>.Create(CompareSaves);
	}
}
