/*
 * Runs a load-or-save dialog: the player picks a saved-game file to load or types a name to save
 * under. Show builds the dialog and pushes it as a director state. Once that await completes, it
 * returns Filename if Response is Confirmed and null otherwise. OnFolderSelected rebuilds the list
 * whenever a folder is chosen: it replaces the task queue and library, then binds one list item
 * per file. Each item starts a queued background read of its header and thumbnail, and the results
 * are applied on the main thread. Choosing an item copies its name into the name field, which
 * together with the current folder makes up Filename.
 */
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.IO;
using Halfling.Performance;
using Microsoft.VisualBasic.FileIO;
using System;
using System.IO;
using System.Threading.Tasks;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Input;
using Garvetix.Localization;

namespace Garvetix.Gui
{
	internal partial class LoadSaveGameDialog : DialogBase, IDisposable
	{
		/// <summary>
		/// Stays None until OnCanceled or OnConfirmed sets it, just before the state is popped.
		/// </summary>
		public enum DialogResponse
		{
			None,
			Confirmed,
			Canceled,
		}

		const int DEFAULT_WIDTH = 600;
		/// <summary>
		/// Also used as the minimum size, so the window can grow but never shrink below this.
		/// </summary>
		const int DEFAULT_HEIGHT = 547;

		readonly LoadSaveGameDialogMode _mode;
		/// <summary>
		/// Null makes every item selectable; otherwise it is called with the mode read from each
		/// file's header, which may be null.
		/// </summary>
		readonly Predicate<string> _gameModeFilter;
		readonly WindowBox _window;
		readonly ListBox<ImageListItem> _savedGameList;
		readonly TextEditField _savedGameName;

		/// <summary>
		/// Replaced on each folder change; the old one is disposed there, and the last one in
		/// PoppedDelayed.
		/// </summary>
		SavedGameLibrary _library;
		/// <summary>
		/// Set only by OnClickLoadFile; once set, Filename ignores the folder and the name field.
		/// </summary>
		string _overrideFilename;
		/// <summary>
		/// Runs the header and thumbnail reads for the current folder; a new queue is made per
		/// folder and the old one disposed, and the tasks check IsAborting so stale work stops
		/// early.
		/// </summary>
		ThreadedTaskQueue _taskQueue;

		public DialogResponse Response { get; private set; }
		/// <summary>
		/// With the saved games folder and the name "Base", this yields that folder /
		/// "Base.savedgame".
		/// </summary>
		public string Filename => _overrideFilename ?? (_library.Folder / (_savedGameName.Text + ".savedgame"));

		public event EventHandler<EventArgs> Canceled;
		public event EventHandler<EventArgs> Confirmed;

		/// <summary>
		/// Frees the thumbnail textures created for the list items and the task queue; Show
		/// arranges for this to run once the dialog stops rendering.
		/// </summary>
		public void Dispose()
		{
			foreach(var item in _savedGameList.Children)
				item.ImageSprite.Texture?.Dispose();

			_taskQueue?.Dispose(false);
		}

