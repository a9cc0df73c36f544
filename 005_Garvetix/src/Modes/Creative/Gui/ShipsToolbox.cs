/*
 * Shows the ships saved in one chosen library folder as icon tiles that the user can filter, sort,
 * delete, rename and pick for placement. Selecting a folder creates a ShipLibrary, a
 * ShipMetricsCache and a one-worker task queue, then sends each ship through OnShipAdded.
 * OnShipAdded loads the ship's stats on that queue, inserts its tile at its sorted position, and
 * later loads its icon on the same queue. Deselecting the folder removes the tiles and disposes
 * those three objects, saving the cache first. _shipWidgets is checked after every await so that
 * results for a removed or replaced tile are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Ships;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Dialogs;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Performance;
using Halfling.Pooling;
using Microsoft.VisualBasic.FileIO;

namespace Garvetix.Modes.Creative.Gui
{
	internal class ShipsToolbox : WindowBox<ImageListItem>, IDisposable
	{
		private readonly GameRoot _game;
		private readonly DropList<ShipFolderItem> _folders;
		private readonly DropList _sortMode;
		private readonly DataBinder<SelectableButton, ShipSortMode> _sortModeBinder;
		private readonly TextEditField _filter;
		private ShipLibrary _curLibrary;
		private ShipMetricsCache _curCache;
		private ThreadedTaskQueue _taskQueue;
		/// <summary>
		/// Maps each ship to the tile created for it. The entry is added before the first await, so
		/// the checks after each await can tell whether the tile is still current.
		/// </summary>
		private readonly Dictionary<SavedShip, ImageListItem> _shipWidgets = new Dictionary<SavedShip, ImageListItem>();

		/// <summary>
		/// Holds each ship's author for the search filter. Entries are weakly keyed, so they do not
		/// keep a ship alive, and the table is static, so it is shared by every toolbox.
		/// </summary>
		private static readonly ConditionalWeakTable<SavedShip, string> s_authors = new ConditionalWeakTable<SavedShip, string>();
		/// <summary>
		/// Holds cost and crew for the sort comparers. They index this map directly, so every tile
		/// in Children needs an entry here.
		/// </summary>
		private readonly Dictionary<SavedShip, (int cost, int crew)> _shipStats = new Dictionary<SavedShip, (int cost, int crew)>();

		public ShipsToolbox(GameRoot game)
		{
			if (game == null)
			{
				throw new ArgumentNullException(nameof(game));
			}
			_game = game;
			TitleTextProvider = Strings.KeyString("CreativeMode/ShipLibrary");
			BoundsProvider = game.Gui.RootWidget;
			// Tiles wrap left to right from the top-left corner, with 10 units of border and gap.
			Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
			Children.BorderPadding = new Borders(10.0f);
			Children.WidgetPadding = new Halfling.Geometry.Vector2(10.0f, 10.0f);

			MenuCategory menu = new MenuCategory(WidgetRules.Instance.HamburgerMenu);
			menu.DockMode = DockMode.Left;
			TitleBox.DockedChildren.Add(menu);
			// Opens the selected library folder in the system shell; any failure is shown in a
			// dialog instead of being thrown.
			menu.AddItem(Strings.KeyString("ShipLibrary/OpenFolder"), null, delegate (object sender, EventArgs e)
			{
				try
				{
					Util.ShellExecute(_folders.SelectedWidget.LibraryParams.Folder);
				}
				catch (Exception ex)
				{
					OneButtonDialog.Show(ex.Message, null);
				}
			});
			menu.AddItem(Strings.KeyString("ShipLibrary/Organize"), null, delegate (object sender, EventArgs e)
			{
				ShipLibraryDialog.Show(ShipDialogMode.Organize, null, 0, int.MaxValue);
			});

			_folders = new DropList<ShipFolderItem>();
			_folders.DockMode = DockMode.Top;
			_folders.ListBox.SelectionManager.WidgetSelected += OnFolderSelected;
			_folders.ListBox.SelectionManager.WidgetDeselected += OnFolderDeselected;
			// The folder list, sort list and search field are inserted at docked slots 1, 2 and 3,
			// so they stack in that order.
			DockedChildren.Insert(1, _folders);

			_sortMode = new DropList();
			_sortMode.DockMode = DockMode.Top;
			_sortMode.ToolTips.TextProvider = Strings.KeyString("ShipLibrary/SortTip");
			// One list item per ShipSortMode value, with text keys built from the enum name. For
			// example, CostLow gives "ShipLibrary/SortMode/CostLow" and
			// "ShipLibrary/SortMode/CostLowTip".
			_sortModeBinder = _sortMode.ListBox.Children.BindToData(
				(ShipSortMode[]) Enum.GetValues(typeof(ShipSortMode)),
				delegate (ShipSortMode ssm)
				{
					ListItem listItem = new ListItem();
					listItem.TextProvider = Strings.KeyString("ShipLibrary/SortMode/" + ssm);
					listItem.ToolTips.TextProvider = Strings.KeyString("ShipLibrary/SortMode/" + ssm + "Tip");
					return listItem;
				});
			// Name is selected before the selection handler below is attached, so this first
			// choice does not trigger a sort.
			_sortMode.SelectedWidget = _sortModeBinder.GetWidgetForData(ShipSortMode.Name);
			DockedChildren.Insert(2, _sortMode);
			// Picking another mode re-sorts the tiles already shown; tiles added later find their
			// place through GetInsertIndexForSort.
			_sortMode.ListBox.SelectionManager.WidgetSelected += delegate(object _, WidgetEventArgs _)
			{
				Children.Sort(GetSortFunction());
			};

			_filter = new TextSearchField();
			_filter.DockMode = DockMode.Top;
			_filter.ToolTips.TextProvider = Strings.KeyString("ShipLibrary/SearchTip");
			_filter.BlockOtherInputWhileFocused = true;
			_filter.TextChanged += OnFilterTextChanged;
			DockedChildren.Insert(3, _filter);

			// Only libraries flagged ShowInLibrary are listed. A failed directory creation is only
			// logged, and the folder is listed only if it exists afterwards.
			foreach (ShipLibrary.Params param in ShipLibrary.Libraries)
			{
				if (!param.ShowInLibrary)
				{
					continue;
				}
				try
				{
					Directory.CreateDirectory(param.Folder);
				}
				catch (Exception ex)
				{
					Logger.Log(ex.ToString());
				}
				if (Directory.Exists(param.Folder))
				{
					_folders.AddChild(new ShipFolderItem(param, true));
				}
			}
			Activated += OnActivated;
			WidgetRules.AddDialogTweens(this, null);
		}

		public void Dispose()
		{
			foreach (ShipFolderItem folderWidget in _folders.ListBox.Children)
			{
				folderWidget.Dispose();
			}
			foreach (ImageListItem widget in Children)
			{
				widget.ImageSprite.Texture?.Dispose();
			}
			_taskQueue?.Dispose(false);
			_curLibrary?.Dispose();
			_curCache?.SaveCacheFile();
		}

		private void OnActivated(object sender, EventArgs e)
		{
			// Selects the first folder on activation when none is selected, which fires
			// OnFolderSelected and fills the box; later activations keep the current choice.
			if (_folders.SelectedWidget == null)
			{
				_folders.ListBox.Children[0].IsSelected = true;
			}
		}

		private void OnFolderSelected(object sender, WidgetEventArgs e)
		{
			_curLibrary = new ShipLibrary(_folders.SelectedWidget.LibraryParams);
			_curLibrary.ShipAdded += OnShipAdded;
			_curLibrary.ShipRemoved += OnShipRemoved;
			_curCache = new ShipMetricsCache(_curLibrary.Parameters.Folder);
			// A single worker means ship info and icons load one job at a time, in the order they
			// were queued.
			_taskQueue = new ThreadedTaskQueue(1, ThreadPriority.Normal);
			// Ships already in the folder go through the same path as ships announced later by
			// ShipAdded.
			foreach (SavedShip ss in _curLibrary)
			{
				OnShipAdded(ss);
			}
		}

		private async void OnShipAdded(SavedShip ss)
		{
			SavedShip savedShip = ss;
			ImageListItem ili = new ImageListItem(WidgetRules.Instance.ToolButton);
			// Registered before the first await, so OnShipRemoved can find the entry while loading
			// is still in progress.
			_shipWidgets.Add(savedShip, ili);
			int cost = 0;
			int crew = 0;
			string author = null;
			string description = null;
			try
			{
				// The cache lookup runs on the worker thread; its out values land in the locals
				// above through the closure.
				await _taskQueue.Run((ThreadedTaskQueue ttq) => _curCache.GetShipInfo(savedShip.FilePath.Filename, out cost, out crew, out author, out description));
			}
			catch (Exception)
			{
				// A failed or cancelled lookup leaves the tile out of Children, although its
				// _shipWidgets entry stays.
				return;
			}
			// Stops if the ship was removed meanwhile, or if it was re-added and now has a
			// different tile.
			if (!_shipWidgets.TryGetValue(savedShip, out var state) || ili != state)
			{
				return;
			}
			s_authors.AddOrUpdate(savedShip, author);
			ili.UserData = savedShip;
			ili.SelfActive = ShipMatchesFilter(savedShip.ShipName, author);
			ili.StateNormalNineSlice.Flags = NineSliceFlags.All;
			ili.StateHighlightedNineSlice.Flags = NineSliceFlags.All;
			ili.StatePressedNineSlice.Flags = NineSliceFlags.All;
			ili.StateDisabledNineSlice.Flags = NineSliceFlags.All;
			ili.SelectedNineSlice.Flags = NineSliceFlags.All;
			ImageListItem imageListItem = ili;
			Halfling.Geometry.IntVector2 size = new Halfling.Geometry.IntVector2(66, 66);
			imageListItem.Size = size;
			ili.ImageRectController.InnerRectMode = InnerRectMode.KeepAspectFit;
			// Tiles use the game's state selection manager, so selecting one activates the
			// placement state registered for it below.
			ili.SelectionController.SelectionManager = _game.Gui.StateSelectionManager;
			ili.SelectionController.DeselectWhenDeactivated = true;
			ili.SelectionController.EnableDeselect = true;
			ili.ClickController.ClickMode = ClickMode.Immediate;
			// The tooltip shows the name in bold, then a cost and crew line, then description and
			// author blocks only when they are not blank. Every piece of user text is XML-escaped.
			using (TempStringBuilder.Alloc(out var sb))
			{
				sb.Append($"<b>{savedShip.ShipName.EscapeForXml()}</b>");
				sb.Append($"\n{cost.ToXmlMoneyString()}, {Strings.FormatText("CreativeMode/SavedShips/CrewCountFmt", crew)}");
				if (!string.IsNullOrWhiteSpace(description))
				{
					sb.Append("\n\n" + Strings.FormatText("ShipLibrary/DescriptionFmt", description.EscapeForXml()));
				}
				if (!string.IsNullOrWhiteSpace(author))
				{
					sb.Append("\n\n" + Strings.FormatText("ShipLibrary/AuthorFmt", author.EscapeForXml()));
				}
				ili.ToolTips.Text = sb.ToString();
				// The delete and rename menu is offered only when the library allows
				// modifications.
				if (_curLibrary.Parameters.AllowModifications)
				{
					ili.ConfigureAltClick(Inputs.General.UIAltClick, delegate
					{
						ili.IsSelected = true;
						ContextMenu contextMenu = new ContextMenu();
						contextMenu.AddItem(Strings.KeyString("ShipLibrary/DeleteShip"), null, async delegate
						{
							// Holding the SuppressConfirmation input skips the confirmation
							// dialog.
							if ((bool)Inputs.General.SuppressConfirmation || (await TwoButtonDialog.Show(Strings.FormatText("ShipLibrary/ConfirmDeleteShipFmt", savedShip.ShipName.EscapeForXml()), null) == TwoButtonDialog.DialogResponse.Yes))
							{
								try
								{
									FileSystem.DeleteFile(savedShip.FilePath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
									// Once no "*.ship.png" files remain in the folder, the
									// folder's ships.cache file is deleted too.
									if (Directory.GetFiles(savedShip.FilePath.Directory, "*.ship.png").Length == 0 && File.Exists(savedShip.FilePath.Directory / "ships.cache"))
									{
										File.Delete(savedShip.FilePath.Directory / "ships.cache");
									}
								}
								catch (Exception ex)
								{
									OneButtonDialog.Show(ex.Message.EscapeForXml(), null);
									return;
								}
								// This only hides the tile; its map entry and stats stay until
								// OnShipRemoved runs for this ship.
								ili.SelfActive = false;
							}
						});
						contextMenu.AddItem(Strings.KeyString("ShipLibrary/RenameShip"), null, async delegate
						{
							// The validator accepts a name only if name + ".ship.png" is a valid
							// file name. A null result means the dialog was cancelled. For
							// example, "Frigate" moves the file to "<folder>/Frigate.ship.png".
							string text = await TwoButtonTextEntryDialog.Show(Strings.GetText("ShipLibrary/RenameShipMsg"), savedShip.ShipName, null, null, (string str) => Halfling.IO.FilePath.IsValidFileName(str + ".ship.png"));
							if (text != null)
							{
								string path = Path.Combine(savedShip.FilePath.Directory, text) + ".ship.png";
								try
								{
									File.Move(savedShip.FilePath, path);
								}
								catch (Exception ex)
								{
									OneButtonDialog.Show(ex.Message.EscapeForXml(), null);
								}
							}
						});
						contextMenu.ShowNearCursor(Root);
					}, WidgetRules.Instance.RightClickCursor, false);
				}
				// One placement state per tile. It is registered while the tile has a parent and
				// unregistered when the tile is unparented.
				PlaceSavedShipState shipPlacer = new PlaceSavedShipState(_game, savedShip);
				ili.Parented += delegate
				{
					_game.Gui.SelectionStates.Add(ili, shipPlacer);
				};
				ili.Unparented += delegate
				{
					_game.Gui.SelectionStates.Remove(ili);
				};
				ili.Selected += delegate
				{
					// While the build toolbox is active, selecting a tile loads the ship into
					// paste mode and deselects the tile.
					if (_game.Gui.ShipGui.BuildToolbox.IsActive)
					{
						ili.IsSelected = false;
						_game.Gui.ShipGui.BuildToolbox.LoadFileIntoPasteMode(savedShip.FilePath);
					}
				};
				// Stats are stored before the insert because the comparer reads _shipStats for the
				// new tile as well.
				_shipStats.Add(savedShip, (cost, crew));
				Children.Insert(GetInsertIndexForSort(), ili);
			}
			Texture icon = null;
			try
			{
				// The icon load is a second job, so it queues behind the info lookups already
				// waiting for other ships.
				await _taskQueue.Run((ThreadedTaskQueue ttq) =>
				{
					icon = LoadIcon(ttq, savedShip.FilePath);
				});
			}
			catch (Exception)
			{
				return;
			}
			// Same staleness check as above, since the ship may have been removed while its icon
			// loaded.
			if (!_shipWidgets.TryGetValue(savedShip, out var image) || ili != image)
			{
				return;
			}
			ili.ImageSprite.CopySpriteFrom(icon);

			// Returns the first index where the new tile sorts strictly before an existing one, so
			// equal tiles go after existing ones. With CostLow and costs [100, 200, 200, 300], a
			// new 200 goes at index 3.
			int GetInsertIndexForSort()
			{
				Comparison<ImageListItem> sortFunction = GetSortFunction();
				for (int i = 0; i < Children.Count; i++)
				{
					if (sortFunction(ili, Children[i]) < 0)
					{
						return i;
					}
				}
				return Children.Count;
			}
		}

		/// <summary>
		/// Runs for library removals and for folder deselection. The indexer throws if the ship was
		/// never registered. The parent check covers tiles that were never inserted, because they
		/// were still loading or their lookup failed.
		/// </summary>
		private void OnShipRemoved(SavedShip ss)
		{
			var widget = _shipWidgets[ss];
			_shipWidgets.Remove(ss);
			if (widget.Parent != null)
			{
				Children.Remove(widget);
			}
			_shipStats.Remove(ss);
			widget.ImageSprite.Texture?.Dispose();
		}

		/// <summary>
		/// Abort is checked before loading, after loading and after resizing. The
		/// TaskCanceledException thrown here ends OnShipAdded through its catch. The pixel data is
		/// disposed once the 128x128 texture has been created.
		/// </summary>
		private static Texture LoadIcon(ThreadedTaskQueue ttq, string filepath)
		{
			if (ttq.IsAborting)
			{
				throw new TaskCanceledException();
			}
			using (TextureData textureData = TextureData.LoadFrom(filepath))
			{
				if (ttq.IsAborting)
				{
					throw new TaskCanceledException();
				}
				textureData.Resize(128, 128, ResizeMode.Linear);
				if (ttq.IsAborting)
				{
					throw new TaskCanceledException();
				}
				return App.Graphics.Textures.Create(textureData);
			}
		}

		/// <summary>
		/// Returns a comparer for the selected mode. Newest and Oldest read file write times on
		/// every comparison and break ties by name, with Oldest reversing the name order so that it
		/// exactly mirrors Newest.
		/// </summary>
		private Comparison<ImageListItem> GetSortFunction()
		{
			switch (_sortModeBinder.GetDataForWidget(_sortMode.SelectedWidget))
			{
				case ShipSortMode.Name:
					return delegate(ImageListItem ili1, ImageListItem ili2)
					{
						SavedShip ship1 = (SavedShip)ili1.UserData;
						SavedShip ship2 = (SavedShip)ili2.UserData;
						return StringComparer.CurrentCulture.Compare(ship1.ShipName, ship2.ShipName);
					};
				case ShipSortMode.CostLow:
					return delegate(ImageListItem ili1, ImageListItem ili2)
					{
						SavedShip ship1 = (SavedShip)ili1.UserData;
						SavedShip ship2 = (SavedShip)ili2.UserData;
						int cost1 = _shipStats[ship1].cost;
						int cost2 = _shipStats[ship2].cost;
						return cost1.CompareTo(cost2);
					};
				case ShipSortMode.CostHigh:
					return delegate(ImageListItem ili1, ImageListItem ili2)
					{
						SavedShip ship1 = (SavedShip)ili1.UserData;
						SavedShip ship2 = (SavedShip)ili2.UserData;
						int cost1 = _shipStats[ship1].cost;
						int cost2 = _shipStats[ship2].cost;
						return cost2.CompareTo(cost1);
					};
				case ShipSortMode.CrewLeast:
					return delegate(ImageListItem ili1, ImageListItem ili2)
					{
						SavedShip ship1 = (SavedShip)ili1.UserData;
						SavedShip ship2 = (SavedShip)ili2.UserData;
						int crew1 = _shipStats[ship1].crew;
						int crew2 = _shipStats[ship2].crew;
						return crew1.CompareTo(crew2);
					};
				case ShipSortMode.CrewMost:
					return delegate(ImageListItem ili1, ImageListItem ili2)
					{
						SavedShip ship1 = (SavedShip)ili1.UserData;
						SavedShip ship2 = (SavedShip)ili2.UserData;
						int crew1 = _shipStats[ship1].crew;
						int crew2 = _shipStats[ship2].crew;
						return crew2.CompareTo(crew1);
					};
				case ShipSortMode.Newest:
					return delegate(ImageListItem ili1, ImageListItem ili2)
					{
						SavedShip ship1 = (SavedShip)ili1.UserData;
						SavedShip ship2 = (SavedShip)ili2.UserData;
						int result = File.GetLastWriteTime(ship2.FilePath).CompareTo(File.GetLastWriteTime(ship1.FilePath));
						return (result != 0) ? result : StringComparer.CurrentCulture.Compare(ship1.ShipName, ship2.ShipName);
					};
				case ShipSortMode.Oldest:
					return delegate(ImageListItem ili1, ImageListItem ili2)
					{
						SavedShip ship1 = (SavedShip)ili1.UserData;
						SavedShip ship2 = (SavedShip)ili2.UserData;
						int result = File.GetLastWriteTime(ship1.FilePath).CompareTo(File.GetLastWriteTime(ship2.FilePath));
						return (result != 0) ? result : StringComparer.CurrentCulture.Compare(ship2.ShipName, ship1.ShipName);
					};
			}
			throw new ArgumentOutOfRangeException();
		}

		private void OnFolderDeselected(object sender, WidgetEventArgs e)
		{
			// Removes every ship's tile before detaching the handlers and disposing the library,
			// the queue and the cache.
			foreach (SavedShip ss in _curLibrary)
			{
				OnShipRemoved(ss);
			}
			_curLibrary.ShipAdded -= OnShipAdded;
			_curLibrary.ShipRemoved -= OnShipRemoved;
			_curLibrary.Dispose();
			_curLibrary = null;
			_taskQueue.Dispose(false);
			_taskQueue = null;
			_curCache.SaveCacheFile();
			_curCache = null;
		}

		protected override void OnCloseClicked(object sender, EventArgs args)
		{
			base.OnCloseClicked(sender, args);
			// Clears tile selection so that no ship stays selected while the window is closed.
			foreach (ImageListItem widget in Children)
			{
				widget.IsSelected = false;
			}
		}

		private void OnFilterTextChanged(object sender, Halfling.Events.ValueChangedEventArgs<string> e)
		{
			foreach (ImageListItem widget in Children)
			{
				SavedShip ss = (SavedShip)widget.UserData;
				widget.SelfActive = ShipMatchesFilter(ss.ShipName, s_authors.GetOrCreateValue(ss));
			}
		}

		/// <summary>
		/// An empty filter matches everything. Otherwise a ship matches if its name or author
		/// contains the text, compared case-insensitively in the current culture. For example,
		/// "fri" matches "Frigate", and it also matches a ship called "Hauler" whose author is
		/// "Alfric".
		/// </summary>
		private bool ShipMatchesFilter(string shipName, string author)
		{
			if (_filter.Text != "" && shipName.IndexOf(_filter.Text, StringComparison.CurrentCultureIgnoreCase) < 0)
			{
				return author != null && author.IndexOf(_filter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0;
			}
			return true;
		}
	}
}
