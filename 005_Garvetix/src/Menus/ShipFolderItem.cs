/*
 * Shows a ship library folder and its sub-folders as a tree of menu items, and keeps that tree in
 * step with the disk through one FileSystemWatcher per folder. The constructor walks the folder
 * recursively, and each node watches only its own direct sub-folders. Watcher events arrive off
 * the main thread and are passed to App.Director.ExecuteOnMainThread before Children is changed.
 * Menu actions and drag-and-drop only change the disk; folder changes then come back into the tree
 * through the watcher handlers. Dispose has to run on the root so that every watcher in the
 * subtree is shut down.
 */
using Garvetix.Ships;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.DragAndDrop;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Dialogs;
using Halfling.Graphics;
using Halfling.IO;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Input;

namespace Garvetix.Menus
{
    internal class ShipFolderItem : TreeItem<ShipFolderItem>, IDisposable
    {
        public ShipLibrary.Params LibraryParams { get; }

        /// <summary>
        /// The root folder gets no rename or delete menu items and is never a drag source, though
        /// it can still receive drops.
        /// </summary>
        readonly bool _isRoot;
        /// <summary>
        /// Because the filter is DirectoryName and IncludeSubdirectories is left false, this
        /// watcher reports only changes to the names of direct sub-folders, not to ship files.
        /// </summary>
        readonly FileSystemWatcher _fsw;

        public ShipFolderItem(ShipLibrary.Params libraryParams, bool isRoot)
        {
            // The folder must exist before it can be listed and watched; this call does nothing if
            // it already exists.
            Directory.CreateDirectory(libraryParams.Folder);
            LibraryParams = libraryParams;
            TextProvider = libraryParams.Name;
            _isRoot = isRoot;

            // Each child runs this same constructor, so the whole subtree is built here, with one
            // watcher per folder.
            foreach (var subFolder in Directory.GetDirectories(libraryParams.Folder))
            {
                var child = new ShipFolderItem(libraryParams.ForSubFolder(new AbsolutePath(subFolder)), false);
                AddChild(child);
            }
            _fsw = new FileSystemWatcher((string)libraryParams.Folder);
            _fsw.NotifyFilter = NotifyFilters.DirectoryName;
            _fsw.Created += OnSubFolderCreated;
            _fsw.Deleted += OnSubFolderDeleted;
            _fsw.Renamed += OnSubFolderRenamed;
            _fsw.EnableRaisingEvents = true;

            // Drop targets and drag sources exist only for libraries that allow modifications;
            // read-only libraries get just the context menu.
            if (libraryParams.AllowModifications)
            {
                {
                    var dragTarget = new WidgetDragAndDropTarget(null);
                    dragTarget.DropCondition = CanReceiveDragAndDrop;
                    dragTarget.DropSound = WidgetRules.Instance.DragAndDropCompleteSoundEffect;
                    dragTarget.ReceivedDrop += OnReceivedDragAndDrop;
                    Item.Components.Add(dragTarget);
                    {
                        // The two nine-slices are toggled by the drop target's state, so one shows
                        // while a valid drag is a candidate and the other while it hovers.
                        var nineSlice = new WidgetNineSlice(Item);
                        nineSlice.CopySettingsFrom(WidgetRules.Instance.DragCandidateNineSlice);
                        Item.Components.Add(nineSlice);
                        Item.ComponentToggles[nineSlice] = new DragAndDropStateToggle(dragTarget, DragAndDropState.Candidate);
                    }
                    {
                        var nineSlice = new WidgetNineSlice(Item);
                        nineSlice.CopySettingsFrom(WidgetRules.Instance.DragHoverNineSlice);
                        Item.Components.Add(nineSlice);
                        Item.ComponentToggles[nineSlice] = new DragAndDropStateToggle(dragTarget, DragAndDropState.Hover);
                    }
                }
                if (!isRoot)
                {
                    // The library params themselves are the drag payload, which
                    // CanReceiveDragAndDrop and OnReceivedDragAndDrop check for.
                    var drag = new WidgetDragAndDropSource(libraryParams);
                    drag.DragWidget = new Label
                    {
                        Location = new Vector2D(24f, 24f),
                        TextProvider = libraryParams.Name,
                        TextRenderer =
                        {
                            HAlignment = Halfling.Graphics.Text.HAlignment.Left,
                            VAlignment = Halfling.Graphics.Text.VAlignment.Top,
                            BackgroundColor = new Color(0f, 0f, 0f, 0.5f),
                            OversizeMode = Halfling.Graphics.Text.OversizeMode.TruncateEnd
                        }
                    };
                    drag.ColorScaleWhileDragging = new Color(1f, 1f, 1f, 0.25f);
                    Item.Components.Add(drag);
                }
            }

            Item.ConfigureAltClick(Input.Inputs.General.UIAltClick, OnRightClicked);
        }

