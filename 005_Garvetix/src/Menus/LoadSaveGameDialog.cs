using System;
using System.IO;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.IO;

namespace Garvetix.Menus
{
	/// <summary>
	/// The UI that allows the player to choose a saved game directory to load a saved game from, or save their current game to.
	/// This is always presented as a popup dialog box.
	/// </summary>
	internal class LoadSaveGameDialog : DialogBase
	{
		public event EventHandler<EventArgs> Canceled;
		public event EventHandler<EventArgs> Confirmed;

		public DialogResponse Response { get; private set; }
		/// <summary>
		/// The path depends on the selected tab's folder plus the typed name, e.g. "Base1" on the
		/// manual tab gives SavedGamesFolder/Base1.savedgame. Delete and overwrite checks use this
		/// same path.
		/// </summary>
		public string Filename => _library.Folder / (_savedGameName.Text + ".savedgame");

		public enum DialogResponse
		{
			None,
			Confirmed,
			Canceled
		}

		private const int DEFAULT_WIDTH = 400;
		private const int DEFAULT_HEIGHT = 500;

		private readonly LoadSaveGameDialogMode _mode;
		private readonly WindowBox _window;
		private readonly ListBox _savedGameList;
		private readonly TextEditField _savedGameName;
		private SavedGameLibrary _library;