		/// <summary>
		/// The window lists the saved games of one folder at a time, with buttons for the
		/// folders on the left and the game's name, the okay and the cancel buttons below.
		/// <paramref name="gameModeFilter"/>, when given, leaves only games of the modes it
		/// accepts selectable.
		/// </summary>
		LoadSaveGameDialog(LoadSaveGameDialogMode mode, string defaultGameName, Predicate<string> gameModeFilter)
		{
			_mode = mode;
			_gameModeFilter = gameModeFilter;

			_window = new WindowBox();
			_window.Size = new Vector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
			// The default size becomes the lower bound for resizing.
			_window.ResizeController.MinSize = _window.Size;
			_window.BoundsProvider = RootWidget;
			_window.TitleTextProvider = GetTitleText(mode);
			// Closing goes through OnCanceled, which pops this state.
			_window.AutoClose = false;
			_window.CloseButton.Hotkey = Inputs.General.Cancel;
			_window.CloseButton.Clicked += OnCanceled;
			AddChild(_window);

			var folderBox = new LayoutBox();
			folderBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			folderBox.DockMode = DockMode.Left;
			folderBox.Width = 150;
			folderBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			folderBox.Children.BorderPadding = new Borders(10);
			folderBox.Children.WidgetPadding = new Vector2(10);
			_window.DockedChildren.Add(folderBox);

			folderBox.AddChild(CreateButton("LoadSaveGame/SavedGames", OnClickSavedGamesFolder));
			// Auto and quick saves are written by the game itself, so they are only offered for
			// loading.
			if(mode == LoadSaveGameDialogMode.Load)
			{
				folderBox.AddChild(CreateButton("LoadSaveGame/AutoSaves", OnClickAutoSavesFolder));
				folderBox.AddChild(CreateButton("LoadSaveGame/QuickSaves", OnClickQuickSavesFolder));
				folderBox.AddChild(CreateButton("LoadSaveGame/LoadFile", OnClickLoadFile));
			}
			// Offered in both modes; opens the folder currently shown, not always the saved games
			// folder.
			folderBox.AddChild(CreateButton("LoadSaveGame/OpenFolder", OnClickFolder));

			var bottomBox = new LayoutBox();
			bottomBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			bottomBox.NineSlice.Flags = NineSliceFlags.FlipVertical;
			bottomBox.DockMode = DockMode.Bottom;
			bottomBox.Height = 60;
			bottomBox.DockedChildren.BorderPadding = new Borders(10);
			bottomBox.DockedChildren.WidgetPadding = new Vector2(10);
			_window.DockedChildren.Insert(0, bottomBox);

			var cancelBtn = new Button();
			cancelBtn.TextProvider = Strings.KeyString("Misc/Cancel");
			cancelBtn.DockMode = DockMode.Right;
			cancelBtn.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
			cancelBtn.AutoSize.WidthPadding = 40;
			cancelBtn.Clicked += OnCanceled;
			bottomBox.DockedChildren.Add(cancelBtn);

			var okayBtn = new Button(WidgetRules.Instance.OkayButton);
			okayBtn.TextProvider = GetOkayBtnText(mode);
			okayBtn.DockMode = DockMode.Right;
			okayBtn.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
			okayBtn.AutoSize.WidthPadding = 40;
			okayBtn.Hotkey = Inputs.General.Confirm;
			okayBtn.Clicked += OnConfirmed;
			bottomBox.DockedChildren.Add(okayBtn);

			_savedGameName = new TextEditField();
			_savedGameName.DockMode = DockMode.Fill;
			_savedGameName.MaxTextLength = 100;
			// The typed text becomes part of a file name, so only characters allowed by
			// CharFilters.FileName can be entered.
			_savedGameName.TextEditController.CharFilter = CharFilters.FileName;
			// A game is only chosen from the list when loading; when saving the name is typed.
			_savedGameName.SelfInputActive = mode == LoadSaveGameDialogMode.Save;
			bottomBox.DockedChildren.Add(_savedGameName);

			_savedGameList = new ListBox<ImageListItem>();
			_savedGameList.AnchorRect = AnchorPresets.Fill;
			_savedGameList.NineSlice.Flags = NineSliceFlags.None;
			// Selecting an item puts its bare name (UserData, without extension) into the name
			// field, which is what Filename and the delete action then use.
			_savedGameList.SelectionManager.WidgetSelected += (a, b) =>
			{
				if(_savedGameList.SelectedWidget is { } item)
					_savedGameName.Text = (string)item.UserData;
			};
			_window.AddChild(_savedGameList);

			// The okay button works only while the name points at something to load or save.
			this.RootWidget.BeforeInputWhileActive((a, b) =>
			{
				// In Load mode, a name taken from an item that the mode filter left disabled keeps
				// okay disabled; in Save mode any non-empty name is enough.
				okayBtn.SelfInputActive = _overrideFilename != null || (_savedGameName.Text.Length > 0
					&& (mode == LoadSaveGameDialogMode.Save || (_savedGameList.SelectedWidget?.IsInputActive ?? false)));
			});

			// Opens on the saved games folder; a default name then selects the first item with
			// that name, or clears the selection if none matches.
			OnFolderSelected(Paths.SavedGamesFolder);
			if(defaultGameName != null)
			{
				_savedGameName.Text = defaultGameName;
				SelectGameWithName(defaultGameName);
			}

			WidgetRules.AddDialogTweens(this, _window);
			WidgetRules.AddBlur(_window);

			static Button CreateButton(string textKey, EventHandler<EventArgs> clicked)
			{
				var button = new Button();
				button.Height = 32;
				button.TextProvider = Strings.KeyString(textKey);
				button.Clicked += clicked;
				return button;
			}
		}

