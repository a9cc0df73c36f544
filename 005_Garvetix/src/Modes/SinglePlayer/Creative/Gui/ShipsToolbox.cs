/*
 * Shows the saved ships of one chosen library folder as icon buttons; selecting a button puts the
 * game into a state for placing that ship. Selecting a folder creates a ShipLibrary, a metrics
 * cache and a one-thread task queue, and the library's add and remove events then build or tear
 * down one widget per ship. Cost, crew, author and description, and then a scaled icon, are loaded
 * on the queue's worker thread. Deselecting a folder removes the widgets of that library's ships
 * and releases the three objects. The sort and filter controls reorder or hide the widgets, using
 * cost and crew recorded per ship.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.SinglePlayer.Creative.SelectionStates;
using Garvetix.Ships;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Performance;
using Halfling.Pooling;
using Microsoft.VisualBasic.FileIO;
using FSOption = Microsoft.VisualBasic.FileIO.UIOption;

namespace Garvetix.Modes.SinglePlayer.Creative.Gui;

internal class ShipsToolbox : WindowBox<ImageListItem>, IDisposable
{
	/// <summary>
	/// An async load applies its results only if the ship still maps to the same widget, so a ship
	/// removed (or removed and re-added) mid-load is left alone.
	/// </summary>
	private readonly Dictionary<SavedShip, ImageListItem> _shipWidgets = new Dictionary<SavedShip, ImageListItem>();

	/// <summary>
	/// Filled just before the widget is inserted into Children, so the cost and crew comparisons
	/// never look up a ship without stats.
	/// </summary>
	private readonly Dictionary<SavedShip, (int cost, int crew)> _shipStats = new Dictionary<SavedShip, (int, int)>();

	private readonly GameRoot _game;

	private readonly DropList<ShipFolderItem> _folders;

	private readonly DropList _sortMode;

	private readonly DataBinder<SelectableButton, ShipSortMode> _sortModeBinder;

	private readonly TextEditField _filter;

	private ShipLibrary _curLibrary;

	private ShipMetricsCache _curCache;

	/// <summary>
	/// Recreated on each folder selection; LoadIcon polls its abort flag so queued icon loads can
	/// stop between steps.
	/// </summary>
	private ThreadedTaskQueue _taskQueue;

	public ShipsToolbox(GameRoot game)
	{
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		_game = game;
		base.TitleTextProvider = Strings.KeyString("CreativeMode/ShipLibrary");
		// Tiles ship buttons from the top left, wrapping onto new rows.
		base.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
		base.Children.BorderPadding = new Borders(10f);
		base.Children.WidgetPadding = new Vector2D(10f, 10f);
		MenuCategory menuCategory = new MenuCategory(WidgetRules.Instance.HamburgerMenu);
		menuCategory.DockMode = DockMode.Right;
		base.TitleBox.DockedChildren.Add(menuCategory);
		menuCategory.AddItem(Strings.KeyString("ShipLibrary/OpenFolder"), null, delegate
		{
			try
			{
				// Failures, such as a missing folder, are shown in a dialog instead of propagating
				// out of the menu handler.
				Process.Start(_folders.SelectedWidget.LibraryParams.Folder);
			}
			catch (Exception ex)
			{
				OneButtonDialog.Show(ex.Message);
			}
		});
		menuCategory.AddItem(Strings.KeyString("ShipLibrary/Organize"), null, delegate
		{
			ShipLibraryDialog.Show(ShipDialogMode.Organize, null, int.MaxValue);
		});
		_folders = new DropList<ShipFolderItem>();
		_folders.DockMode = DockMode.Full;
		_folders.ListBox.SelectionManager.WidgetSelected += OnFolderSelected;
		_folders.ListBox.SelectionManager.WidgetDeselected += OnFolderDeselected;
		// Indices 1 to 3 place the folder list, sort list and filter, in that order, after the
		// first docked child.
		base.DockedChildren.Insert(1, _folders);
		_sortMode = new DropList();
		_sortMode.DockMode = DockMode.Full;
		_sortMode.ToolTips.TextProvider = Strings.KeyString("ShipLibrary/SortTip");
		// One list item per ShipSortMode value, with keys built from the value name, e.g. Name
		// gives "ShipLibrary/SortMode/Name" and "ShipLibrary/SortMode/NameTip".
		_sortModeBinder = _sortMode.ListBox.Children.BindToData(Enum.GetValues(typeof(ShipSortMode)) as ShipSortMode[], delegate(ShipSortMode ssm)
		{
			ListItem listItem = new ListItem();
			listItem.TextProvider = Strings.KeyString("ShipLibrary/SortMode/" + ssm);
			listItem.ToolTips.TextProvider = Strings.KeyString("ShipLibrary/SortMode/" + ssm + "Tip");
			return listItem;
		});
		// Must be set before GetSortFunction runs, since it maps the selected widget back to a
		// mode.
		_sortMode.SelectedWidget = _sortModeBinder.GetWidgetForData(ShipSortMode.Name);
		base.DockedChildren.Insert(2, _sortMode);
		_sortMode.ListBox.SelectionManager.WidgetSelected += delegate
		{
			// Picking a mode re-sorts the existing buttons; new ones are inserted in order by
			// OnShipAdded.
			base.Children.Sort(GetSortFunction());
		};
		_filter = new TextSearchField();
		_filter.DockMode = DockMode.Full;
		_filter.ToolTips.TextProvider = Strings.KeyString("ShipLibrary/SearchTip");
		_filter.BlockOtherInputWhileFocused = true;
		_filter.TextChanged += OnFilterTextChanged;
		base.DockedChildren.Insert(3, _filter);
		// No folder is selected yet; OnActivated picks the first one shown.
		ShipLibrary.Params[] libraries = ShipLibrary.Libraries;
		foreach (ShipLibrary.Params library in libraries)
		{
			if (library.ShowInLibrary)
			{
				_folders.AddChild(new ShipFolderItem(library, true));
			}
		}
		base.Activated += OnActivated;
		WidgetRules.AddDialogTweens(this);
	}

	public void Dispose()
	{
		foreach (ShipFolderItem item in _folders.ListBox.Children)
		{
			item.Dispose();
		}
		foreach (ImageListItem child in base.Children)
		{
			child.ImageSprite.Texture?.Dispose();
		}
		_taskQueue?.Dispose(false, false);
		_curLibrary?.Dispose();
		_curCache?.SaveCacheFile();
	}

	private void OnActivated(object sender, EventArgs e)
	{
		// Selecting the first folder fires OnFolderSelected; this needs at least one folder with
		// ShowInLibrary set, or the index throws.
		if (_folders.SelectedWidget == null)
		{
			_folders.ListBox.Children[0].IsSelected = true;
		}
	}

	/// <summary>
	/// Registers the widget before the first await so a removal during loading can be detected; the
	/// widget joins Children only after the ship info has loaded.
	/// </summary>
	private async void OnShipAdded(SavedShip ss)
	{
		ImageListItem imageListItem = new ImageListItem(WidgetRules.Instance.ToolButton);
		_shipWidgets.Add(ss, imageListItem);
		int cost = 0;
		int crew = 0;
		string author = null;
		string description = null;
		try
		{
			// cost, crew, author and description are captured by the delegate and written on the
			// worker thread.
			await _taskQueue.Run(delegate
			{
				_curCache.GetShipInfo(ss.FilePath.Filename, out cost, out crew, out author, out description);
			});
		}
		catch
		{
			// Any failure, including cancellation, abandons this ship: the widget stays mapped but
			// is never shown.
			return;
		}
		// Stale check: the ship was removed, or replaced by a new widget, while its info loaded.
		if (!_shipWidgets.TryGetValue(ss, out var value) || imageListItem != value)
		{
			return;
		}
		imageListItem.UserData = ss;
		// New buttons honour whatever filter text is already entered.
		imageListItem.SelfActive = NameMatchesFilter(ss.ShipName);
		imageListItem.StateNormalNineSlice.Flags = NineSliceFlags.All;
		imageListItem.StateHighlightedNineSlice.Flags = NineSliceFlags.All;
		imageListItem.StatePressedNineSlice.Flags = NineSliceFlags.All;
		imageListItem.StateDisabledNineSlice.Flags = NineSliceFlags.All;
		imageListItem.SelectedNineSlice.Flags = NineSliceFlags.All;
		imageListItem.Size = new IntVector2D(66, 66);
		imageListItem.ImageRectController.InnerRectMode = InnerRectMode.MinLength;
		imageListItem.SelectionController.SelectionManager = _game.Gui.StateSelectionManager;
		imageListItem.SelectionController.DeselectWhenDeactivated = true;
		imageListItem.SelectionController.EnableDeselect = true;
		imageListItem.ClickController.ClickMode = ClickMode.PressReleaseInside;
		using (TempStringBuilder tempStringBuilder = TempStringBuilder.Alloc())
		{
			StringBuilder sb = tempStringBuilder.StringBuilder;
			// User-supplied text is XML-escaped so characters such as "<" cannot break the tooltip
			// markup.
			sb.Append("<b>" + ss.ShipName.EscapeForXml() + "</b>");
			sb.Append("\n" + cost.ToXmlMoneyString() + ", " + Strings.FormatText("CreativeMode/SavedShips/CrewCountFmt", crew));
			if (!string.IsNullOrWhiteSpace(description))
			{
				sb.Append("\n\n" + Strings.FormatText("ShipLibrary/DescriptionFmt", description.EscapeForXml()));
			}
			if (!string.IsNullOrWhiteSpace(author))
			{
				sb.Append("\n\n" + Strings.FormatText("ShipLibrary/AuthorFmt", author.EscapeForXml()));
			}
			imageListItem.ToolTips.Text = sb.ToString();
		}
		// Delete and rename are offered only for libraries that allow modifications.
		if (_curLibrary.Parameters.AllowModifications)
		{
			imageListItem.ConfigureAltClick(Inputs.General.UIAltClick, delegate
			{
				imageListItem.IsSelected = true;
				ContextMenu contextMenu = new ContextMenu();
				contextMenu.AddItem(Strings.KeyString("ShipLibrary/DeleteShip"), null, async delegate
				{
					// When SuppressConfirmation is set the delete happens without asking.
					bool flag = Inputs.General.SuppressConfirmation;
					if (!flag)
					{
						flag = await TwoButtonDialog.Show(Strings.FormatText("ShipLibrary/ConfirmDeleteShipFmt", ss.ShipName.EscapeForXml())) == TwoButtonDialog.DialogResponse.Button1;
					}
					if (flag)
					{
						try
						{
							// The file goes to the recycle bin; if no .ship.png files remain in
							// its directory, the metrics cache file there is deleted too.
							Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(ss.FilePath, FSOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
							if (Directory.GetFiles(ss.FilePath.Directory, "*.ship.png").Length == 0 && File.Exists(ss.FilePath.Directory / Paths.ShipMetricsCacheFilename))
							{
								File.Delete(ss.FilePath.Directory / Paths.ShipMetricsCacheFilename);
							}
						}
						catch (Exception ex)
						{
							OneButtonDialog.Show(ex.Message.EscapeForXml());
							return;
						}
						// Only hides the button; the widget is not removed from the maps here.
						imageListItem.SelfActive = false;
					}
				});
				contextMenu.AddItem(Strings.KeyString("ShipLibrary/RenameShip"), null, async delegate
				{
					// The validator checks that the entered name plus ".ship.png" is a valid new
					// file in the library folder; only a non-null result is used.
					string text = await TwoButtonTextEntryDialog.Show(Strings.GetText("ShipLibrary/RenameShipMsg"), null, null, null, (string str) => _curLibrary.Parameters.Folder.IsNewFileValid(str + ".ship.png"));
					if (text != null)
					{
						// E.g. entering "Frigate" gives "Frigate.ship.png" in the ship's current
						// directory.
						string text2 = System.IO.Path.Combine(ss.FilePath.Directory, text) + ".ship.png";
						try
						{
							File.Move(ss.FilePath, text2);
						}
						catch (Exception ex)
						{
							OneButtonDialog.Show(ex.Message.EscapeForXml());
						}
					}
				});
				contextMenu.ShowNearCursor(base.Root);
			}, WidgetRules.Instance.RightClickCursor, isPrimaryInput: false);
		}
		PlaceSavedShipState shipPlacer = new PlaceSavedShipState(_game, ss);
		// The placing state is registered only while the button is parented, so removing it from
		// Children also unregisters it.
		imageListItem.Parented += delegate
		{
			_game.Gui.SelectionStates.Add(imageListItem, shipPlacer);
		};
		imageListItem.Unparented += delegate
		{
			_game.Gui.SelectionStates.Remove(imageListItem);
		};
		_shipStats.Add(ss, (cost, crew));
		// Linear insertion before the first child that compares strictly greater, so ties land
		// after equal ones: with CostLow and costs 100, 200, 200, 300, a new 200 goes at index 3.
		Comparison<ImageListItem> sortFunction = GetSortFunction();
		int index;
		for (index = 0; index < base.Children.Count; index++)
		{
			if (sortFunction(imageListItem, base.Children[index]) < 0)
			{
				break;
			}
		}
		base.Children.Insert(index, imageListItem);
		Texture icon = null;
		try
		{
			// Second await: decode and scale the icon off the main thread.
			await _taskQueue.Run(delegate(ThreadedTaskQueue ttq)
			{
				icon = LoadIcon(ttq, ss.FilePath);
			});
		}
		catch
		{
			return;
		}
		// Same stale check as above; a discarded icon texture is not copied.
		if (_shipWidgets.TryGetValue(ss, out var value2) && imageListItem == value2)
		{
			imageListItem.ImageSprite.CopySpriteFrom(icon);
		}
	}

	/// <summary>
	/// The ship must be in _shipWidgets or the indexer throws; the Parent check covers ships whose
	/// info load had not finished.
	/// </summary>
	private void OnShipRemoved(SavedShip ss)
	{
		ImageListItem child = _shipWidgets[ss];
		_shipWidgets.Remove(ss);
		if (child.Parent != null)
		{
			base.Children.Remove(child);
		}
		_shipStats.Remove(ss);
		child.ImageSprite.Texture?.Dispose();
	}

	/// <summary>
	/// Checks the abort flag before and between the expensive steps, throwing TaskCanceledException
	/// so the awaiting caller returns early.
	/// </summary>
	private static Texture LoadIcon(ThreadedTaskQueue ttq, string filepath)
	{
		if (ttq.IsAborting)
		{
			throw new TaskCanceledException();
		}
		using (TextureData td = TextureData.LoadFrom(filepath))
		{
			if (ttq.IsAborting)
			{
				throw new TaskCanceledException();
			}
			// Fits the image inside 128x128.
			td.Resize(128, 128, ResizeMode.Fit);
			if (ttq.IsAborting)
			{
				throw new TaskCanceledException();
			}
			return App.Graphics.Textures.Create(td);
		}
	}

	private Comparison<ImageListItem> GetSortFunction()
	{
		// Maps the selected sort widget back to its enum value.
		switch (_sortModeBinder.GetDataForWidget(_sortMode.SelectedWidget))
		{
		case ShipSortMode.Name:
			return delegate(ImageListItem ili1, ImageListItem ili2)
			{
				SavedShip savedShip2 = ili1.UserData as SavedShip;
				SavedShip savedShip3 = ili2.UserData as SavedShip;
				// Name order follows the current culture's string rules.
				return StringComparer.CurrentCulture.Compare(savedShip2.ShipName, savedShip3.ShipName);
			};
		case ShipSortMode.CostLow:
			return delegate(ImageListItem ili1, ImageListItem ili2)
			{
				SavedShip saved1 = ili1.UserData as SavedShip;
				SavedShip saved2 = ili2.UserData as SavedShip;
				var (num3, _) = _shipStats[saved1];
				var (num4, _) = _shipStats[saved2];
				return num3.CompareTo(num4);
			};
		case ShipSortMode.CostHigh:
			return delegate(ImageListItem ili1, ImageListItem ili2)
			{
				SavedShip saved3 = ili1.UserData as SavedShip;
				SavedShip saved4 = ili2.UserData as SavedShip;
				var (num3, _) = _shipStats[saved3];
				var (num4, _) = _shipStats[saved4];
				// Arguments are swapped to sort highest cost first.
				return num4.CompareTo(num3);
			};
		case ShipSortMode.CrewLeast:
			return delegate(ImageListItem ili1, ImageListItem ili2)
			{
				SavedShip saved = ili1.UserData as SavedShip;
				SavedShip saved2 = ili2.UserData as SavedShip;
				var (_, num2) = _shipStats[saved];
				var (_, num4) = _shipStats[saved2];
				return num2.CompareTo(num4);
			};
		case ShipSortMode.CrewMost:
			return delegate(ImageListItem ili1, ImageListItem ili2)
			{
				SavedShip saved3 = ili1.UserData as SavedShip;
				SavedShip saved4 = ili2.UserData as SavedShip;
				var (_, num2) = _shipStats[saved3];
				var (_, num4) = _shipStats[saved4];
				// Arguments are swapped to sort most crew first.
				return num4.CompareTo(num2);
			};
		case ShipSortMode.Newest:
			return delegate(ImageListItem ili1, ImageListItem ili2)
			{
				SavedShip savedShip = ili1.UserData as SavedShip;
				SavedShip savedShip2 = ili2.UserData as SavedShip;
				// Swapped comparison puts the most recently written file first; each comparison
				// reads timestamps from disk.
				return File.GetLastWriteTime(savedShip2.FilePath).CompareTo(File.GetLastWriteTime(savedShip.FilePath));
			};
		case ShipSortMode.Oldest:
			return delegate(ImageListItem ili1, ImageListItem ili2)
			{
				SavedShip savedShip3 = ili1.UserData as SavedShip;
				SavedShip savedShip4 = ili2.UserData as SavedShip;
				return File.GetLastWriteTime(savedShip3.FilePath).CompareTo(File.GetLastWriteTime(savedShip4.FilePath));
			};
		default:
			// Reached only for a value with no case above.
			throw new ArgumentOutOfRangeException();
		}
	}

	private void OnFolderDeselected(object sender, WidgetEventArgs e)
	{
		// Widgets are removed while _curLibrary can still be enumerated; dropping the map entries
		// also makes in-flight loads fail their stale checks.
		foreach (SavedShip item in _curLibrary)
		{
			OnShipRemoved(item);
		}
		_curLibrary.ShipAdded -= OnShipAdded;
		_curLibrary.ShipRemoved -= OnShipRemoved;
		_curLibrary.Dispose();
		_curLibrary = null;
		_taskQueue.Dispose(false, false);
		_taskQueue = null;
		// Saves the cache before dropping the reference, so info gathered for this folder is kept
		// on disk.
		_curCache.SaveCacheFile();
		_curCache = null;
	}

	protected override void OnCloseClicked(object sender, EventArgs args)
	{
		// Deselecting every button also leaves any ship-placing state tied to them.
		base.OnCloseClicked(sender, args);
		foreach (ImageListItem child in base.Children)
		{
			child.IsSelected = false;
		}
	}

	private void OnFolderSelected(object sender, WidgetEventArgs e)
	{
		// Events are wired and the cache and queue created before existing ships are enumerated,
		// because OnShipAdded uses all of them.
		_curLibrary = new ShipLibrary(_folders.SelectedWidget.LibraryParams);
		_curLibrary.ShipAdded += OnShipAdded;
		_curLibrary.ShipRemoved += OnShipRemoved;
		_curCache = new ShipMetricsCache(_curLibrary.Parameters.Folder);
		_taskQueue = new ThreadedTaskQueue(1, ThreadPriority.Normal);
		foreach (SavedShip item in _curLibrary)
		{
			OnShipAdded(item);
		}
	}

	private void OnFilterTextChanged(object sender, ValueChangedEventArgs<string> e)
	{
		foreach (ImageListItem child in base.Children)
		{
			// Buttons are hidden rather than removed, so their loaded icons and stats stay in
			// place.
			child.SelfActive = NameMatchesFilter((child.UserData as SavedShip).ShipName);
		}
	}

	private bool NameMatchesFilter(string shipName)
	{
		// An empty filter matches all; otherwise a case-insensitive substring match, e.g. "gal"
		// matches "Galleon".
		return _filter.Text == "" || shipName.IndexOf(_filter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0;
	}
}