		public LoadSaveGameDialog(LoadSaveGameDialogMode mode, string defaultGameName = null)
		{
			_mode = mode;

			// Makes sure the manual folder exists, because the manual tab is selected during
			// construction and the library is built on it.
			if (Directory.Exists(Paths.SavedGamesFolder) == false)
			{
				Directory.CreateDirectory(Paths.SavedGamesFolder);
			}

			//
			// Create window panel.
			//

			_window = new WindowBox();
			_window.Size = new IntVector2D(DEFAULT_WIDTH, DEFAULT_HEIGHT);
			// The window can grow but never shrink below its default 400x500 size.
			_window.ResizeController.MinSize = _window.Size;
			_window.TitleTextProvider = GetTitleText(mode);
			_window.CloseButton.Hotkey = Inputs.General.Cancel;
			_window.CloseButton.Clicked += OnCanceled;
			_window.AutoClose = false;
			AddChild(_window);

			//
			// Create hamburger menu.
			//

			var hamburgerMenu = new MenuCategory(WidgetRules.Instance.HamburgerMenu);
			hamburgerMenu.DockMode = DockMode.Right;
			_window.TitleBox.DockedChildren.Add(hamburgerMenu);

			//
			// Create open folder button in hamburger menu.
			//

			hamburgerMenu.AddItem(Strings.KeyString("LoadSaveGame/OpenFolder"), null,
				(a, b) =>
				{
					try
					{
						System.Diagnostics.Process.Start(_library.Folder);
					}
					catch (Exception ex)
					{
						// Failures to open the folder are shown to the player instead of being
						// thrown.
						OneButtonDialog.Show(ex.Message, null);
					}
				});

			//
			// Create content layout.
			//

			var content = new LayoutBox();
			content.AnchorRect = AnchorPresets.Fill;

			// Make content background transparent by default.
			content.NineSlice.Flags = 0;

			// Leave room at the bottom for buttons.
			content.Children.BorderPadding = new Borders(0, 0, 0, 10);
			content.DockedChildren.BorderPadding = new Borders(10);

			content.DockedChildren.WidgetPadding = new Vector2D(10, 10);
			_window.AddChild(content);

			//
			// Create the "okay" button.
			//

			var okayBtn = new Button(WidgetRules.Instance.OkayButton);
			okayBtn.DockMode = DockMode.Bottom;
			okayBtn.Height = 32;
			okayBtn.TextProvider = GetOkayBtnText(mode);
			okayBtn.Hotkey = Inputs.General.Confirm;
			// The button starts disabled and is enabled only once the name field holds at least
			// one character.
			okayBtn.SelfInputActive = false;
			okayBtn.Clicked += OnConfirmed;
			content.DockedChildren.Add(okayBtn);

			//
			// Create the text input for the save game path/name.
			//

			_savedGameName = new TextEditField(TextEditField.Style.Default);
			_savedGameName.DockMode = DockMode.Bottom;
			_savedGameName.Height = 32;
			// The name is editable only when saving. When loading, it is filled from the list
			// selection.
			_savedGameName.SelfActive = (mode == LoadSaveGameDialogMode.Save);
			_savedGameName.StateEnabledTextRenderer.FontSize = 20;
			_savedGameName.TextEditController.CharFilter = CharFilters.FileName;
			_savedGameName.MaxTextLength = 100;
			content.DockedChildren.Add(_savedGameName);

			_savedGameName.TextChanged += (a, b) =>
			{
				SelectGameWithName(_savedGameName.Text);

				// Enable or disable the confirm button based on where there is a path in the save game text edit field.
				okayBtn.SelfInputActive = (_savedGameName.Text.Length > 0);
			};

			//
			// Create tab box for the list of standard file system locations for raw save games.
			//

			var tabBox = new ListBox(TabBox.Default.TabsListBox);
			// The tabs are usable only when loading, so saving always goes to the manual saves
			// folder.
			tabBox.SelfActive = (mode == LoadSaveGameDialogMode.Load);
			content.DockedChildren.Add(tabBox);

			{
				var manualTabButton = new ListItem(TabBox.DefaultTabButton);
				manualTabButton.TextProvider = Strings.KeyString("LoadSaveGame/Manual");
				tabBox.AddChild(manualTabButton);

				manualTabButton.Selected += (a, b) =>
				{
					OnFolderSelected(Paths.SavedGamesFolder);
				};

				if (mode == LoadSaveGameDialogMode.Load)
				{
					var autoSaveTabButton = new ListItem(TabBox.DefaultTabButton);
					autoSaveTabButton.TextProvider = Strings.KeyString("LoadSaveGame/Auto");
					tabBox.AddChild(autoSaveTabButton);

					autoSaveTabButton.Selected += (a, b) =>
					{
						OnFolderSelected(Paths.AutoSavesFolder);
					};

					var quickSaveTabButton = new ListItem(TabBox.DefaultTabButton);
					quickSaveTabButton.TextProvider = Strings.KeyString("LoadSaveGame/Quick");
					tabBox.AddChild(quickSaveTabButton);

					quickSaveTabButton.Selected += (a, b) =>
					{
						OnFolderSelected(Paths.QuickSavesFolder);
					};
				}

				_savedGameList = new ListBox();
				_savedGameList.AnchorRect = AnchorPresets.Fill;
				content.AddChild(_savedGameList);
				_savedGameList.SelectionManager.WidgetSelected += (a, b) =>
				{
					// Update text box to show the selected save game.
					if (_savedGameList.SelectedWidget != null)
					{
						okayBtn.SelfInputActive = false;
						// Setting Text raises TextChanged, whose handler reselects by name and
						// re-enables the button whenever the name is non-empty.
						_savedGameName.Text = _savedGameList.SelectedWidget.Text;
					}
				};

				// Selecting the manual tab runs OnFolderSelected, which creates _library. This
				// must happen after _savedGameList exists and before anything reads Filename or
				// opens the folder.
				manualTabButton.IsSelected = true;
			}

			//
			// Set save game name.
			//

			if (defaultGameName != null)
			{
				// This comes after the tab selection because, in load mode, OnFolderSelected
				// clears the name field. Setting it earlier would be wiped out.
				_savedGameName.Text = GameRoot.GetNameFromFilename(defaultGameName);
			}

			// show the text caret (blinking) if this is a save dialog
			if (mode == LoadSaveGameDialogMode.Save)
			{
				_savedGameName.FocusController.RequestFocus();
				_savedGameName.TextSelection.SelectAll();
			}

			//
			// Add window tweens.
			//

			WidgetRules.AddDialogTweens(this, _window);
		}

		/// <summary>
		/// Shows the dialog with the given mode and returns the chosen saved game filename, or null if it was canceled.
		/// </summary>
		public static async Task<string> Show(LoadSaveGameDialogMode mode, string defaultGameName = null)
		{
			var lsgd = new LoadSaveGameDialog(mode, defaultGameName);
			await App.Director.PushState(lsgd);
			// Returns null when the dialog was canceled or closed without confirming.
			return lsgd.Response == DialogResponse.Confirmed ? lsgd.Filename : null;
		}

