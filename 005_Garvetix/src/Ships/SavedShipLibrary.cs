using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using Halfling;
using Halfling.Graphics;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Directory = System.IO.Directory;
using File = System.IO.File;
using FileStream = System.IO.FileStream;
using IOException = System.IO.IOException;
using FileMode = System.IO.FileMode;
using FileAccess = System.IO.FileAccess;
using Stream = System.IO.Stream;

namespace Garvetix.Ships
{
	/// <summary>
	///		A collection of saved ships that can be loaded.
	/// </summary>
	internal class SavedShipLibrary : IEnumerable<SavedShipLibrary.SavedShip>, IDataSource<SavedShipLibrary.SavedShip>
	{
		// Constants //

		/// <summary>
		///		The amount of time in milliseconds that must pass after the folder has been scanned
		///		before scanning it again, in the worker thread.
		/// </summary>
		public const int RESCAN_INTERVAL_MILLISECONDS = 1000;

		// Fields //

		private readonly List<SavedShip> _mainThreadSavedShips = new List<SavedShip>();
		/// <summary>
		/// Keyed by absolute file path. It is written only by the scan thread and read by Update,
		/// and both sides take a lock on this dictionary before touching it.
		/// </summary>
		private readonly Dictionary<string, SavedShip> _scanThreadSavedShips = new Dictionary<string, SavedShip>();

		/// <summary>
		///		If true, this library should continue to scan for new
		///		files every so often; otherwise, only scan the library once.
		/// </summary>
		private readonly bool _scanContinuously;

		/// <summary>
		/// Set by the scan thread when an unexpected exception ends its loop, then shown and
		/// cleared by Update on the main thread.
		/// </summary>
		private Exception _exceptionThrownInThread;

		/// <summary>
		/// Holds only the most recent load failure, so if several ships fail between two calls to
		/// Update, only the last of them is reported.
		/// </summary>
		private KeyValuePair<string, Exception>? _shipLoadException;

		/// <summary>
		/// Used by the scan thread alone. A path stays in this set for the life of the library, so
		/// a failed file is not retried even after it is changed.
		/// </summary>
		private readonly HashSet<string> _scanThreadErroredShips = new HashSet<string>();

		// Events //

		/// <summary>
		///		Invoked when a ship is added.
		/// </summary>
		public event Action<SavedShip> ShipAdded;

		/// <summary>
		///		Invoked when a ship is removed.
		/// </summary>
		public event Action<SavedShip> ShipRemoved;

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
		/// Ships are never updated in place; a changed file is handled as a removal followed by an
		/// addition, so these events have no subscribers.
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

		// Properties //

		/// <inheritdoc/>
		public int Count => _mainThreadSavedShips.Count;

		/// <inheritdoc/>
		public SavedShip this[int index] => _mainThreadSavedShips[index];

		/// <summary>
		///		Gets the name of this library.
		/// </summary>
		public string Name { get; }

		/// <summary>
		///		Gets the folder from which this library was created.
		/// </summary>
		public AbsolutePath Folder { get; }

		/// <summary>
		///		Gets whether this library should be shown to a player starting a game in
		///		creative mode.
		/// </summary>
		public bool ShowInCreativeMode { get; }

		public bool AllowLoadSave { get; }

		/// <summary>
		///		Gets whether this library has finished loading the ships on the worker thread.
		/// </summary>
		public bool IsFinishedInitialLoad { get; private set; }

		// Constructors //