        /// <summary>
        /// Raising events is turned off before disposal so no late event queues work for this node,
        /// and then every child is disposed in turn.
        /// </summary>
        public void Dispose()
        {
            _fsw.EnableRaisingEvents = false;
            _fsw.Dispose();
            foreach (var child in Children)
                child.Dispose();
        }

        /// <summary>
        /// The existence check runs on the watcher's thread, while the new node is built and
        /// inserted on the main thread.
        /// </summary>
        private void OnSubFolderCreated(object sender, FileSystemEventArgs e)
        {
            if (!Directory.Exists(e.FullPath))
                throw new Exception($"Notified that sub-folder '{e.FullPath}' was created, but it doesn't exist.");

            App.Director.ExecuteOnMainThread(() =>
            {
                var subFolder = new AbsolutePath(e.FullPath);
                var fi = new ShipFolderItem(LibraryParams.ForSubFolder(subFolder), false);
                // Inserts before the first child whose path compares greater. For example, with
                // children "A" and "C", a new "B" gets index 1 and lands between them. If no child
                // compares greater, the new node is appended.
                int insertBefore = Children.FindIndex(child => ((Halfling.IO.Path)child.LibraryParams.Folder).CompareTo((Halfling.IO.Path)subFolder) > 0);
                if (insertBefore >= 0)
                    Children.Insert(insertBefore, fi);
                else
                    Children.Add(fi);
            });
        }

        private void OnSubFolderDeleted(object sender, FileSystemEventArgs e)
        {
            if (Directory.Exists(e.FullPath))
                throw new Exception($"Notified that sub-folder '{e.FullPath}' was deleted, but it still exists.");

            App.Director.ExecuteOnMainThread(() =>
            {
                var subFolder = new AbsolutePath(e.FullPath);
                // First throws if no child has this folder, and the removed node is disposed so
                // its watcher stops.
                var fi = Children.First(fi2 => (Halfling.IO.Path)fi2.LibraryParams.Folder == (Halfling.IO.Path)subFolder);
                Children.Remove(fi);
                fi.Dispose();
            });
        }

