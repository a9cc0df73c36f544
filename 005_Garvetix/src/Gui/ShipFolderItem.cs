using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling;
using Halfling.Collections;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.DragAndDrop;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Dialogs;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Gui
{
	/// <summary>
	/// A node in the ship library tree for one folder. It owns a watcher on that folder's direct
	/// subfolders and, while expanded, owns and disposes its child nodes.
	/// </summary>
	class ShipFolderItem : TreeItem<ShipFolderItem>, IDisposable
	{
		readonly bool _isRoot;
		readonly FileSystemWatcher _fsw;

		public ShipLibrary.Params LibraryParams { get; }

		public ShipFolderItem(ShipLibrary.Params libraryParams, bool isRoot)
		{
			LibraryParams = libraryParams;
			TextProvider = libraryParams.Name;
			ToolTips.TextProvider = libraryParams.Tooltip;
			_isRoot = isRoot;
			ManualShowToggle = true;
			// The expand toggle is only clickable when subfolders exist. Each Created and Deleted
			// event updates this again.
			ShowToggle.SelfInputActive = Directory.GetDirectories(libraryParams.Folder).Length != 0;
			ShowToggle.Selected += OnExpanded;
			ShowToggle.Deselected += OnCollapsed;

			_fsw = new FileSystemWatcher(LibraryParams.Folder);
			// Only directory-name changes are watched. Ship files added or removed here raise no
			// events.
			_fsw.NotifyFilter = NotifyFilters.DirectoryName;
			_fsw.Created += OnSubFolderCreated;
			_fsw.Deleted += OnSubFolderDeleted;
			_fsw.Renamed += OnSubFolderRenamed;
			_fsw.EnableRaisingEvents = true;

			if (libraryParams.AllowModifications)
			{
				var dropTarget = new WidgetDragAndDropTarget();
				dropTarget.DropCondition = CanReceiveDragAndDrop;
				dropTarget.DropSound = WidgetRules.Instance.DragAndDropCompleteSoundEffect;
				dropTarget.ReceivedDrop += OnReceivedDragAndDrop;
				Item.Components.Add(dropTarget);

				var normal = new WidgetNineSlice(Item);
				normal.CopySettingsFrom(WidgetRules.Instance.DragCandidateNineSlice);
				Item.Components.Add(normal);
				Item.ComponentToggles[normal] = new DragAndDropStateToggle(dropTarget, DragAndDropState.MatchingNotHovering);

				var hover = new WidgetNineSlice(Item);
				hover.CopySettingsFrom(WidgetRules.Instance.DragHoverNineSlice);
				Item.Components.Add(hover);
				Item.ComponentToggles[hover] = new DragAndDropStateToggle(dropTarget, DragAndDropState.MatchingAndHovering);

				// The root folder can receive drops but cannot itself be dragged, renamed or
				// deleted.
				if (!isRoot)
				{
					var dragSource = new WidgetDragAndDropSource(libraryParams);
					dragSource.DragWidget = new Label
					{
						Location = new(24, 24),
						TextProvider = libraryParams.Name,
						TextRenderer = { HAlignment = HAlignment.Center, VAlignment = VAlignment.Middle, BackgroundColor = new(0, 0, 0, 0.5f), OversizeMode = OversizeMode.ShrinkForWidth }
					};
					dragSource.ColorScaleWhileDragging = new Color(1, 1, 1, 0.25f);
					Item.Components.Add(dragSource);
				}
			}

			Item.ConfigureAltClick(Inputs.General.UIAltClick, OnRightClicked, WidgetRules.Instance.RightClickCursor);
		}

		public void Dispose()
		{
			// Events are turned off before disposing so no handler queues more main-thread work.
			// Deselecting the toggle runs OnCollapsed, which disposes the whole subtree.
			_fsw.EnableRaisingEvents = false;
			_fsw.Dispose();
			ShowToggle.IsSelected = false;

		}

		private void OnExpanded(object sender, EventArgs e)
		{
			// Child nodes are created only on expand and thrown away on collapse, so only expanded
			// branches hold watchers.
			foreach (var subFolder in Directory.GetDirectories(LibraryParams.Folder))
			{
				var itm = new ShipFolderItem(LibraryParams.ForSubFolder(new Halfling.IO.AbsolutePath(subFolder)), false);
				AddChild(itm);
			}
		}

		private void OnCollapsed(object sender, EventArgs e)
		{
			// Each child is disposed before the list is cleared, which stops its watcher and
			// collapses its own children recursively.
			foreach (ShipFolderItem item in Children)
			{
				item.Dispose();
			}
			Children.Clear();
		}

		private void OnSubFolderCreated(object sender, FileSystemEventArgs e)
		{
			// Created events can arrive late. If the folder is already gone again, nothing is
			// added.
			if (!Directory.Exists(e.FullPath)) return;

			// This method is called on an unpredictable thread, because FileSystemWatcher doesn't target Halfling. Because the
			// rest of this stuff all *does* support Halfling, we're going to jump over to the main thread to avoid dumb race
			// conditions and whatnot.
			Halfling.App.Director.ExecuteOnMainThread(delegate
			{
				ShowToggle.SelfInputActive = Directory.GetDirectories(LibraryParams.Folder).Length != 0;

				// If the parent node is already expanded, we need to modify the Children collection, to add a new child node representing this new folder that was just created.
				if (ShowToggle.IsSelected)
				{
					var fullFolderPath = new Halfling.IO.AbsolutePath(e.FullPath);

					// It's possible that OnCollapsed() was already called (because the folder was collapsed) but FileSystemWatcher reports an event that happened before that.
					// It's also possible that the folder was already expanded, and we have already reported about this folder. Either way, if there's already a child node
					// representing this folder, we do NOT want to add a duplicate node.
					if (Children.All(child => child.LibraryParams.Folder != fullFolderPath))
					{
						var itm = new ShipFolderItem(LibraryParams.ForSubFolder(fullFolderPath), false);

						// Insert the child node in the correct spot, based on alphabetical sorting
						int index = Algorithms.FindIndex(Children, child => child.LibraryParams.Folder.CompareTo(fullFolderPath) > 0);
						if (index >= 0)
							Children.Insert(index, itm);
						else
							Children.Add(itm);
					}
				}
			});
		}

		private void OnSubFolderDeleted(object sender, FileSystemEventArgs e)
		{
			// A Deleted event can arrive after the same path was recreated. In that case the node
			// is kept.
			if (Directory.Exists(e.FullPath)) return;

			// This method is called on an unpredictable thread, because FileSystemWatcher doesn't target Halfling. Because the
			// rest of this stuff all *does* support Halfling, we're going to jump over to the main thread to avoid dumb race
			// conditions and whatnot.
			Halfling.App.Director.ExecuteOnMainThread(delegate
			{
				// The watched folder itself may have been deleted or moved, so its existence is
				// checked before listing it. Otherwise GetDirectories would throw.
				ShowToggle.SelfInputActive = Directory.Exists(LibraryParams.Folder) && Directory.GetDirectories(LibraryParams.Folder).Length != 0;

				// If the parent node is already expanded, we need to modify the Children collection, to remove the child node representing this folder that was just deleted.
				if (ShowToggle.IsSelected)
				{
					var fullFolderPath = new Halfling.IO.AbsolutePath(e.FullPath);
					ShipFolderItem itm = Children.FirstOrDefault(child => child.LibraryParams.Folder == fullFolderPath);

					// It's possible that OnCollapsed() was already called (because the folder was collapsed) but FileSystemWatcher reports an event that happened before that.
					// It's also possible that this specific folder just wasn't found in the Children list and doesn't need to be removed, because it's still there if so.
					if (itm != null)
					{
						Children.Remove(itm);
						itm.Dispose();
					}
				}
			});
		}

		private void OnSubFolderRenamed(object sender, RenamedEventArgs e)
		{
			// Renaming is the easy case. It can be implemented by simply reusing the deleting and creating events.
			OnSubFolderDeleted(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(e.OldFullPath), e.OldName));
			OnSubFolderCreated(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(e.FullPath), e.Name));
		}

		private void OnRightClicked(object sender, EventArgs e)
		{
			var menu = new ContextMenu();
			if (LibraryParams.AllowModifications)
			{
				menu.AddItem(Strings.KeyString("ShipLibrary/NewFolder"), null, async (a, b) =>
				{
					var dialog = new TwoButtonTextEntryDialog(Strings.GetText("ShipLibrary/NewFolderMsg"), null, null, null, LibraryParams.Folder.IsNewFileValid);
					dialog.TextEditField.MaxTextLength = 32;

					await Halfling.App.Director.PushState(dialog);

					if (dialog.Text != null)
					{
						try
						{
							Directory.CreateDirectory(new Halfling.IO.AbsolutePath(LibraryParams.Folder, dialog.Text));
						}
						catch (Exception e)
						{
							OneButtonDialog.Show(e.Message.EscapeForXml());
						}

						// The parent is expanded even when creation failed. The new node itself is
						// added by the watcher's Created event, not here.
						ShowToggle.IsSelected = true;
					}
				});
				if (!_isRoot)
				{
					menu.AddItem(Strings.KeyString("ShipLibrary/RenameFolder"), null, async (a, b) =>
					{
						var dialog = new TwoButtonTextEntryDialog(Strings.GetText("ShipLibrary/RenameFolderMsg"), LibraryParams.Folder.Filename, null, null, LibraryParams.Folder.IsNewFileValid);
						dialog.TextEditField.MaxTextLength = 32;

						await Halfling.App.Director.PushState(dialog);

						// Submitting the unchanged name does nothing. The tree picks up a real
						// rename through the parent's watcher.
						if (dialog.Text != null && dialog.Text != LibraryParams.Folder.Filename)
						{
							try
							{
								Directory.Move(LibraryParams.Folder, new Halfling.IO.AbsolutePath(LibraryParams.Folder.Directory, dialog.Text));
							}
							catch (Exception e)
							{
								OneButtonDialog.Show(e.Message.EscapeForXml());
							}
						}
					});
					menu.AddItem(Strings.KeyString("ShipLibrary/DeleteFolder"), null, async (a, b) =>
					{
						var button = await TwoButtonDialog.Show(Strings.FormatText("ShipLibrary/DeleteFolderFmt", LibraryParams.Folder.Filename.EscapeForXml()));
						if (button == TwoButtonDialog.DialogResponse.Option1)
						{
							try
							{
								// If the folder contains no ship .png files at all any more (and it might not after the last ship has been moved elsewhere), then
								// delete Garvetix's auto-generated ships.cache file, too: otherwise we'll be left with a useless ships.cache file littering up
								// the game's "ship\designs\User Ships" folder.
								if (Directory.GetFiles(LibraryParams.Folder).Length == 1 && File.Exists(LibraryParams.Folder / "ships.cache"))
									File.Delete(LibraryParams.Folder / "ships.cache");

								Directory.Delete(LibraryParams.Folder);
							}
							catch (Exception e)
							{
								OneButtonDialog.Show(e.Message.EscapeForXml());
							}
						}
					});
				}
				menu.AddSeparator();
			}
			menu.AddItem(Strings.KeyString("ShipLibrary/OpenFolder"), null, (a, b) =>
			{
				try
				{
					Util.ShellExecute(LibraryParams.Folder);
				}
				catch (Exception e)
				{
					OneButtonDialog.Show(e.Message.EscapeForXml());
				}
			});

			// Debug only: scan ships without names, move them to a folder called "Unnamed". This lets us scan ships without names multiple
			// times, when one ship uses another unnamed ship as a subship. For example, first Bird-of-Prey-II, then Wreck Assembler.
			if (Halfling.App.Keyboard.ViShift && Halfling.App.Keyboard.ViTildeBacktick)
				menu.AddItem("Process Unnamed Ships", null, OnProcessUnnamedShips);

			menu.ShowNearCursor(Root!);
		}

		private bool CanReceiveDragAndDrop(Widget source, object data)
		{
			// Always disallow dragging onto the same node we're dragging from
			if (Item == source) return false;

			switch (data)
			{
				case SavedShip savedShip:
					// Only allow dragging the ship if it doesn't already exist in this folder
					return savedShip.FilePath.Directory != LibraryParams.Folder;

				case ShipLibrary.Params libraryParams:
					// Only allow dragging the library if it doesn't already exist in this folder
					// Also disallow dragging a library into one of its own subfolders, because then it would be a library inside of itself, which doesn't make sense.
					return libraryParams.Folder.Directory != LibraryParams.Folder
						&& !LibraryParams.Folder.IsSubPathOf(libraryParams.Folder);

				default:
					return false;
			}
		}

		private void OnReceivedDragAndDrop(object? sender, DragAndDropEventArgs e)
		{
			if (e.Data is SavedShip savedShip)
			{
				// The ship keeps its file name. If a file with that name already exists in the
				// target, File.Move throws and the message is shown.
				var destination = Path.Combine(LibraryParams.Folder, savedShip.FilePath.Filename);
				try
				{
					File.Move(savedShip.FilePath, destination);
				}
				catch (Exception ex)
				{
					OneButtonDialog.Show(ex.Message.EscapeForXml());
				}
			}

			if (e.Data is ShipLibrary.Params libraryParams)
			{
				// The moved folder keeps its name. A clash with an existing folder throws and is
				// shown as a dialog.
				var destination = Path.Combine(LibraryParams.Folder, libraryParams.Folder.Filename);
				try
				{
					Directory.Move(libraryParams.Folder, destination);
				}
				catch (Exception ex)
				{
					OneButtonDialog.Show(ex.Message.EscapeForXml());
				}
			}
		}

		private async void OnProcessUnnamedShips(object? sender, EventArgs e)
		{
			var dialog = new ZeroButtonDialog("Processing unnamed ships...");
			Halfling.App.Director.PushState(dialog);
			// The scan runs off the main thread while the zero-button dialog blocks input. The
			// dialog is popped only after every file has been handled.
			await Task.Run(() =>
			{
				foreach (var fileName in Directory.GetFiles(LibraryParams.Folder, "*.png"))
				{
					// Files already ending in ".ship.png" are taken as named and skipped; every
					// other .png is loaded and renamed after its stored ship name.
					if (fileName.EndsWith(".ship.png", StringComparison.Ordinal)) continue;

					try
					{
						var ship = Ship.Load(fileName);
						var newName = GetUnusedShipName(ship.Metadata.ShipName);
						File.Move(fileName, newName);
					}
					catch
					{
						// A file that fails to load, or whose rename throws, is moved into an
						// "ERRORS" subfolder, so a second pass never meets it again in this
						// folder; if that subfolder already has a file of its name, it stays.
						Directory.CreateDirectory(LibraryParams.Folder / "ERRORS");
						var fn = Path.GetFileName(fileName);
						var errorPath = LibraryParams.Folder / "ERRORS" / fn;
						if (!File.Exists(errorPath))
							File.Move(fileName, errorPath);
					}
				}
			});
			Halfling.App.Director.PopState(dialog);
		}
		private string GetUnusedShipName(string shipName)
		{
			// Probes "Name.ship.png", then "Name 2.ship.png", "Name 3.ship.png" and so on,
			// returning the first path that doesn't exist yet. With "Foo.ship.png" and "Foo
			// 2.ship.png" taken, the result is "Foo 3.ship.png".
			var filename = LibraryParams.Folder / (shipName + ".ship.png");
			var copyNumber = 2;
			while (File.Exists(filename))
			{
				filename = LibraryParams.Folder / (shipName + " " + copyNumber + ".ship.png");
				copyNumber++;
			}
			return filename;
		}
	}
}