		/// <summary>
		///		Creates a new saved ship library.
		/// </summary>
		/// <param name="name">
		///		<para>A <see cref="string"/> containing the name of the library.</para>
		/// </param>
		/// <param name="folder">
		///		<para>The folder containing the *.ship.png files for each saved ship.</para>
		/// </param>
		/// <param name="showInCreativeMode">
		///		<para>If true, this library should be shown to a player starting a game in
		///		creative mode; otherwise, false.</para>
		/// </param>
		/// <param name="allowLoadSave">
		///		If true, this library allows loading and saving; otherwise, false.
		///	</param>
		/// <param name="scanContinuously">
		///		<para>If true, this library should continue to scan for new
		///		files every so often; otherwise, only scan the library once.</para>
		/// </param>
		/// <exception cref="ArgumentNullException">
		///		<paramref name="name"/> is null.
		///		-or-
		///		<paramref name="folder"/> is null.
		/// </exception>
		public SavedShipLibrary(
			string name,
			Path folder,
			bool showInCreativeMode,
			bool allowLoadSave,
			bool scanContinuously)
		{
			if (name == null)
			{
				throw new ArgumentNullException(nameof(name));
			}

			if (folder == null)
			{
				throw new ArgumentNullException(nameof(folder));
			}

			this.Name = name;
			this.Folder = folder.AbsolutePath;
			this.ShowInCreativeMode = showInCreativeMode;
			this.AllowLoadSave = allowLoadSave;
			this._scanContinuously = scanContinuously;

			Directory.CreateDirectory(this.Folder);

			// As a background thread, the scan does not keep the process alive on exit.
			var thread = new Thread(ScanForUpdatesThread)
			{
				IsBackground
					= true
			};

			thread.Start();

			// Aborting the thread on exit stops any scan in progress. Join then waits for it to
			// finish, so the folder is not read while the app is shutting down.
			GameApp.Instance.Exiting += (_, args) =>
			{
				thread.Abort();
				thread.Join();
			};
		}

		// Methods //

		/// <summary>
		///		Updates the collection of ships added or removed, making sure to raise the
		///		<see cref="ShipAdded"/> and <see cref="ShipRemoved"/> events using the calling
		///		thread.
		/// </summary>
		public void Update()
		{
			// Find any deleted ships.
			lock (_scanThreadSavedShips)
			{
				List<SavedShip> shipsToRemove = null;

				// A ship counts as removed when its path is gone or its write time differs from
				// the scan copy. In the second case the new copy is added again further down, in
				// the same call.
				foreach (var ship in _mainThreadSavedShips)
				{
					if (!_scanThreadSavedShips.TryGetValue(ship.Filename, out var readerShip)
						|| ship.ModifiedDate != readerShip.ModifiedDate)
					{
						shipsToRemove ??= new List<SavedShip>();
						shipsToRemove.Add(ship);
					}
				}

				if (shipsToRemove != null)
				{
					foreach (var ship in shipsToRemove)
					{
						// BinarySearch needs _mainThreadSavedShips kept sorted by Filename. Every
						// insert below keeps that order.
						var index = _mainThreadSavedShips.BinarySearch(ship);

						e_dataRangeRemoving?.Invoke(
							this,
							new DataRangeEventArgs(index, 1));

						_mainThreadSavedShips.RemoveAt(index);

						ShipRemoved?.Invoke(ship);
						// Disposed after ShipRemoved, so handlers can still use the icons and
						// prototype while the event runs.
						ship.Dispose();

						e_dataRangeRemoved?.Invoke(
							this,
							new DataRangeEventArgs(index, 1));
					}
				}

				// Find any added ships.
				foreach (var ship in _scanThreadSavedShips.Values)
				{
					// A negative result is the bitwise complement of the insertion point. For
					// example, -3 means insert at index 2.
					var index = _mainThreadSavedShips.BinarySearch(ship);
					if (index < 0)
					{
						index = ~index;

						e_dataRangeAdding?.Invoke(this, new DataRangeEventArgs(index, 1));

						_mainThreadSavedShips.Insert(index, ship);
						ShipAdded?.Invoke(ship);

						e_dataRangeAdded?.Invoke(
							this,
							new DataRangeEventArgs(index, 1));
					}
				}
			}

			// Report on any errors that occured while loading ships.
			if (_shipLoadException != null)
			{
				Logger.LogError(
					$"Exception thrown while loading ship \"{_shipLoadException.Value.Key}\": "
					+ _shipLoadException.Value.Value);

				Metrics.OnLoadShipError(
					_shipLoadException.Value.Key,
					_shipLoadException.Value.Value);

				_shipLoadException = null;
			}

			// Report any exception thrown in the scan thread.
			if (_exceptionThrownInThread != null)
			{
				ExceptionDialog.Show(_exceptionThrownInThread);
				_exceptionThrownInThread = null;
			}
		}