		private void OnFolderSelected(AbsolutePath folder)
		{
			// Each tab switch replaces the library, so the old one is disposed here. The last one
			// is disposed in Popped.
			_library?.Dispose();

			_library = new SavedGameLibrary(folder);
			if (_mode == LoadSaveGameDialogMode.Load)
			{
				// clear the save game text input because we switched data sources - we can't tell if it should stay the same or reset.
				_savedGameName.Text = "";
			}

			var contextMenu = new ContextMenu();
			contextMenu.AddItem(
				Strings.KeyString("LoadSaveGame/Delete"),
				null,
				async (a, b) =>
				{
					var savedGameName = _savedGameList.SelectedWidget.Text;
					var doAction = Inputs.General.SuppressConfirmation
						|| await TwoButtonDialog.Show(Strings.FormatText("LoadSaveGame/ConfirmDeleteFmt", savedGameName)) == TwoButtonDialog.DialogResponse.One;
					if (doAction)
					{
						// Deletes the file named by the text field and current folder, which the
						// selection filled in.
						File.Delete(Filename);
						// An empty name disables the confirm button and clears the list selection
						// through TextChanged.
						_savedGameName.Text = "";
					}
				});

			_savedGameList.Children.BindToData(_library, filename =>
			{
				// dataToWidget
				var li = new ListItem();
				li.Text = GameRoot.GetNameFromFilename(filename);
				li.DoubleClicked += OnConfirmed;
				li.ConfigureAltClick(Inputs.General.UIAltClick, (a, b) =>
				{
					// Selecting the item first copies its name into the text field, so the Delete
					// action targets the item that was alt-clicked.
					li.IsSelected = true;
					contextMenu.ShowNearCursor(this);
				});
				return li;
			});
		}

		protected override void Pushed()
		{
			base.Pushed();
			// Centers the window on screen, e.g. a 1920x1080 screen puts the 400x500 window at
			// (760, 290).
			_window.Location = ScaledBoundsProvider.ScreenRect.Center - _window.Size / 2;
		}

		protected override void Popped()
		{
			base.Popped();
			_library?.Dispose();
		}

		private void OnCanceled(object sender, EventArgs e)
		{
			Response = DialogResponse.Canceled;

			// Response is set before popping so Show, awaiting PushState, reads the final answer.
			App.Director.PopState(this);
			Canceled?.Invoke(this, EventArgs.Empty);
		}

		private async void OnConfirmed(object sender, EventArgs e)
		{
			// confirm overwrite if save game with this name already exists
			var doAction = _mode != LoadSaveGameDialogMode.Save
				|| !File.Exists(Filename)
				|| await TwoButtonDialog.Show(Strings.GetText("LoadSaveGame/ConfirmOverwrite")) == TwoButtonDialog.DialogResponse.One;
			if (doAction)
			{
				Response = DialogResponse.Confirmed;

				// If the overwrite prompt is declined, the dialog stays open and Response is
				// unchanged.
				App.Director.PopState(this);
				Confirmed?.Invoke(this, EventArgs.Empty);
			}
		}

		private static ITextProvider GetTitleText(LoadSaveGameDialogMode mode)
		{
			switch (mode)
			{
				case LoadSaveGameDialogMode.Load:
					return Strings.KeyString("LoadSaveGame/TitleLoad");

				case LoadSaveGameDialogMode.Save:
					return Strings.KeyString("LoadSaveGame/TitleSave");

				default:
					// Only Load and Save are supported. Any other mode fails construction.
					throw new NotSupportedException($"LoadSaveGameDialogMode '{mode}' is not supported.");
			}
		}

		private static ITextProvider GetOkayBtnText(LoadSaveGameDialogMode mode)
		{
			switch (mode)
			{
				case LoadSaveGameDialogMode.Load:
					return Strings.KeyString("LoadSaveGame/OkayLoad");

				case LoadSaveGameDialogMode.Save:
					return Strings.KeyString("LoadSaveGame/OkaySave");

				default:
					throw new NotSupportedException($"LoadSaveGameDialogMode '{mode}' is not supported.");
			}
		}

		private void SelectGameWithName(string name)
		{
			foreach (var w in _savedGameList.Children)
			{
				// Matching ignores case, so typing "base1" selects "Base1". If nothing matches,
				// the selection is cleared instead of keeping a stale item.
				if (w.Text.Equals(name, StringComparison.CurrentCultureIgnoreCase))
				{
					_savedGameList.SelectedWidget = w;
					return;
				}
			}

			_savedGameList.SelectedWidget = null;
		}
	}
}
