/*
 * Lets the player review, enable, disable, install, uninstall and package game mods. The dialog
 * rebuilds its list from disk each time it is pushed, with one ModItem row per loaded mod. Each
 * row's toggle starts from Settings.EnabledMods, but toggling only changes the row. Settings are
 * written only when Okay finds that the set of toggled-on IDs differs from the stored set, and a
 * restart is then offered. Installing or uninstalling works on the mod folders directly and then
 * rebuilds the list, which resets every toggle to the stored settings.
 */
using Garvetix.Mods;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Gui;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Garvetix.Menus
{
	internal class ModsDialog : Halfling.Gui.Dialogs.DialogBase
	{
		/// <summary>
		/// One list row: a 32-pixel power toggle at the left edge and a list item filling the rest,
		/// with the item's text showing the mod name in an on or off format.
		/// </summary>
		private class ModItem : LayoutBox, Halfling.Gui.Components.Selection.ISelectableWidget
		{
			private readonly Halfling.Gui.ListItem _item;
			private readonly Halfling.Gui.ToggleButton _toggle;

			public ModInfo ModInfo { get; }

			Halfling.Gui.Components.Selection.ISelectionManager Halfling.Gui.Components.Selection.ISelectableWidget.SelectionManager
			{
				set => _item.SelectionController.SelectionManager = value;
			}

			public bool IsSelected
			{
				set => _item.IsSelected = value;
			}

			public bool IsModEnabled => _toggle.IsSelected;

			public ModItem(ModInfo modInfo)
			{
				if (modInfo == null)
				{
					throw new ArgumentNullException(nameof(modInfo));
				}

				ModInfo = modInfo;

				// With the nine-slice border turned off, the row's background comes only from the
				// child list item.
				NineSlice.Flags = Halfling.Gui.NineSliceFlags.None;
				Height = 32f;

				_item = new Halfling.Gui.ListItem
				{
					PercentileRect = new Halfling.Geometry.Rect(0f, 0f, 100f, 100f),
					SelectedTextRenderer = { XmlFormatting = true },
					StateNormalTextRenderer = { XmlFormatting = true },
					StateHighlightedTextRenderer = { XmlFormatting = true },
					StatePressedTextRenderer = { XmlFormatting = true },
					StateDisabledTextRenderer = { XmlFormatting = true },
					Left = 32f
				};
				AddChild(_item);
				// Moves the item's selection controller onto the row itself. The row is then the
				// component that takes part in list selection, and the setters above forward
				// selection state to that same controller.
				_item.Components.Remove(_item.SelectionController);
				Components.Add(_item.SelectionController);

				_toggle = new Halfling.Gui.ToggleButton(WidgetRules.Instance.TogglePowerButton)
				{
					PercentileRect = new Halfling.Geometry.Rect(0f, 0f, 0f, 100f),
					Width = 32f,
					IsSelected = Settings.EnabledMods.Contains(modInfo.ID)
				};
				AddChild(_toggle);

				// The initial text is set here because the handlers are attached only after
				// IsSelected has been set in the initializer above.
				_item.TextProvider = GetText(_toggle.IsSelected);

				_toggle.Selected += OnEnabled;
				_toggle.SelectionChanged += OnEnabledOrDisabled;
			}

			private Halfling.Gui.Components.Text.ITextProvider GetText(bool enabled)
			{
				if (enabled)
				{
					return Localization.Strings.KeyStringFmt("Mods/ModOnFmt", ModInfo.Name);
				}
				else
				{
					return Localization.Strings.KeyStringFmt("Mods/ModOffFmt", ModInfo.Name);
				}
			}

			/// <summary>
			/// Runs when the toggle is switched on. A mod with no compatible-version list, or one
			/// that lacks the game version string checked here, triggers a warning. Choosing the
			/// second button switches the toggle back off.
			/// </summary>
			private async void OnEnabled(object sender, System.EventArgs e)
			{
				if (ModInfo.CompatibleGameVersions == null || !ModInfo.CompatibleGameVersions.Contains("0.12.12"))
				{
					if (await Halfling.Gui.Dialogs.TwoButtonDialog.Show(Localization.Strings.GetText("Mods/IncompatibleWarning")) == Halfling.Gui.Dialogs.TwoButtonDialog.DialogResponse.SecondButton)
					{
						_toggle.IsSelected = false;
					}
				}
			}

			/// <summary>
			/// Runs on any toggle change, including the revert done by OnEnabled, so the label
			/// keeps matching the toggle.
			/// </summary>
			private void OnEnabledOrDisabled(object sender, System.EventArgs e)
			{
				_item.TextProvider = GetText(_toggle.IsSelected);
			}
		}

		/// <summary>
		/// Initial window size; the resize controller uses the same values as its minimum, so the
		/// window can grow but never shrink below them.
		/// </summary>
		private const int DEFAULT_WIDTH = 700;
		private const int DEFAULT_HEIGHT = 500;

		private readonly Halfling.Gui.WindowBox _window;
		private readonly Halfling.Gui.ListBox<ModItem> _mods;
		private readonly Halfling.Gui.ScrollBox _descBox;

		public ModsDialog()
		{
			// A tooltip label is registered as a drop target and as this dialog's tooltip display,
			// so tooltips from child widgets render inside the dialog.
			var toolTipLabel = new Halfling.Gui.ToolTipLabel();
			AddDropTarget(toolTipLabel);
			ToolTipDisplay = toolTipLabel;

			_window = new Halfling.Gui.WindowBox
			{
				Size = new Halfling.Geometry.IntVector2D(DEFAULT_WIDTH, DEFAULT_HEIGHT),
				ResizeController =
				{
					MinSize = new Halfling.Geometry.IntVector2D(700, 500)
				},
				TitleTextProvider = Localization.Strings.KeyString("Mods/DialogName"),
				CloseButton = { SelfActive = false }
			};
			AddChild(_window);

			Halfling.Gui.MenuCategory menu = new Halfling.Gui.MenuCategory(WidgetRules.Instance.HamburgerMenu)
			{
				DockMode = Halfling.Gui.DockMode.Right
			};

			menu.AddItem(Localization.Strings.KeyString("Mods/InstallMod"), null, OnInstallModClicked);

			var folderSubMenu = menu.AddSubCategory(Localization.Strings.KeyString("Mods/ShowFolder"), null);
			folderSubMenu.AddItem(Localization.Strings.KeyString("Mods/BuiltInFolder"), null, OnShowBuiltInFolderClicked);
			folderSubMenu.AddItem(Localization.Strings.KeyString("Mods/UserFolder"), null, OnShowUserFolderClicked);

			menu.AddSeparator();
			menu.AddItem(Localization.Strings.KeyString("Mods/FindMods"), null, OnFindModsClicked);
			menu.AddItem(Localization.Strings.KeyString("Mods/FindTranslations"), null, OnFindTranslationsClicked);

			_window.TitleBox.DockedChildren.Add(menu);

			var bottomBox = new Halfling.Gui.SimpleBox
			{
				DockMode = Halfling.Gui.DockMode.Bottom,
				Height = 60f,
				NineSlice = { Flags = Halfling.Gui.NineSliceFlags.DisableTop },
				Children = { BorderPadding = new Halfling.Gui.Borders(10f) },
			};
			_window.DockedChildren.Add(bottomBox);

			// Okay takes 0–30% and Cancel 30–60% of the bottom strip. Each is pulled 5 pixels
			// toward the other's far side, which leaves a 10-pixel gap between them.
			var okayButton = new Halfling.Gui.Button(WidgetRules.Instance.OkayButton)
			{
				PercentileRect = new Halfling.Geometry.Rect(0f, 0f, 30f, 100f),
				TextProvider = Localization.Strings.KeyString("Misc/Okay")
			};
			okayButton.Right -= 5f;
			okayButton.Clicked += OnOkayClicked;
			bottomBox.AddChild(okayButton);

			var cancelButton = new Halfling.Gui.Button
			{
				PercentileRect = new Halfling.Geometry.Rect(30f, 0f, 30f, 100f),
				TextProvider = Localization.Strings.KeyString("Misc/Cancel")
			};
			cancelButton.Left += 5f;
			// Cancel only pops the dialog. Toggle changes live in the rows alone, so nothing is
			// saved.
			cancelButton.Clicked += (a, b) =>
			{
				Halfling.App.Director.PopState(this);
			};
			bottomBox.AddChild(cancelButton);

			// The mod list docks to the left half of the window, and the description box fills
			// what remains.
			_mods = new Halfling.Gui.ListBox<ModItem>
			{
				NineSlice = { Flags = Halfling.Gui.NineSliceFlags.DisableRight },
				DockMode = Halfling.Gui.DockMode.Left,
				PercentileWidth = 50f
			};
			_mods.SelectionManager.WidgetSelected += OnModSelected;
			_window.DockedChildren.Add(_mods);

			_descBox = new Halfling.Gui.ScrollBox()
			{
				AnchorRect = Halfling.Gui.AnchorPresets.Fill,
				NineSlice = { Flags = Halfling.Gui.NineSliceFlags.None },
				Children = { BorderPadding = new Halfling.Gui.Borders(10f), WidgetPadding = new Halfling.Geometry.Vector2D(10f, 10f), LayoutAlgorithm = Halfling.Gui.LayoutAlgorithms.StretchTopToBottom },
				ScrollBarController = { ShowVertical = Halfling.Gui.ScrollBarShowMode.Auto, ShowHorizontal = Halfling.Gui.ScrollBarShowMode.Never }
			};
			_window.AddChild(_descBox);

			WidgetRules.AddDialogTweens(this, _window);
		}

		/// <summary>
		/// Every push re-centres the window on the screen and reloads mods from disk, so a reopened
		/// dialog reflects folders changed outside the game.
		/// </summary>
		protected override void Pushed()
		{
			base.Pushed();

			_window.Location = ScaledBoundsProvider.ScreenRect.Center - _window.Size / 2f;

			PopulateModsList();
		}

		/// <summary>
		/// Base input is wrapped so that an exception caused by an XmlException can be handled. Mod
		/// descriptions and row labels are rendered with XmlFormatting, so malformed markup can
		/// surface here.
		/// </summary>
		public override void Input()
		{
			try
			{
				base.Input();
			}
			catch (Exception e) when (e.InnerException is System.Xml.XmlException)
			{
				// Clearing the selection and the description removes the widgets that threw, so
				// the next frame does not throw again.
				_mods.SelectedWidget = null;
				_descBox.Children.Clear();

				// The dialog is shown only while this dialog is the top state. If another state,
				// such as an error dialog already shown, sits above it, no further dialog is
				// pushed.
				if (Halfling.App.Director.PeekState() == this)
				{
					Halfling.Gui.Dialogs.ExceptionDialog.Show(e);
				}
			}
		}

		/// <summary>
		/// Same recovery as Input, for errors raised while drawing.
		/// </summary>
		public override void Draw()
		{
			try
			{
				base.Draw();
			}
			catch (Exception e) when (e.InnerException is System.Xml.XmlException)
			{
				_mods.SelectedWidget = null;
				_descBox.Children.Clear();

				if (Halfling.App.Director.PeekState() == this)
				{
					Halfling.Gui.Dialogs.ExceptionDialog.Show(e);
				}
			}
		}

		private void PopulateModsList()
		{
			_mods.Children.Clear();
			_descBox.Children.Clear();

			var errors = new List<(string, string)>();
			// Loads every mod without stopping on a bad one. Each failure adds a (file name,
			// message) pair to errors, and these are shown after the list is built.
			foreach (var modInfo in ModInfo.LoadMods(false, false, out _, errors))
			{
				var mi = new ModItem(modInfo);
				_mods.AddChild(mi);
				// Alt-clicking a row selects it first, so the description box shows the mod the
				// context menu acts on.
				mi.ConfigureAltClick(Garvetix.Input.Inputs.General.UIAltClick, (a, b) =>
				{
					mi.IsSelected = true;
					var menu = new ContextMenu();

					menu.AddItem(Localization.Strings.KeyString("Mods/ShowFolder"), null, (c, d) =>
					{
						try
						{
							System.Diagnostics.Process.Start(modInfo.Folder);
						}
						catch (Exception ex)
						{
							Halfling.Gui.Dialogs.OneButtonDialog.Show(ex.Message);
						}
					});

					// Built-in mods offer no uninstall entry, so only user-installed folders can
					// be deleted from here.
					if (!modInfo.IsBuiltIn)
					{
						menu.AddItem(Localization.Strings.KeyString("Mods/UninstallMod"), null, async (c, d) =>
						{
							// Uninstall proceeds only on the first button. If the recursive delete
							// fails, the error is shown and the settings and list are left
							// unchanged.
							if (await Halfling.Gui.Dialogs.TwoButtonDialog.Show(Localization.Strings.GetText("Mods/UninstallConfirm")) == Halfling.Gui.Dialogs.TwoButtonDialog.DialogResponse.FirstButton)
							{
								try
								{
									Directory.Delete(modInfo.Folder, true);
								}
								catch (Exception ex)
								{
									Halfling.Gui.Dialogs.ExceptionDialog.Show(ex);
									return;
								}

								// The ID is removed from the saved enabled set right away, without
								// waiting for Okay, so settings never name a deleted mod.
								Settings.EnabledMods.Remove(modInfo.ID);

								// Rebuilding recreates every row from settings, which drops any
								// unsaved toggles on other rows.
								PopulateModsList();

								Halfling.Gui.Dialogs.OneButtonDialog.Show(Localization.Strings.GetText("Mods/UninstallComplete"), null);
							}
						});
					}

					menu.AddItem(Localization.Strings.KeyString("Mods/CreatePackage"), null, (c, d) =>
					{
						var saveFileDialog = new System.Windows.Forms.SaveFileDialog
						{
							InitialDirectory = Halfling.App.Platform.GetSpecialFolder(Halfling.Platforms.SpecialFolder.Documents),
							FileName = modInfo.ID + ".zip",
							RestoreDirectory = true,
							Filter = "Mod Zip Files (*.zip)|*.zip"
						};
						if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
						{
							try
							{
								// An existing file at the chosen path is deleted first because
								// ZipFile.CreateFromDirectory throws when the destination file
								// already exists.
								if (File.Exists(saveFileDialog.FileName))
									File.Delete(saveFileDialog.FileName);

								// includeBaseDirectory is false, so the archive holds the folder's
								// contents at its root. For example, a mod with ID abc is saved as
								// abc.zip by default, and installing that file extracts it into
								// UserModsFolder/abc, which reproduces the original layout.
								ZipFile.CreateFromDirectory(modInfo.Folder, saveFileDialog.FileName, CompressionLevel.Optimal, false);
							}
							catch (Exception ex)
							{
								Halfling.Gui.Dialogs.ExceptionDialog.Show(ex);
								return;
							}

							Halfling.Gui.Dialogs.OneButtonDialog.Show(Localization.Strings.GetText("Mods/CreatePackageSuccessful"));
						}
					});

					menu.ShowNearCursor(this);
				});
			}

			ShowErrors(errors);
		}

		/// <summary>
		/// Each error dialog is awaited before the next one is shown, so several load errors appear
		/// one after another and not all at once. Being async void, callers do not wait for the
		/// sequence to end.
		/// </summary>
		private static async void ShowErrors(IEnumerable<(string, string)> errors)
		{
			foreach (var (filename, errorMessage) in errors)
			{
				await Halfling.Gui.Dialogs.ExceptionDialog.Show(Localization.Strings.FormatText("Mods/ModLoadError", filename, errorMessage));
			}
		}

		/// <summary>
		/// Rebuilds the description panel for the selected mod. The name is always shown, while
		/// version, author, logo and description each appear only when not null. They are stacked
		/// top to bottom in that order by the box's layout.
		/// </summary>
		private void OnModSelected(object sender, Halfling.Gui.WidgetEventArgs e)
		{
			ModInfo modInfo = _mods.SelectedWidget.ModInfo;

			_descBox.Children.Clear();

			try
			{
				var name = new Halfling.Gui.Label
				{
					Text = modInfo.Name,
					TextRenderer = { FontSize = 24, HAlignment = Halfling.Graphics.Text.HAlignment.Left, OversizeMode = Halfling.Graphics.Text.OversizeMode.ScaleToFit },
					AutoSize = { AutoHeightMode = Halfling.Gui.AutoSizeMode.FitAfterLayout }
				};
				_descBox.AddChild(name);

				if (modInfo.Version != null)
				{
					var version = new Halfling.Gui.Label
					{
						TextProvider = Localization.Strings.KeyStringFmt("Mods/VersionFmt", modInfo.Version),
						RenderSettings = { ColorScale = new Halfling.Graphics.Color(1f, 1f, 1f, 0.5f) },
						TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Left, OversizeMode = Halfling.Graphics.Text.OversizeMode.ScaleToFit },
						AutoSize = { AutoHeightMode = Halfling.Gui.AutoSizeMode.FitAfterLayout }
					};
					_descBox.AddChild(version);
				}

				if (modInfo.Author != null)
				{
					var author = new Halfling.Gui.Label
					{
						TextProvider = Localization.Strings.KeyStringFmt("Mods/AuthorFmt", modInfo.Author),
						RenderSettings = { ColorScale = new Halfling.Graphics.Color(1f, 1f, 1f, 0.5f) },
						TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Left, OversizeMode = Halfling.Graphics.Text.OversizeMode.ScaleToFit },
						AutoSize = { AutoHeightMode = Halfling.Gui.AutoSizeMode.FitAfterLayout }
					};
					_descBox.AddChild(author);
				}

				if (modInfo.Logo != null)
				{
					// The logo value is passed straight to the texture loader with pixel sampling,
					// and the image is scaled to fit the panel width.
					var texture = Halfling.App.Graphics.Textures.Load(modInfo.Logo, Halfling.Graphics.TextureSampleMode.Pixel, immutable: true);
					var image = new Halfling.Gui.Image(texture) { Sprite = { ScaleMode = Halfling.Gui.SpriteScaleMode.Fit } };
					image.AutoSize.AutoHeightMode = Halfling.Gui.AutoSizeMode.FitAfterLayout;
					_descBox.AddChild(image);
				}

				if (modInfo.Description != null)
				{
					var description = new Halfling.Gui.Label
					{
						Text = modInfo.Description,
						TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Left, OversizeMode = Halfling.Graphics.Text.OversizeMode.ScaleToFit, XmlFormatting = true },
						AutoSize = { AutoHeightMode = Halfling.Gui.AutoSizeMode.FitAfterLayout }
					};
					_descBox.AddChild(description);
				}
			}
			catch (Exception ex)
			{
				// A failure partway through, such as a logo that cannot be loaded, removes the
				// widgets already added so no partial description stays visible.
				_descBox.Children.Clear();

				Halfling.Logging.Logger.Log(ex.ToString());
				Halfling.Gui.Dialogs.OneButtonDialog.Show(ex.Message);
				return;
			}
		}

		private async void OnOkayClicked(object sender, EventArgs e)
		{
			// The dialog is popped before the settings are compared. Any restart prompt therefore
			// appears after this dialog has closed.
			Halfling.App.Director.PopState(this);

			var enabledMods = new HashSet<string>();

			// Collects the IDs of all rows whose toggle is on. An unchanged set leaves settings
			// alone and asks for no restart.
			foreach (ModItem mi in _mods.Children)
			{
				if (mi.IsModEnabled)
				{
					enabledMods.Add(mi.ModInfo.ID);
				}
			}

			if (!Settings.EnabledMods.SetEquals(enabledMods))
			{
				Settings.EnabledMods = enabledMods;

				// The new set is saved before the prompt, so choosing to restart later still keeps
				// the change. Only the first button restarts immediately.
				if (await Halfling.Gui.Dialogs.TwoButtonDialog.Show(Localization.Strings.GetText("Mods/RestartInfo"), Localization.Strings.GetText("Mods/RestartNow"), Localization.Strings.GetText("Mods/RestartLater")) == Halfling.Gui.Dialogs.TwoButtonDialog.DialogResponse.FirstButton)
				{
					GameApp.RestartApp();
				}
			}
		}

		private async void OnInstallModClicked(object sender, EventArgs e)
		{
			var fileDialog = new System.Windows.Forms.OpenFileDialog();
			// The file picker opens in Downloads if the platform has that folder, otherwise in
			// Documents, otherwise in the current directory.
			if (Halfling.App.Platform.TryGetSpecialFolder(Halfling.Platforms.SpecialFolder.Downloads, out var downloadsFolder))
			{
				fileDialog.InitialDirectory = downloadsFolder;
			}
			else if (Halfling.App.Platform.TryGetSpecialFolder(Halfling.Platforms.SpecialFolder.Documents, out var documentsFolder))
			{
				fileDialog.InitialDirectory = documentsFolder;
			}
			else
			{
				fileDialog.InitialDirectory = Directory.GetCurrentDirectory();
			}

			fileDialog.RestoreDirectory = true;
			fileDialog.Filter = "Mod Zip Files (*.zip)|*.zip";

			if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				var sourceFile = new Halfling.IO.AbsolutePath(fileDialog.FileName);
				// The install folder is named after the zip file without its extension. For
				// example, choosing abc.zip installs into UserModsFolder/abc, whatever the mod's
				// ID is.
				var destFolder = Paths.UserModsFolder / sourceFile.FilenameWithoutExtension;

				try
				{
					// An existing folder of that name is only replaced after the first-button
					// confirmation. Any other answer cancels the install and leaves the folder
					// untouched.
					if (Directory.Exists(destFolder))
					{
						if (await Halfling.Gui.Dialogs.TwoButtonDialog.Show(Localization.Strings.GetText("Mods/OverwriteConfirm")) == Halfling.Gui.Dialogs.TwoButtonDialog.DialogResponse.FirstButton)
						{
							Directory.Delete(destFolder, true);
						}
						else
						{
							return;
						}
					}

					ZipFile.ExtractToDirectory(sourceFile, destFolder);

					var errors = new List<(string, string)>();
					// The extracted folder is checked by loading it as a mod. A folder that fails
					// to load is deleted again, so no broken mod stays on disk, and its errors are
					// shown.
					if (ModInfo.TryLoadMod(destFolder, false, out var modInfo, errors))
					{
						Halfling.Gui.Dialogs.OneButtonDialog.Show(Localization.Strings.GetText("Mods/ModInstalled"));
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
					// Any failure in deleting, extracting or loading ends up here. An extraction
					// that failed partway may leave the destination folder on disk.
					Halfling.Gui.Dialogs.ExceptionDialog.Show(ex);
					return;
				}
			}
		}

		/// <summary>
		/// Hands the built-in mods folder path to Process.Start. If that fails, the exception
		/// message is shown in a dialog.
		/// </summary>
		private static void OnShowBuiltInFolderClicked(object sender, EventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start(Paths.BuiltInModsFolder);
			}
			catch (Exception ex)
			{
				Halfling.Gui.Dialogs.OneButtonDialog.Show(ex.Message);
			}
		}

		/// <summary>
		/// Same as the built-in folder entry, for the user mods folder that installs extract into.
		/// </summary>
		private static void OnShowUserFolderClicked(object sender, EventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start(Paths.UserModsFolder);
			}
			catch (Exception ex)
			{
				Halfling.Gui.Dialogs.OneButtonDialog.Show(ex.Message);
			}
		}

		/// <summary>
		/// Opens the mods forum page through Paths.OpenUrl.
		/// </summary>
		private static void OnFindModsClicked(object sender, EventArgs e)
		{
			Paths.OpenUrl("https://forum.game.example/t/mods");
		}

		/// <summary>
		/// Opens the translations forum page through Paths.OpenUrl.
		/// </summary>
		private static void OnFindTranslationsClicked(object sender, EventArgs e)
		{
			Paths.OpenUrl("https://forum.game.example/t/translations");
		}
	}
}