		/// <inheritdoc/>
		public IEnumerator<SavedShip> GetEnumerator()
			=> _mainThreadSavedShips.GetEnumerator();

		/// <inheritdoc/>
		IEnumerator IEnumerable.GetEnumerator()
			=> GetEnumerator();

		public static SavedShip GetSavedShip(string filename)
		{
			foreach (var library in GameApp.Assets.SavedShipsLibraries)
			{
				foreach (var savedShip in library)
				{
					if (savedShip.Filename == filename)
					{
						return savedShip;
					}
				}
			}

			return null;
		}

		private void ScanForUpdatesThread()
		{
			try
			{
				while (true)
				{
					// The pattern is passed to Directory.GetFiles, whose matching rules decide
					// which files are picked up.
					foreach (var filepath in Directory.GetFiles(this.Folder, "*.ship.png"))
					{
						// Skip files that already failed to load.
						if (_scanThreadErroredShips.Contains(filepath))
						{
							continue;
						}

						SavedShip ship;

						lock (_scanThreadSavedShips)
						{
							_scanThreadSavedShips.TryGetValue(filepath, out ship);
						}

						// Only need to worry about updating the ship if it wasn't already loaded up until now
						// or the modified time has changed since we last loaded.
						if (ship == null
							|| File.GetLastWriteTimeUtc(filepath) != ship.ModifiedDate)
						{
							// TryOpenFile returns null when the file is locked. The file is then
							// skipped and tried again on the next pass.
							using (var stream = TryOpenFile(filepath))
							{
								if (stream != null)
								{
									try
									{
										ship = new SavedShip(filepath, stream);
									}
									catch (Exception ex)
									{
										// Exception while attempting to create the ship.
										// Record it for reporting and don't try this file again.
										_shipLoadException = new KeyValuePair<string, Exception>(
											Ship.GetNameFromFilename(filepath),
											ex);

										_scanThreadErroredShips.Add(filepath);
										// This continue jumps to the next file; the using block
										// still disposes the stream.
										continue;
									}

									// We read a new ship from the file, so update the entry.
									lock (_scanThreadSavedShips)
									{
										_scanThreadSavedShips[filepath] = ship;
									}
								}
							}

						}
					}

					// Find any ships that have been deleted without notifying us
					lock (_scanThreadSavedShips)
					{
						List<string> deletedShips = null;

						// Entries are gathered into a list first and removed afterward, because
						// changing a Dictionary while enumerating its keys throws an exception.
						foreach (var ship in _scanThreadSavedShips.Keys)
						{
							if (!File.Exists(ship))
							{
								deletedShips ??= new List<string>();
								deletedShips.Add(ship);
							}
						}

						if (deletedShips != null)
						{
							foreach (var ship in deletedShips)
							{
								_scanThreadSavedShips.Remove(ship);
							}
						}
					}

					// Set after the first full pass, including the deletion sweep, is complete.
					IsFinishedInitialLoad = true;

					if (!this._scanContinuously)
					{
						break;
					}

					Thread.Sleep(RESCAN_INTERVAL_MILLISECONDS);
				}
			}
			catch (ThreadAbortException)
			{
				// The program is shutting down.
				throw;
			}
			catch (Exception e)
			{
				// Any other exception stops scanning for good; Update reports it once.
				_exceptionThrownInThread = e;
			}
		}

		/// <summary>
		///		Attempts to open the file at the specified <paramref name="filepath"/>.
		/// </summary>
		/// <param name="filepath">
		///		<para>A <see cref="string"/> containing the path of the file to open.</para>
		/// </param>
		/// <returns>
		///		<para>A <see cref="Stream"/> that can read the file, or null if the file was
		///		opened by some other process.</para>
		/// </returns>
		private static Stream TryOpenFile(string filepath)
		{
			try
			{
				// Opened for reading with the default share mode, so a writer that still holds the
				// file causes an IOException here.
				return new FileStream(filepath, FileMode.Open, FileAccess.Read);
			}
			catch (IOException)
			{
				return null;
			}
		}

		/// <summary>
		///		Contains information about a saved ship.
		/// </summary>
		public class SavedShip : IDisposable, IComparable<SavedShip>
		{
			/// <summary>
			///		Gets a <see cref="string"/> containing an absolute path to the file of the
			///		saved ship.
			/// </summary>
			public string Filename { get; }