		public static async Task<string> Show(LoadSaveGameDialogMode mode, string defaultGameName = null,
			Predicate<string> gameModeFilter = null)
		{
			var lsgd = new LoadSaveGameDialog(mode, defaultGameName, gameModeFilter);
			await App.Director.PushState(lsgd);

			// If rendering already stopped, dispose now; otherwise wait for RenderingDeactivated,
			// so thumbnails stay valid while the dialog is still drawn.
			if(!lsgd.RootWidget.IsRenderingActive)
				lsgd.Dispose();
			else
				lsgd.RootWidget.RenderingDeactivated += (a, b) => lsgd.Dispose();

			return (lsgd.Response == DialogResponse.Confirmed)
				? lsgd.Filename
				: null;
		}

		/// <summary>
		/// overrideName, when given, is shown as the display name for every item of the folder,
		/// while UserData keeps each file's own name.
		/// </summary>
		void OnFolderSelected(AbsolutePath folder, string overrideName = null)
		{
			_taskQueue?.Dispose(false);
			_taskQueue = new ThreadedTaskQueue();

			_library?.Dispose();
			_library = new SavedGameLibrary(folder);

			// Textures of the previous folder's items are released before the list is rebound to
			// the new library.
			foreach(var item in _savedGameList.Children)
				item.ImageSprite.Texture?.Dispose();

			// In Load mode the old name belongs to another folder, so it is cleared; in Save mode
			// the typed name is kept.
			if(_mode == LoadSaveGameDialogMode.Load)
				_savedGameName.Text = "";

			// One context menu serves all items of this folder; it acts on the currently selected
			// item.
			var contextMenu = new ContextMenu();
			contextMenu.AddItem(Strings.KeyString("LoadSaveGame/Delete"), null, async (a, b) =>
			{
				// The name shown in the question comes from the selected item, but the file
				// removed is Filename, built from the name field that the selection filled.
				var file = (string)_savedGameList.SelectedWidget.UserData;

				bool delete;

				// With confirmation suppressed, deletion proceeds without asking.
				if(Inputs.General.SuppressConfirmation)
					delete = true;
				else
				{
					var response = await TwoButtonDialog.Show(Strings.FormatText("LoadSaveGame/ConfirmDeleteFmt",
						StringTools.EscapeForXml(file)));
					delete = (response == TwoButtonDialog.DialogResponse.Okay);
				}

				if(delete)
				{
					try
					{
						// The file goes to the recycle bin; only error dialogs from the system are
						// shown.
						FileSystem.DeleteFile(Filename, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
					}
					catch(Exception ex)
					{
						// On failure the message is shown and the name field is left as it was.
						OneButtonDialog.Show(StringTools.EscapeForXml(ex.Message));
						return;
					}

					_savedGameName.Text = "";
				}
			});

			// Builds one list item for each file in the library; the lambda below is the item
			// factory.
			_savedGameList.Children.BindToData(_library, filename =>
				{
					// Items start disabled when a mode filter exists and are enabled only after
					// the header has been read and passes the filter.
					var li = new ImageListItem
					{
						UserData = GetNameFromFilename(filename),

						SelfInputActive = _gameModeFilter == null,

						Height = 96,

						SelectedTextRenderer = {XmlFormatting = true, Padding = new Borders(10)},

						StateNormalTextRenderer = {XmlFormatting = true, Padding = new Borders(10)},
						StateHighlightedTextRenderer = {XmlFormatting = true, Padding = new Borders(10)},
						StatePressedTextRenderer = {XmlFormatting = true, Padding = new Borders(10)},
						StateDisabledTextRenderer = {XmlFormatting = true, Padding = new Borders(10)},
					};

					li.ImageRectController.InnerRectMode = InnerRectMode.Fill;
					// The thumbnail area is 160 by 90, with the picture fitted and centered inside
					// it.
					li.ImageRectController.InnerRectSize = new Vector2(160, 90);
					li.ImageRectController.BorderPadding = new Borders(3, 3, 0, 3);

					li.ImageSprite.ScaleMode = SpriteScaleMode.FitCenter;

					// Adds a black sprite of the thumbnail size, inserted ahead of ImageSprite in
					// the component list, as a backdrop for the thumbnail.
					var spriteController = new WidgetSingleSprite(li.ImageSprite.RectProvider);
					spriteController.CopySettingsFrom(li.ImageSprite);
					spriteController.CopySpriteFrom(new Sprite(null, Color.Black, li.ImageRectController.InnerRectSize, Rect.Zero));

					li.Components.Insert(li.Components.IndexOf(li.ImageSprite), spriteController);

					// The renderers use XML formatting, so the name is escaped before it goes into
					// the markup.
					string name = StringTools.EscapeForXml(overrideName ?? GetNameFromFilename(filename));

					// Builds the item text: the bold name at size 20, a small spacer, then the
					// mode name and the half-transparent date at size 14.
					void SetDateAndName(string date, string modeName)
					{
						li.Text = "<s20>"
							+ $"<b>{name}</b>"
							+ $"</s20>"
							+ "<s6>\n\n</s6>"
							+ $"<s14>{modeName}"
							+ $"\n<color r='255' g='255' b='255' a='127'>{date}</color></s14>";
					}

					// Single spaces stand in until the header has been read.
					SetDateAndName(" ", " ");

					// Double-clicking confirms right away with this item's name.
					li.DoubleClicked += OnConfirmed;
					// Alt-click selects the item first, so the context menu and Filename refer to
					// it.
					li.ConfigureAltClick(Inputs.General.UIAltClick, (a, b) =>
					{
						li.IsSelected = true;
						contextMenu.ShowNearCursor(this);
					}, WidgetRules.Instance.RightClickCursor);

					// async void, so every expected cancellation is caught inside; either a direct
					// TaskCanceledException or one wrapped as an inner exception ends the refresh
					// silently.
					async void StartRefreshSummaryInfo()
					{
						try
						{
							await _taskQueue.Run(ttq =>
							{
								GameRoot.GetHeaderInfo(filename, out var mode, out byte[] thumbnailData);

								// Uses the "g" format, the current culture's short date and short
								// time.
								var date = File.GetLastWriteTime(filename).ToString("g");

								string modeName;

								// The mode name is looked up under mode + "Config/Name", e.g. mode
								// "Arena" gives "ArenaConfig/Name"; a null mode or a missing key
								// falls back to Misc/Unknown.
								if(mode == null || !Strings.TryGetText(mode + "Config/Name", out modeName))
									modeName = Strings.GetText("Misc/Unknown");

								// Checked between the slow steps so that work for a disposed queue
								// stops as soon as possible.
								if(ttq.IsAborting)
									throw new TaskCanceledException();

								Texture tex;

								if(thumbnailData != null)
								{
									using(var ms = new MemoryStream(thumbnailData))
									using(var texData = TextureData.LoadFrom(ms))
									{
										if(ttq.IsAborting)
											throw new TaskCanceledException();

										var size = texData.PixelSize;

										// The pixel size is taken before padding to a power of 2
										// and passed to Create, so the texture keeps the picture's
										// real size.
										if(App.Graphics.Capabilities.RequiresPowerOf2Textures)
											texData.MakePowerOf2();

										tex = App.Graphics.Textures.Create(texData, TextureSampleMode.Linear, TextureUVMode.Clamp,
											TextureUVMode.Clamp, PerformanceMode.Static, size);
									}
								}
								else
									tex = null;

								if(ttq.IsAborting)
									throw new TaskCanceledException();

								// Widget changes must happen on the main thread; the values
								// computed here are handed over in the closure.
								App.Director.ExecuteOnMainThread(() =>
								{
									// Now that the mode is known, the filter decides whether this
									// item can be chosen.
									li.SelfInputActive = _gameModeFilter == null || _gameModeFilter(mode);

									SetDateAndName(date, modeName);

									if(tex != null)
										li.ImageSprite.CopySpriteFrom(tex);
								});
							});
						}
						catch(TaskCanceledException)
						{
						}
						catch(Exception ex) when(ex.InnerException is TaskCanceledException)
						{
						}
					}

					StartRefreshSummaryInfo();

					return li;
				},
				null);
		}

		/// <summary>
		/// Releases the last library once the state has finished popping.
		/// </summary>
		protected override void PoppedDelayed()
		{
			base.PoppedDelayed();

			_library?.Dispose();
		}

		/// <summary>
		/// Response is set before popping so that Show reads Canceled after its await.
		/// </summary>
		void OnCanceled(object sender, EventArgs e)
		{
			Response = DialogResponse.Canceled;
			App.Director.PopState(this);

			Canceled?.Invoke(this, EventArgs.Empty);
		}

		async void OnConfirmed(object sender, EventArgs e)
		{
			// Only saving over an existing file asks first; declining leaves the dialog open and
			// Response unchanged.
			if(_mode == LoadSaveGameDialogMode.Save && File.Exists(Filename))
			{
				var overwrite = await TwoButtonDialog.Show(Strings.GetText("LoadSaveGame/ConfirmOverwrite"));

				if(overwrite != TwoButtonDialog.DialogResponse.Okay)
					return;
			}

			Response = DialogResponse.Confirmed;
			App.Director.PopState(this);

			Confirmed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Any mode other than Load or Save throws, as does GetOkayBtnText.
		/// </summary>
		static ITextProvider GetTitleText(LoadSaveGameDialogMode mode)
		{
			switch(mode)
			{
				case LoadSaveGameDialogMode.Load:
					return Strings.KeyString("LoadSaveGame/TitleLoad");

				case LoadSaveGameDialogMode.Save:
					return Strings.KeyString("LoadSaveGame/TitleSave");

				default:
					throw new NotSupportedException($"LoadSaveGameDialogMode '{mode}' is not supported.");
			}
		}

		static ITextProvider GetOkayBtnText(LoadSaveGameDialogMode mode)
		{
			switch(mode)
			{
				case LoadSaveGameDialogMode.Load:
					return Strings.KeyString("LoadSaveGame/OkayLoad");

				case LoadSaveGameDialogMode.Save:
					return Strings.KeyString("LoadSaveGame/OkaySave");

				default:
					throw new NotSupportedException($"LoadSaveGameDialogMode '{mode}' is not supported.");
			}
		}

		/// <summary>
		/// "C:\Saves\Base.SAVEDGAME" gives "Base" (the extension match ignores case); "notes.txt"
		/// is returned as "notes.txt".
		/// </summary>
		static string GetNameFromFilename(string filename)
		{
			filename = Path.GetFileName(filename);

			return (filename.EndsWith(".savedgame", StringComparison.OrdinalIgnoreCase)
					? filename.Substring(0, filename.Length - ".savedgame".Length)
					: filename);
		}

		/// <summary>
		/// Matches names ignoring case under the current culture and selects the first match; with
		/// no match the selection is cleared.
		/// </summary>
		void SelectGameWithName(string name)
		{
			foreach(var item in _savedGameList.Children)
			{
				var itemName = (string)item.UserData;

				if(itemName.Equals(name, StringComparison.CurrentCultureIgnoreCase))
				{
					_savedGameList.SelectedWidget = item;
					return;
				}
			}

			_savedGameList.SelectedWidget = null;
		}

		/// <summary>
		/// Opens the current library folder through the shell; any error is shown in a dialog.
		/// </summary>
		void OnClickFolder(object a, EventArgs b)
		{
			try { Util.ShellExecute(_library.Folder); }
			catch(Exception ex) { OneButtonDialog.Show(ex.Message); }
		}

		/// <summary>
		/// Lets the player pick any .savedgame file through the system picker; on OK it becomes the
		/// override and is confirmed at once, and cancelling changes nothing.
		/// </summary>
		void OnClickLoadFile(object a, EventArgs b)
		{
			var filePicker = new OpenFileDialog();
			filePicker.Filter = "Garvetix Saved Game (*.savedgame)|*.savedgame";
			filePicker.RestoreDirectory = true;

			var response = filePicker.ShowDialog();

			if(response == DialogResult.OK)
			{
				_overrideFilename = filePicker.FileName;
				OnConfirmed(null, null);
			}
		}

		void OnClickSavedGamesFolder(object a, EventArgs b)
			=> OnFolderSelected(Paths.SavedGamesFolder);

		/// <summary>
		/// Auto and quick saves are all listed under one localized display name.
		/// </summary>
		void OnClickAutoSavesFolder(object a, EventArgs b)
			=> OnFolderSelected(Paths.AutoSavesFolder, Strings.GetText("LoadSaveGame/AutoSave"));

		void OnClickQuickSavesFolder(object a, EventArgs b)
			=> OnFolderSelected(Paths.QuickSavesFolder, Strings.GetText("LoadSaveGame/QuickSave"));
	}
}