        private void OnSubFolderRenamed(object sender, RenamedEventArgs e)
        {
            // A rename is handled as a delete of the old path followed by a create of the new one.
            // The new node therefore gets a fresh watcher and a freshly scanned subtree.
            OnSubFolderDeleted(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, System.IO.Path.GetDirectoryName(e.OldFullPath), e.OldName));
            OnSubFolderCreated(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, System.IO.Path.GetDirectoryName(e.FullPath), e.Name));
        }

        private void OnRightClicked(object sender, EventArgs e)
        {
            var menu = new ContextMenu();

            if (LibraryParams.AllowModifications)
            {
                menu.AddItem(Strings.KeyString("ShipLibrary/NewFolder"), null, async (a, b) =>
                {
                    // IsNewFileValid checks the entered name; a null response skips the action.
                    var response = await TwoButtonTextEntryDialog.Show(Strings.GetText("ShipLibrary/NewFolderMsg"), null, null, null, LibraryParams.Folder.IsNewFileValid);
                    if (response != null)
                    {
                        try
                        {
                            // No tree change is made here; the watcher's Created event adds the
                            // node.
                            Directory.CreateDirectory(new AbsolutePath(LibraryParams.Folder, response));
                        }
                        catch (Exception ex)
                        {
                            OneButtonDialog.Show(ex.Message);
                        }
                        ShowToggle.IsSelected = true;
                    }
                });
                if (!_isRoot)
                {
                    menu.AddItem(Strings.KeyString("ShipLibrary/RenameFolder"), null, async (a, b) =>
                    {
                        var response = await TwoButtonTextEntryDialog.Show(Strings.GetText("ShipLibrary/RenameFolderMsg"), null, null, null, LibraryParams.Folder.IsNewFileValid);
                        if (response != null)
                        {
                            try
                            {
                                // Moves the folder to a sibling path with the new name in the same
                                // parent directory, which the watcher reports as a rename.
                                Directory.Move(new AbsolutePath(LibraryParams.Folder), new AbsolutePath(LibraryParams.Folder.Directory, response));
                            }
                            catch (Exception ex)
                            {
                                OneButtonDialog.Show(ex.Message);
                            }
                        }
                    });
                    menu.AddItem(Strings.KeyString("ShipLibrary/DeleteFolder"), null, async (a, b) =>
                    {
                        var response = await TwoButtonDialog.Show(Strings.FormatText("ShipLibrary/DeleteFolderFmt", ((Halfling.IO.Path)LibraryParams.Folder).Filename));
                        if (response == TwoButtonDialog.DialogResponse.Confirm)
                        {
                            try
                            {
                                // The single-argument Directory.Delete removes only an empty
                                // folder. A folder that still holds files or sub-folders raises an
                                // exception, which is shown in the dialog.
                                Directory.Delete(LibraryParams.Folder);
                            }
                            catch (Exception ex)
                            {
                                OneButtonDialog.Show(ex.Message);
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
                    // Hands the folder path to the operating system to open.
                    Process.Start(LibraryParams.Folder);
                }
                catch (Exception e2)
                {
                    OneButtonDialog.Show(e2.Message);
                }
            });

            // This item is added only while both of these keyboard states hold at the moment the
            // menu opens.
            if (App.Keyboard.ViShift && App.Keyboard.ViTildeBacktick)
            {
                menu.AddItem("Process Unnamed Ships", null, OnProcessUnnamedShips);
            }

            menu.ShowNearCursor(Root);
        }

        private bool CanReceiveDragAndDrop(Widget source, object data)
        {
            // Dropping an item onto itself is refused.
            if (source == Item)
                return false;

            // A ship file is accepted unless it already sits directly in this folder.
            if (data is SavedShip ss && ss.FilePath.Directory != LibraryParams.Folder)
                return true;

            // A folder is refused when this folder is already its parent, or when IsSubPathOf
            // reports this folder as lying under the dragged one.
            if (data is ShipLibrary.Params p && p.Folder.Directory != LibraryParams.Folder &&
                !LibraryParams.Folder.IsSubPathOf(p.Folder))
                return true;

            return false;
        }

        private void OnReceivedDragAndDrop(object sender, DragAndDropEventArgs e)
        {
            if (e.Data is SavedShip ss)
            {
                // The file keeps its name. If the target folder already has a file with that name,
                // File.Move throws and the message is shown.
                string newPath = System.IO.Path.Combine(LibraryParams.Folder, ss.FilePath.Filename);
                try
                {
                    File.Move(ss.FilePath, newPath);
                }
                catch (Exception err)
                {
                    OneButtonDialog.Show(err.Message);
                }
            }

            if (e.Data is ShipLibrary.Params p)
            {
                string newPath = System.IO.Path.Combine(LibraryParams.Folder, p.Folder.Filename);
                try
                {
                    // A folder move changes the disk only; the watchers of the old and new parents
                    // remove and add the tree nodes.
                    Directory.Move(p.Folder, newPath);
                }
                catch (Exception err)
                {
                    OneButtonDialog.Show(err.Message);
                }
            }
        }

        /// <summary>
        /// Runs the disk work on a background task while a dialog with no buttons is pushed, then
        /// pops that dialog when the task ends.
        /// </summary>
        private async void OnProcessUnnamedShips(object sender, EventArgs e)
        {
            var dialog = new ZeroButtonDialog("Processing unnamed ships...");
            App.Director.PushState(dialog);
            await Task.Run(() =>
            {
                foreach (var shipFile in Directory.GetFiles(LibraryParams.Folder, "*.png"))
                {
                    // Only .png files that do not already end in ".ship.png" are renamed, so files
                    // processed earlier are skipped.
                    if (!shipFile.EndsWith(".ship.png"))
                    {
                        try
                        {
                            // Any failure here, from loading or from naming or moving the file,
                            // falls to the catch block.
                            var ship = Ship.Load(shipFile, 0, true, false, false);
                            string fileName = NameTheFile(ship.Metadata.ShipName);
                            File.Move(shipFile, fileName);
                        }
                        catch
                        {
                            // Files that fail go to an ERRORS sub-folder. If a file with the same
                            // name is already there, the file is left where it is.
                            Directory.CreateDirectory(LibraryParams.Folder / "ERRORS");
                            string filename = System.IO.Path.GetFileName(shipFile);
                            var errorPath = LibraryParams.Folder / "ERRORS" / filename;
                            if (!File.Exists(errorPath))
                                File.Move(shipFile, errorPath);
                        }
                    }
                }
            });
            App.Director.PopState(dialog);
        }

        private string NameTheFile(string shipName)
        {
            // A ship name with characters that are invalid in file names throws, and
            // OnProcessUnnamedShips then moves that file to ERRORS.
            if (shipName != null && shipName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException($"Ship name '{shipName}' is not a valid file name.", nameof(shipName));

            Halfling.IO.Path path = LibraryParams.Folder / (shipName + ".ship.png");
            int i = 2;
            // Adds a counter starting at 2 until a free name is found. For example, for "Falcon",
            // if "Falcon.ship.png" and "Falcon 2.ship.png" exist, the result is "Falcon
            // 3.ship.png".
            while (File.Exists(path))
            {
                path = LibraryParams.Folder / $"{shipName} {i}.ship.png";
                i++;
            }
            return path;
        }
    }
}