			/// <summary>
			///		Gets a <see cref="DateTime"/> representing the last time that the file
			///		was modified.
			/// </summary>
			public DateTime ModifiedDate { get; }

			/// <summary>
			///		Gets the name of this ship.
			/// </summary>
			public string ShipName { get; }

			/// <summary>
			///		Gets the actual loaded ship, to use a prototype for when it
			///		is time to load the ship.
			/// </summary>
			public Ship Prototype { get; }

			/// <summary>
			///		Gets the icon for this ship, scaled to 64x64.
			/// </summary>
			public Texture Icon64x64 { get; }

			/// <summary>
			///		Gets the icon for this ship, scaled to 128x128.
			/// </summary>
			public Texture Icon128x128 { get; }

			/// <summary>
			///		Initializes a new instance of the <see cref="SavedShip"/> class.
			/// </summary>
			/// <param name="filename">
			///		The absolute path to the file that defined this saved ship.
			/// </param>
			/// <param name="stream">
			///		The <see cref="Stream"/> that can be used to load this file.
			/// </param>
			/// <exception cref="ArgumentNullException">
			///		<paramref name="filename"/> is null.
			/// </exception>
			/// <exception cref="InvalidOperationException">
			///		<paramref name="filename"/> refers to a non-existant file.
			/// </exception>
			public SavedShip(string filename, Stream stream)
			{
				if (filename == null)
				{
					throw new ArgumentNullException(nameof(filename));
				}

				if (!File.Exists(filename))
				{
					throw new InvalidOperationException(
						$"There is no ship save file that exists at path '{filename}'.");
				}

				this.Filename = filename;
				// The modified date is taken from the file system rather than the stream. It must
				// match the value that ScanForUpdatesThread compares against.
				this.ModifiedDate = File.GetLastWriteTimeUtc(filename);
				this.ShipName = Ship.GetNameFromFilename(filename);
				var name = Ship.GetNameFromFilename(this.Filename);
				this.Prototype = new Ship(ShipRules.Player, name, 0);

				using (var bmp = new Bitmap(stream))
				{
					// The Bitmap is disposed after the prototype and both icons have been built
					// from it.
					this.Prototype.Load(bmp, true, true, false, true, false, false);

					this.Icon64x64 = CreateIcon(bmp, 64, 64);
					this.Icon128x128 = CreateIcon(bmp, 128, 128);
				}
			}

			/// <inheritdoc/>
			public void Dispose()
			{
				this.Prototype.Dispose();
				this.Icon64x64.Dispose();
				this.Icon128x128.Dispose();
			}

			/// <inheritdoc/>
			public int CompareTo(SavedShip other)
			{
				if (other == null)
				{
					throw new ArgumentNullException(nameof(other));
				}

				// Comparing with the current culture means the sort order, and so the BinarySearch
				// results, depend on the culture active at the time.
				return string.Compare(
					this.Filename,
					other.Filename,
					StringComparison.CurrentCulture);
			}

			/// <summary>
			///		Creates an icon for the ship with the specified <paramref name="width"/> and
			///		<paramref name="height"/>.
			/// </summary>
			/// <param name="bmp">
			///		The <see cref="Bitmap"/> to use to create an icon.
			/// </param>
			/// <param name="width">
			///		The width of the icon.
			/// </param>
			/// <param name="height">
			///		The height of the icon.
			/// </param>
			/// <returns>
			///		The created <see cref="Texture"/>.
			/// </returns>
			private static Texture CreateIcon(Bitmap bmp, int width, int height)
			{
				// Format32bppArgb keeps the alpha channel in the scaled icon.
				using (var scaled = new Bitmap(width, height, PixelFormat.Format32bppArgb))
				{
					using (var g = System.Drawing.Graphics.FromImage(scaled))
					{
						g.DrawImage(bmp, 0, 0, width, height);
					}

					return App.Graphics.Textures.Create(
						scaled,
						TextureSampleMode.Linear,
						TextureUVMode.Clamp);
				}
			}
		}
	}
}
