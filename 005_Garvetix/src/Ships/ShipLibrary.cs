/*
 * Keeps a sorted, live list of the *.ship.png files in one folder. The constructor creates the
 * folder, loads and sorts the files it finds, then starts a FileSystemWatcher whose callbacks
 * queue their work onto the main thread. There the list is changed, and ShipAdded or ShipRemoved
 * is raised inside the matching data-source range events. Renames and edits become a removal plus
 * an addition. Params describes a library's title, folder and flags, with three static instances
 * gathered in Libraries, and Dispose stops the watcher.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Garvetix.Localization;
using Halfling;
using static Halfling.App;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.IO;

namespace Garvetix.Ships
{
	class ShipLibrary : IDisposable, IEnumerable<SavedShip>, IDataSource<SavedShip>
	{
		public class Params
		{
			public ITextProvider Name { get; }
			public ITextProvider Tooltip { get; }
			public AbsolutePath Folder { get; }

			public bool ShowInLibrary { get; }
			public bool AllowModifications { get; }
			public bool UsesCloud { get; }

			/// <summary>
			/// Tooltip may be null, as ForSubFolder passes it; name and folder may not, and the
			/// folder is stored as its absolute path.
			/// </summary>
			public Params(ITextProvider name, ITextProvider tooltip, FilePath folder, bool showInLibrary, bool allowModifications, bool usesCloud)
			{
				if (name == null) throw new ArgumentNullException(nameof(name));
				if (folder == default) throw new ArgumentNullException(nameof(folder));
				Name = name;
				Tooltip = tooltip;
				Folder = folder.AbsolutePath;
				ShowInLibrary = showInLibrary;
				AllowModifications = allowModifications;
				UsesCloud = usesCloud;
			}


			/// <summary>
			/// A sub-library titled with the folder's Filename and no tooltip, keeping this
			/// library's display, modification and cloud flags.
			/// </summary>
			public Params ForSubFolder(AbsolutePath folder)
				=> new(new SimpleTextProvider(folder.Filename), null, folder, ShowInLibrary, AllowModifications, UsesCloud);
		}
		public static readonly Params SavedShips = new(
			Strings.KeyString("ShipLibraries/Saved"),
			Strings.KeyString("ShipLibraries/SavedTip"),
			Paths.SavedShipsFolder.AbsolutePath,
			showInLibrary: true, allowModifications: true,
			usesCloud: true
		);
		public static readonly Params LostShips = new(
			Strings.KeyString("ShipLibraries/Lost"),
			Strings.KeyString("ShipLibraries/LostTip"),
			Paths.LostShipsFolder.AbsolutePath,
			showInLibrary: true, allowModifications: true,
			usesCloud: false
		);
		/// <summary>
		/// Modifiable only if developer mode is on when this static field is initialized.
		/// </summary>
		public static readonly Params BuiltIn = new(
			Strings.KeyString("ShipLibraries/BuiltIn"),
			Strings.KeyString("ShipLibraries/BuiltInTip"),
			GameApp.Rules.BuiltInShipsFolder,
			showInLibrary: true, allowModifications: GameApp.IsDeveloperMode,
			usesCloud: false
		);

		
		public static readonly List<Params> Libraries = new() {SavedShips, LostShips, BuiltIn};


		public int Count => _ships.Count;
		public SavedShip this[int index] => _ships[index];

		public Params Parameters { get; }


		readonly List<SavedShip> _ships = new();
		readonly FileSystemWatcher _fsw;


		public ShipLibrary(Params parameters)
		{
			if (parameters == null) throw new ArgumentNullException(nameof(parameters));

			Parameters = parameters;

			Directory.CreateDirectory(parameters.Folder);
			// The initial list is sorted after loading; later inserts binary-search this
			// list, which assumes it is sorted.
			foreach (string filename in Directory.GetFiles(parameters.Folder, "*.ship.png"))
				_ships.Add(new SavedShip(new AbsolutePath(filename)));
			_ships.Sort();

			_fsw = new FileSystemWatcher(parameters.Folder);
			// FileName covers creations, deletions and renames; LastWrite makes edits raise
			// Changed.
			_fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
			_fsw.Filter = "*.ship.png";
			_fsw.Created += OnShipAdded;
			_fsw.Deleted += OnShipRemoved;
			_fsw.Renamed += OnShipRenamed;
			_fsw.Changed += OnShipChanged;
			_fsw.EnableRaisingEvents = true;
		}

		public void Dispose()
		{
			_fsw.EnableRaisingEvents = false;
			_fsw.Dispose();
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		public IEnumerator<SavedShip> GetEnumerator() => _ships.GetEnumerator();


		public event Action<SavedShip> ShipAdded, ShipRemoved;
		
		event EventHandler<DataRangeEventArgs> IDataSource<SavedShip>.DataRangeAdding
		{
			add => e_dataRangeAdding += value;
			remove => e_dataRangeAdding -= value;
		}

		event EventHandler<DataRangeEventArgs> e_dataRangeAdding;

		event EventHandler<DataRangeEventArgs> IDataSource<SavedShip>.DataRangeAdded
		{
			add => e_dataRangeAdded += value;
			remove => e_dataRangeAdded -= value;
		}

		event EventHandler<DataRangeEventArgs> e_dataRangeAdded;

		/// <summary>
		/// Handlers for in-place updates are accepted and dropped, because an edited file is
		/// reported as a removal and an addition instead.
		/// </summary>
		event EventHandler<DataRangeEventArgs> IDataSource<SavedShip>.DataRangeUpdating
		{
			add { }
			remove { }
		}

		event EventHandler<DataRangeEventArgs> IDataSource<SavedShip>.DataRangeUpdated
		{
			add { }
			remove { }
		}

		event EventHandler<DataRangeEventArgs> IDataSource<SavedShip>.DataRangeRemoving
		{
			add => e_dataRangeRemoving += value;
			remove => e_dataRangeRemoving -= value;
		}

		event EventHandler<DataRangeEventArgs> e_dataRangeRemoving;

		event EventHandler<DataRangeEventArgs> IDataSource<SavedShip>.DataRangeRemoved
		{
			add => e_dataRangeRemoved += value;
			remove => e_dataRangeRemoved -= value;
		}

		event EventHandler<DataRangeEventArgs> e_dataRangeRemoved;



		void OnShipAdded(object sender, FileSystemEventArgs e)
			=> App.Director.ExecuteOnMainThread(() =>
			{
				// The work runs later on the main thread, and the file may be gone by then, in
				// which case nothing is added.
				if (!File.Exists(e.FullPath)) return;
				
				var ship = new SavedShip(new AbsolutePath(e.FullPath));
				// A non-negative result means an equal entry is already listed. Otherwise ~i is
				// the insert point: in [A, C], adding B returns -2, and ~(-2) = 1.
				int i = _ships.BinarySearch(ship);
				// If conflict, nothing should happen
				if (i < 0)
				{
					i = ~i;
					// Adding is raised before the insert and Added after it, both with the index
					// and count 1, so bound views see both states.
					e_dataRangeAdding?.Invoke(this, new DataRangeEventArgs(i, 1));
					_ships.Insert(i, ship);
					ShipAdded?.Invoke(ship);
					e_dataRangeAdded?.Invoke(this, new DataRangeEventArgs(i, 1));
				}
			});

		void OnShipRemoved(object sender, FileSystemEventArgs e)
			=> App.Director.ExecuteOnMainThread(() =>
			{
				var path = new AbsolutePath(e.FullPath);
				// Found by path with a linear scan; -1 when no listed ship has that path, and then
				// nothing is raised.
				int index = _ships.FindIndex(ss => ss.FilePath == path);
				if (index >= 0)
				{
					e_dataRangeRemoving?.Invoke(this, new DataRangeEventArgs(index, 1));
					 SavedShip ship = _ships[index];
					_ships.RemoveAt(index);
					ShipRemoved?.Invoke(ship);
					e_dataRangeRemoved?.Invoke(this, new DataRangeEventArgs(index, 1));
				}
			});

		void OnShipRenamed(object sender, RenamedEventArgs e)
		{
			// The old and new names are checked separately, case-insensitively, so renaming into
			// or out of the pattern only adds or only removes.
			if (e.OldName.EndsWith(".ship.png", StringComparison.OrdinalIgnoreCase))
				OnShipRemoved(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(e.OldFullPath), e.OldName));
			if (e.Name.EndsWith(".ship.png", StringComparison.OrdinalIgnoreCase))
				OnShipAdded(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(e.FullPath), e.Name));
		}
		
		void OnShipChanged(object sender, FileSystemEventArgs e)
		{
			// Only writes later than the file's creation count; the ship is then queued for
			// removal and re-adding, so a fresh SavedShip is built from the file.
			if (File.GetLastWriteTimeUtc(e.FullPath) > File.GetCreationTimeUtc(e.FullPath))
			{
				OnShipRemoved(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(e.FullPath), e.Name));
				OnShipAdded(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(e.FullPath), e.Name));
			}
		}
	}
}
