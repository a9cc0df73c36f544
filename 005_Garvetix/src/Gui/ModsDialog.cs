/*
 * Lets the player review the installed mods, turn each on or off, install one from a zip archive,
 * uninstall or package one, and open the mod folders or community pages. Each list row is a
 * ModItem that pairs a selectable entry with an on/off toggle. Toggling a row updates its label
 * and the dialog's Activate and Deactivate buttons. Choices stay in the rows until Okay writes the
 * enabled folder names to Settings.EnabledMods and offers a restart if they changed. The list is
 * rebuilt after installs and uninstalls, keeping each row's unsaved state by folder, and mod load
 * errors are shown one dialog at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Xml;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Mods;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Platforms;

namespace Garvetix.Gui
{
	class ModsDialog : DialogBase
	{
		/// <summary>
		/// One row: the list entry fills the row starting 32 pixels in, and the 32-pixel-wide
		/// toggle sits in that left gap.
		/// </summary>
		class ModItem : LayoutBox, ISelectableWidget
		{
			ModsDialog _dialog;
			ListItem _item;
			ToggleButton _toggle;

			public ModInfo ModInfo { get; }

			ISelectionManager ISelectableWidget.SelectionManager
			{
				set => _item.SelectionController.SelectionManager = value;
			}

			public bool IsSelected
			{
				set => _item.IsSelected = value;
			}

			/// <summary>
			/// The toggle's state is the only store of the row's pending choice; nothing reaches
			/// Settings until Okay.
			/// </summary>
			public bool IsModEnabled
			{
				get => _toggle.IsSelected;
				set => _toggle.IsSelected = value;
			}


			/// <summary>
			/// A non-null overrideEnabled wins over the saved settings, which lets a rebuilt list
			/// keep unsaved choices. A null value falls back to whether the mod's folder name is in
			/// Settings.EnabledMods.
			/// </summary>
			public ModItem(ModsDialog dialog, ModInfo modInfo, bool? overrideEnabled)
			{
				if (dialog == null) throw new ArgumentNullException(nameof(dialog));
				if (modInfo == null) throw new ArgumentNullException(nameof(modInfo));

				_dialog = dialog;
				ModInfo = modInfo;
				NineSlice.Flags = NineSliceFlags.None;
				Height = 32;

				_item = new ListItem();
				_item.PercentileRect = new Rect(0, 0, 100, 100);
				_item.SelectedTextRenderer.XmlFormatting = true;
				_item.StateNormalTextRenderer.XmlFormatting = true;
				_item.StateHighlightedTextRenderer.XmlFormatting = true;
				_item.StatePressedTextRenderer.XmlFormatting = true;
				_item.StateDisabledTextRenderer.XmlFormatting = true;
				_item.Left = 32;
				// Double-clicking the entry flips the toggle, the same as clicking it.
				_item.DoubleClicked += (_, e) =>
				{
					this.IsModEnabled = !IsModEnabled;
				};
				AddChild(_item);
				// The selection controller is moved from the entry onto the row, which is the
				// widget the ListBox<ModItem> holds. The SelectionManager setter above passes the
				// manager to that same controller.
				_item.Components.Remove(_item.SelectionController);
				Components.Add(_item.SelectionController);

				_toggle = new ToggleButton(WidgetRules.Instance.TogglePowerButton);
				_toggle.PercentileRect = new Rect(0, 0, 0, 100);
				_toggle.Width = 32;
				_toggle.IsSelected = overrideEnabled ?? Settings.EnabledMods.Contains(modInfo.Folder.Filename);
				AddChild(_toggle);

				// The label is set from the initial toggle state before the handlers are attached.
				_item.TextProvider = GetText(_toggle.IsSelected);
				// Selected only runs the compatibility check when the toggle turns on;
				// SelectionChanged follows both directions.
				_toggle.Selected += OnEnabled;
				_toggle.SelectionChanged += OnEnabledOrDisabled;
			}

			/// <summary>
			/// Picks the on or off format and fills in the mod's name. The entry's renderers have
			/// XML formatting on, so these localized formats may carry markup.
			/// </summary>
			ITextProvider GetText(bool enabled)
			{
				if (enabled)
				{
					return Strings.KeyStringFmt("Mods/ModOnFmt", this.ModInfo.Name);
				}
				else
				{
					return Strings.KeyStringFmt("Mods/ModOffFmt", this.ModInfo.Name);
				}
			}

			/// <summary>
			/// Runs only when the toggle turns on. For a mod that is not compatible with this game
			/// version it asks for confirmation: Button2 turns the toggle back off, and any other
			/// answer keeps it on.
			/// </summary>
			async void OnEnabled(Object sender, EventArgs e)
			{
				if (!ModInfo.IsCompatibleWithGameVersion())
				{
					var result = await TwoButtonDialog.Show(Strings.GetText("Mods/IncompatibleWarning"));
					if (result == TwoButtonDialog.DialogResponse.Button2)
					{
						_toggle.IsSelected = false;
					}
				}
			}

			/// <summary>
			/// Keeps the label and the dialog's Activate and Deactivate buttons in step with the
			/// toggle.
			/// </summary>
			void OnEnabledOrDisabled(Object sender, EventArgs e)
			{
				_item.TextProvider = GetText(_toggle.IsSelected);
				_dialog.RefreshToggleButtons();
			}
		}

		/// <summary>
		/// Used as both the window's starting size and its minimum size.
		/// </summary>
		const int DEFAULT_WIDTH = 700;
		const int DEFAULT_HEIGHT = 500;

		readonly WindowBox _window;
		readonly ListBox<ModItem> _mods;
		readonly ScrollBox _descBox;
		readonly Button _activateBtn;
		readonly Button _deactivateBtn;

		/// <summary>
		/// The installed mods on the left, the selected one's description on the right, the folder
		/// and link menu in the title bar, and Okay, Cancel and the on/off buttons along the bottom.
		/// </summary>
		public ModsDialog()
		{
			var toolTipLabel = new ToolTipLabel();
			AddDropTarget(toolTipLabel);
			ToolTipDisplay = toolTipLabel;

			_window = new WindowBox();
			_window.Size = new Vector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
			_window.ResizeController.MinSize = _window.Size;
			_window.BoundsProvider = RootWidget;
			_window.TitleTextProvider = Strings.KeyString("Mods/DialogName");
			// With AutoClose off, the close button and the Cancel hotkey go through
			// OnCancelClicked, so closing the window drops pending toggles just as Cancel does.
			_window.AutoClose = false;
			_window.CloseButton.Hotkey = Inputs.General.Cancel;
			_window.CloseButton.Clicked += OnCancelClicked;
			AddChild(_window);

			// The hamburger menu docks at the right of the title bar and holds the install,
			// show-folder and find items.
			var menu = new MenuCategory(WidgetRules.Instance.HamburgerMenu);
			menu.DockMode = DockMode.Right;
			menu.AddItem(Strings.KeyString("Mods/InstallMod"), null, OnInstallModClicked);
			var folderMenu = menu.AddSubCategory(Strings.KeyString("Mods/ShowFolder"));
			folderMenu.AddItem(Strings.KeyString("Mods/BuiltInFolder"), null, OnShowBuiltInFolderClicked);
			folderMenu.AddItem(Strings.KeyString("Mods/UserFolder"), null, OnShowUserFolderClicked);
			menu.AddSeparator();
			menu.AddItem(Strings.KeyString("Mods/FindMods"), null, OnFindModsClicked);
			menu.AddItem(Strings.KeyString("Mods/FindTranslations"), null, OnFindTranslationsClicked);
			_window.TitleBox.DockedChildren.Add(menu);

			var bottomBox = new LayoutBox();
			bottomBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			bottomBox.DockMode = DockMode.Bottom;
			bottomBox.Height = 60;
			bottomBox.DockedChildren.BorderPadding = new Borders(10);
			bottomBox.DockedChildren.WidgetPadding = new Vector2(10);
			_window.DockedChildren.Add(bottomBox);

			var okayBtn = new Button(WidgetRules.Instance.OkayButton);
			okayBtn.PercentileWidth = 20;
			okayBtn.TextProvider = Strings.KeyString("Misc/Okay");
			okayBtn.Hotkey = Inputs.General.Confirm;
			okayBtn.Clicked += OnOkayClicked;
			bottomBox.DockedChildren.Add(okayBtn);

			var cancelBtn = new Button();
			cancelBtn.PercentileWidth = 20;
			cancelBtn.TextProvider = Strings.KeyString("Misc/Cancel");
			cancelBtn.Clicked += OnCancelClicked;
			bottomBox.DockedChildren.Add(cancelBtn);

			_deactivateBtn = new Button();
			_deactivateBtn.DockMode = DockMode.Right;
			_deactivateBtn.PercentileWidth = 20;
			_deactivateBtn.TextProvider = Strings.KeyString("Mods/Deactivate");
			_deactivateBtn.Clicked += OnDeactivateClicked;
			bottomBox.DockedChildren.Add(_deactivateBtn);

			_activateBtn = new Button();
			_activateBtn.DockMode = DockMode.Right;
			_activateBtn.PercentileWidth = 20;
			_activateBtn.TextProvider = Strings.KeyString("Mods/Activate");
			_activateBtn.Clicked += OnActivateClicked;
			bottomBox.DockedChildren.Add(_activateBtn);

			// The list takes the left half of the window; the description box below is added as a
			// plain child anchored to fill.
			_mods = new ListBox<ModItem>();
			_mods.DockMode = DockMode.Left;
			_mods.PercentileWidth = 50;
			_mods.SelectionManager.WidgetSelected += OnModSelected;
			_mods.SelectionManager.WidgetDeselected += OnModDeselected;
			_window.DockedChildren.Add(_mods);

			_descBox = new ScrollBox();
			_descBox.AnchorRect = AnchorPresets.Fill;
			_descBox.NineSlice.Flags = NineSliceFlags.None;
			_descBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			_descBox.Children.BorderPadding = new Borders(10);
			_descBox.Children.WidgetPadding = new Vector2(10);
			_descBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
			_window.AddChild(_descBox);

			// No row is selected yet, so this makes both on/off buttons inactive.
			RefreshToggleButtons();

			WidgetRules.AddDialogTweens(this, _window);
		}

		protected override void Pushed()
		{
			base.Pushed();

			// The list is filled once the dialog is pushed, so the errors of broken mods show over it.
			PopulateModsList();
		}

		/// <summary>
		/// Both the row labels and the description use XML formatting. An exception whose inner
		/// exception is an XmlException clears the selection and the description, so the same text
		/// is not handled again on the next frame. The error dialog is shown only while this dialog
		/// is on top. Other exceptions pass on.
		/// </summary>
		public override void Input()
		{
			try
			{
				base.Input();
			}
			catch (Exception ex) when (ex.InnerException is XmlException)
			{
				_mods.SelectedWidget = null;
				_descBox.Children.Clear();
				if (App.Director.PeekState() == this)
				{
					ExceptionDialog.Show(ex);
				}
			}
		}

		/// <summary>
		/// Same handling as Input, for exceptions raised while drawing.
		/// </summary>
		public override void Draw()
		{
			try
			{
				base.Draw();
			}
			catch (Exception ex) when (ex.InnerException is XmlException)
			{
				_mods.SelectedWidget = null;
				_descBox.Children.Clear();
				if (App.Director.PeekState() == this)
				{
					ExceptionDialog.Show(ex);
				}
			}
		}

		/// <summary>
		/// Snapshots each current row's toggle by folder, clears the list, reloads the mods and
		/// gives previously seen folders their snapshot value. For example, if A was switched on
		/// but not saved and B was just installed, A comes back on and B takes its saved setting.
		/// Load errors are shown only after the list is built.
		/// </summary>
		void PopulateModsList()
		{
			var enabledMap = new Dictionary<AbsolutePath, bool>();
			foreach (var mod in _mods.Children)
			{
				enabledMap.Add(mod.ModInfo.Folder, mod.IsModEnabled);
			}
			_mods.Children.Clear();
			_descBox.Children.Clear();
			var errors = new List<(string ModName, string Message)>();
			foreach (var modInfo in ModInfo.LoadMods(false, false, out _, false, errors))
			{
				bool? enabled = null;
				if (enabledMap.TryGetValue(modInfo.Folder, out bool wasEnabled))
				{
					enabled = wasEnabled;
				}
				var mi = new ModItem(this, modInfo, enabled);
				_mods.AddChild(mi);
				// Alt-clicking a row selects it and opens a context menu near the cursor: show
				// folder, uninstall (installed mods only) and create package.
				mi.ConfigureAltClick(Inputs.General.UIAltClick, (_, _) =>
				{
					mi.IsSelected = true;
					var menu = new ContextMenu();
					menu.AddItem(Strings.KeyString("Mods/ShowFolder"), null, (_, _) =>
					{
						try
						{
							Util.ShellExecute(modInfo.Folder);
						}
						catch (Exception ex)
						{
							OneButtonDialog.Show(ex.Message);
						}
					});
					// Built-in mods get no uninstall item.
					if (!modInfo.IsBuiltIn)
					{
						menu.AddItem(Strings.KeyString("Mods/UninstallMod"), null, async (_, _) =>
						{
							var result = await TwoButtonDialog.Show(Strings.GetText("Mods/UninstallConfirm"));
							if (result == TwoButtonDialog.DialogResponse.Button1)
							{
								try
								{
									var zbd = new ZeroButtonDialog(Strings.GetText("Mods/UninstallingMod"));
									App.Director.PushState(zbd);
									try
									{
										// The recursive delete runs on a worker thread while the
										// progress dialog shows.
										await Task.Run(() =>
										{
											Directory.Delete(modInfo.Folder, true);
										});
									}
									finally
									{
										// The progress dialog is popped even when the delete
										// throws; the settings and list then stay unchanged.
										App.Director.PopState(zbd);
									}
								}
								catch (Exception ex)
								{
									ExceptionDialog.Show(ex);
									return;
								}
								// A successful uninstall updates the saved enabled set at once,
								// without waiting for Okay. The rebuild keeps the other rows'
								// unsaved toggles.
								Settings.EnabledMods.Remove(modInfo.Folder.Filename);
								PopulateModsList();
								OneButtonDialog.Show(Strings.GetText("Mods/UninstallComplete"));
							}
						});
					}
					menu.AddItem(Strings.KeyString("Mods/CreatePackage"), null, (_, _) =>
					{
						// Offers the desktop and a file named after the mod folder, such as
						// MyMod.zip.
						var sfd = new System.Windows.Forms.SaveFileDialog();
						sfd.InitialDirectory = (string)App.Platform.GetSpecialFolder(SpecialFolder.Desktop);
						sfd.FileName = modInfo.Folder.Filename + ".zip";
						sfd.RestoreDirectory = true;
						sfd.Filter = "Mod Zip Files (*.zip)|*.zip";
						if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
						{
							try
							{
								// ZipFile.CreateFromDirectory throws when the target file exists,
								// so a file the player chose to overwrite is deleted first.
								if (File.Exists(sfd.FileName))
								{
									File.Delete(sfd.FileName);
								}
								// With includeBaseDirectory false, the folder's contents sit at
								// the archive root. Installing the zip therefore recreates them in
								// a folder named after the zip file.
								ZipFile.CreateFromDirectory(modInfo.Folder, sfd.FileName, CompressionLevel.Optimal, false);
							}
							catch (Exception ex)
							{
								ExceptionDialog.Show(ex);
								return;
							}
							OneButtonDialog.Show(Strings.GetText("Mods/CreatePackageSuccessful"));
						}
					});
					menu.ShowNearCursor(this);
				}, WidgetRules.Instance.RightClickCursor, false);
			}
			ShowErrors(errors);
		}

		/// <summary>
		/// Logs each error, then awaits its dialog before showing the next, so errors appear one
		/// after another. Callers continue as soon as the first dialog is up.
		/// </summary>
		static async void ShowErrors(IEnumerable<(string ModName, string Message)> errors)
		{
			foreach (var error in errors)
			{
				string modName = error.ModName;
				string message = error.Message;
				string errorText = Strings.FormatText("Mods/ModLoadError", modName, message);
				Logger.Log(errorText);
				await ExceptionDialog.Show(errorText);
			}
		}

		/// <summary>
		/// Rebuilds the description from the selected mod: the title always, and the version,
		/// author, logo and description only when they are not null. Any exception clears the
		/// partly built box, is logged and is shown as a message. The on/off buttons are refreshed
		/// either way.
		/// </summary>
		void OnModSelected(Object sender, WidgetEventArgs e)
		{
			var mod = _mods.SelectedWidget.ModInfo;
			_descBox.Children.Clear();
			try
			{
				var tbTitle = new Label();
				tbTitle.Text = mod.Name;
				tbTitle.TextRenderer.FontSize = 24;
				tbTitle.TextRenderer.HAlignment = HAlignment.Left;
				tbTitle.TextRenderer.OversizeMode = OversizeMode.OversizeAnySize;
				tbTitle.AutoSize.AutoHeightMode = AutoSizeMode.AutoShrink;
				_descBox.AddChild(tbTitle);

				if (mod.Version != null)
				{
					var tbVersion = new Label();
					tbVersion.TextProvider = Strings.KeyStringFmt("Mods/VersionFmt", mod.Version);
					// Draws the version at half opacity; the author below uses the same setting.
					tbVersion.RenderSettings.ColorScale = new Color(1, 1, 1, 0.5f);
					tbVersion.TextRenderer.HAlignment = HAlignment.Left;
					tbVersion.TextRenderer.OversizeMode = OversizeMode.OversizeAnySize;
					tbVersion.AutoSize.AutoHeightMode = AutoSizeMode.AutoShrink;
					_descBox.AddChild(tbVersion);
				}

				if (mod.Author != null)
				{
					var tbAuthor = new Label();
					tbAuthor.TextProvider = Strings.KeyStringFmt("Mods/AuthorFmt", mod.Author);
					tbAuthor.RenderSettings.ColorScale = new Color(1, 1, 1, 0.5f);
					tbAuthor.TextRenderer.HAlignment = HAlignment.Left;
					tbAuthor.TextRenderer.OversizeMode = OversizeMode.OversizeAnySize;
					tbAuthor.AutoSize.AutoHeightMode = AutoSizeMode.AutoShrink;
					_descBox.AddChild(tbAuthor);
				}

				if (mod.Logo != null)
				{
					var image = App.Graphics.Textures.Load(mod.Logo, TextureSampleMode.Linear, mipLevels: 2, useExisting: false);
					var iBox = new Image(image);
					iBox.Sprite.ScaleMode = SpriteScaleMode.FitRespectAspectRatio;
					iBox.AutoSize.AutoHeightMode = AutoSizeMode.AutoShrink;
					_descBox.AddChild(iBox);
				}

				if (mod.Description != null)
				{
					var tbDescription = new Label();
					tbDescription.Text = mod.Description;
					tbDescription.TextRenderer.HAlignment = HAlignment.Left;
					tbDescription.TextRenderer.OversizeMode = OversizeMode.OversizeAnySize;
					tbDescription.TextRenderer.XmlFormatting = true;
					tbDescription.AutoSize.AutoHeightMode = AutoSizeMode.AutoShrink;
					_descBox.AddChild(tbDescription);
				}
			}
			catch (Exception ex)
			{
				_descBox.Children.Clear();
				Logger.Log(ex.ToString());
				OneButtonDialog.Show(ex.Message);
			}
			RefreshToggleButtons();
		}

		void OnModDeselected(Object sender, WidgetEventArgs e)
		{
			RefreshToggleButtons();
		}

		/// <summary>
		/// Pops the dialog first, then gathers the folder names of enabled rows. The settings are
		/// written and a restart offered only when that set differs from the saved one. For
		/// example, saved {A} with A and B on gives {A, B}, which is stored; a restart is then
		/// offered, and Button1 restarts now.
		/// </summary>
		async void OnOkayClicked(Object sender, EventArgs e)
		{
			App.Director.PopState(this);
			var enabled = new HashSet<string>();
			foreach (var item in _mods.Children)
			{
				if (item.IsModEnabled)
				{
					enabled.Add(item.ModInfo.Folder.Filename);
				}
			}
			if (!Settings.EnabledMods.SetEquals(enabled))
			{
				Settings.EnabledMods = enabled;
				var result = await TwoButtonDialog.Show(Strings.GetText("Mods/RestartInfo"), Strings.GetText("Mods/RestartNow"), Strings.GetText("Mods/RestartLater"));
				if (result == TwoButtonDialog.DialogResponse.Button1)
				{
					GameApp.RestartApp("--no-mods");
				}
			}
		}

		/// <summary>
		/// Starts the file picker in Documents, then Desktop, then the current directory, whichever
		/// is found first.
		/// </summary>
		async void OnInstallModClicked(Object sender, EventArgs e)
		{
			var fd = new System.Windows.Forms.OpenFileDialog();
			if (App.Platform.TryGetSpecialFolder(SpecialFolder.Documents, out var docFolder))
			{
				fd.InitialDirectory = docFolder;
			}
			else if (App.Platform.TryGetSpecialFolder(SpecialFolder.Desktop, out var deskFolder))
			{
				fd.InitialDirectory = deskFolder;
			}
			else
			{
				fd.InitialDirectory = Directory.GetCurrentDirectory();
			}
			fd.RestoreDirectory = true;
			fd.Filter = "Mod Zip Files (*.zip)|*.zip";
			if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				var sourceFile = new AbsolutePath(fd.FileName);
				// The target folder is named after the zip without its extension; for example,
				// Foo.zip installs into UserModsFolder/Foo.
				var destFolder = Paths.UserModsFolder / sourceFile.FilenameWithoutExtension;
				try
				{
					// An existing folder is removed only after the player confirms with Button1;
					// any other answer stops the install.
					if (Directory.Exists(destFolder))
					{
						var result = await TwoButtonDialog.Show(Strings.GetText("Mods/OverwriteConfirm"));
						if (result == TwoButtonDialog.DialogResponse.Button1)
						{
							Directory.Delete(destFolder, true);
						}
						else
						{
							return;
						}
					}
					var zbd = new ZeroButtonDialog(Strings.GetText("Mods/InstallingMod"));
					App.Director.PushState(zbd);
					try
					{
						await Task.Run(() =>
						{
							ZipFile.ExtractToDirectory(sourceFile, destFolder);
						});
					}
					catch
					{
						// A folder partly extracted before the archive failed (a corrupt zip, a
						// full disk) is deleted again; the error is shown by the catch below.
						if (Directory.Exists(destFolder))
							Directory.Delete(destFolder, true);
						// Rethrows so the outer catch shows the error.
						throw;
					}
					finally
					{
						App.Director.PopState(zbd);
					}
					var errors = new List<(string ModName, string Message)>();
					// The extracted folder is checked as a mod. On failure it is deleted again and
					// the load errors are shown; on success the list is rebuilt.
					if (ModInfo.TryLoadMod(destFolder, false, out var mod, errors))
					{
						OneButtonDialog.Show(Strings.GetText("Mods/ModInstalled"));
						PopulateModsList();
					}
					else
					{
						Directory.Delete(destFolder, true);
						ShowErrors(errors);
					}
				}
				catch (Exception ex)
				{
					ExceptionDialog.Show(ex);
				}
			}
		}

		/// <summary>
		/// Folder-opening errors are shown as a plain message, not as an exception dialog.
		/// </summary>
		static void OnShowBuiltInFolderClicked(Object sender, EventArgs e)
		{
			try
			{
				Util.ShellExecute(Paths.BuiltInModsFolder);
			}
			catch (Exception ex)
			{
				OneButtonDialog.Show(ex.Message);
			}
		}

		static void OnShowUserFolderClicked(Object sender, EventArgs e)
		{
			try
			{
				Util.ShellExecute(Paths.UserModsFolder);
			}
			catch (Exception ex)
			{
				OneButtonDialog.Show(ex.Message);
			}
		}

		/// <summary>
		/// Hands a fixed community address to Paths.OpenUrl; the translations item below works the
		/// same way.
		/// </summary>
		static void OnFindModsClicked(Object sender, EventArgs e)
		{
			Paths.OpenUrl("https://community.example/t/mods");
		}

		static void OnFindTranslationsClicked(Object sender, EventArgs e)
		{
			Paths.OpenUrl("https://community.example/t/translations");
		}

		/// <summary>
		/// Sets the list as a multiplayer host's mods need it: the installed mods of
		/// <paramref name="enable"/> (same ID and version) are turned on and the mods of
		/// <paramref name="disable"/> turned off; the player applies the change with Okay, as any
		/// other. A mod of <paramref name="enable"/> that is not installed here is named in an
		/// error, since it has to be installed first.
		/// </summary>
		public void SynchronizeMods(IEnumerable<ModData> enable, IEnumerable<ModData> disable)
		{
			var missing = new List<(string ModName, string Message)>();
			foreach (var mod in enable)
			{
				// Matches on ID and version, with a missing local version compared as an empty
				// string. A host version of "" therefore matches a local mod that has no version.
				var item = _mods.Children.FirstOrDefault(i => i.ModInfo.ID == mod.ID && (i.ModInfo.Version ?? "") == mod.Version);
				if (item != null)
					item.IsModEnabled = true;
				else
					missing.Add((mod.Name, Strings.GetText("ModsSync/NotInstalled")));
			}
			foreach (var mod in disable)
			{
				// Matches on ID alone, so every installed version of that ID is turned off.
				// Because this pass runs after the enable pass, a mod that appears in both lists
				// ends up off.
				foreach (var item in _mods.Children.Where(i => i.ModInfo.ID == mod.ID))
					item.IsModEnabled = false;
			}
			RefreshToggleButtons();
			ShowErrors(missing);
		}

		/// <summary>
		/// The button takes input only while a row is selected and the mod is off;
		/// RefreshToggleButtons enforces this.
		/// </summary>
		void OnActivateClicked(Object sender, EventArgs e)
		{
			_mods.SelectedWidget.IsModEnabled = true;
			RefreshToggleButtons();
		}

		void OnDeactivateClicked(Object sender, EventArgs e)
		{
			_mods.SelectedWidget.IsModEnabled = false;
			RefreshToggleButtons();
		}

		/// <summary>
		/// With a selected row, both buttons are active but only the one that would change the
		/// state takes input. For example, for an enabled mod only Deactivate responds. With no
		/// selection, both are inactive.
		/// </summary>
		void RefreshToggleButtons()
		{
			if (_mods.SelectedWidget != null)
			{
				_activateBtn.SelfActive = true;
				_activateBtn.SelfInputActive = !_mods.SelectedWidget.IsModEnabled;
				_deactivateBtn.SelfActive = true;
				_deactivateBtn.SelfInputActive = _mods.SelectedWidget.IsModEnabled;
			}
			else
			{
				_activateBtn.SelfActive = false;
				_deactivateBtn.SelfActive = false;
			}
		}

		/// <summary>
		/// Drops pending toggles; only Okay writes Settings.EnabledMods.
		/// </summary>
		void OnCancelClicked(Object sender, EventArgs e)
		{
			App.Director.PopState(this);
		}
	}
}
