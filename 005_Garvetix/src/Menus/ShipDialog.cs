/*
 * A modal dialog for picking a ship file to load, save or buy, with one tab per ship library whose
 * AllowLoadSave is set, each tab holding a tiled list of ship icons bound to a ShipLibrary. The
 * name field, the ship selection and the tab selection drive each other: picking a ship writes its
 * name into the field, and editing the field reselects the matching ship in the current tab and
 * re-evaluates the confirm button. Show pushes the dialog, awaits it, and returns the path built
 * from the current tab's folder and the typed name, or null unless confirmed.
 */
using Garvetix.Ships;
using static Halfling.App;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Menus
{
	internal class ShipDialog : DialogBase, IDisposable
	{
		public enum DialogResponse
		{
			None,
			Confirmed,
			Canceled
		}


		#region Constants

		private const int DEFAULT_WIDTH = 800;
		private const int DEFAULT_HEIGHT = 600;

		#endregion

		#region Member variables

		private readonly ShipDialogMode _mode;
		private readonly WindowBox _window;
		private readonly TabBox _tabBox;
		/// <summary>
		/// _shipsLists, _shipLibraries and _saveFolders are appended together in AddLibraryTab, so
		/// index i in each belongs to the i-th tab, and GetSelectedTabIndex indexes all three.
		/// </summary>
		private readonly List<ListBox<ImageListItem>> _shipsLists = new List<ListBox<ImageListItem>>();
		private readonly List<ShipLibrary> _shipLibraries = new List<ShipLibrary>();

		private readonly Button _okayBtn;
		private readonly List<AbsolutePath> _saveFolders = new List<AbsolutePath>();
		private readonly TextEditField _shipName;
		/// <summary>
		/// Cost ceiling used in Buy mode; the Int32.MaxValue default lets every cost pass the
		/// check.
		/// </summary>
		private readonly int _maxCost;

		#endregion

		#region Events

		public event EventHandler<EventArgs> Canceled;
		public event EventHandler<EventArgs> Confirmed;

		#endregion

		#region Properties

		/// <summary>
		/// Stays None until OnCanceled or OnConfirmed sets it.
		/// </summary>
		public DialogResponse Response { get; private set; }

		public string ShipFilename
		{
			get
			{
				AbsolutePath folder = _saveFolders[GetSelectedTabIndex()];
				// Joins the selected tab's folder with the name plus ".ship.png", so the name
				// "Scout" becomes "Scout.ship.png" inside that folder.
				return (string)(Halfling.IO.Path)(folder / (_shipName.Text + ".ship.png"));
			}
		}

		#endregion

		public ShipDialog(ShipDialogMode mode, string defaultShipName = null, int maxCost = Int32.MaxValue, Predicate<ShipRules> shipRulesFilter = null)
		{
			_mode = mode;
			_maxCost = maxCost;

			ToolTipLabel toolTipLabel = new ToolTipLabel();
			toolTipLabel.TextRenderer.XmlFormatting = true;

			base.AddDropTarget(toolTipLabel);
			base.ToolTipDisplay = toolTipLabel;

			// Setup window.
			_window = new WindowBox
			{
				Size = new IntVector2D(DEFAULT_WIDTH, DEFAULT_HEIGHT),
				ResizeController = { MinSize = new IntVector2D(DEFAULT_WIDTH, DEFAULT_HEIGHT) },
				TitleTextProvider = GetTitleText(mode),
				CloseButton = { Hotkey = Garvetix.Input.Inputs.General.Cancel },
				AutoClose = false
			};

			// With AutoClose off, closing goes through OnCanceled, which records the response and
			// pops the dialog.
			_window.CloseButton.Clicked += OnCanceled;
			base.AddChild(_window);

			MenuCategory options = new MenuCategory
			{
				Text = "...",
				DockMode = DockMode.Right,
				Width = 32
			};
			_window.TitleBox.DockedChildren.Add(options);

			options.AddItem(Localization.Strings.KeyString("LoadSaveShip/OpenFolder"), null,
				(a, b) =>
				{
					// Hands the selected tab's folder path to Process.Start, which opens it in the
					// OS shell.
					Process.Start((string)(Halfling.IO.Path)_saveFolders[GetSelectedTabIndex()]);
				});

			// Setup layout.
			LayoutBox lbName = new LayoutBox
			{
				AnchorRect = AnchorPresets.Fill,
				NineSlice = { Flags = NineSliceFlags.None },
			};
			lbName.Children.BorderPadding = new Borders(0, 0, 0, 10);
			lbName.DockedChildren.BorderPadding = new Borders(10);
			lbName.DockedChildren.WidgetPadding = new Vector2D(10, 10);
			_window.AddChild(lbName);

			LayoutBox stateRow = new LayoutBox
			{
				DockMode = DockMode.Bottom,
				Height = 48,
				NineSlice = { Flags = NineSliceFlags.None },
			};
			stateRow.Children.BorderPadding = new Borders(0, 0, 10, 0);
			stateRow.DockedChildren.WidgetPadding = new Vector2D(10, 10);
			lbName.DockedChildren.Add(stateRow);

			// The button starts input-inactive; the name field's TextChanged handler enables it
			// once the name qualifies.
			_okayBtn = new Button(WidgetRules.Instance.OkayButton)
			{
				DockMode = DockMode.Right,
				Width = 128,
				TextProvider = GetOkayBtnText(mode),
				StateNormalTextRenderer = { XmlFormatting = true },
				StateHighlightedTextRenderer = { XmlFormatting = true },
				StatePressedTextRenderer = { XmlFormatting = true },
				StateDisabledTextRenderer = { XmlFormatting = true },
				Hotkey = Garvetix.Input.Inputs.General.Confirm,
				SelfInputActive = false
			};
			_okayBtn.Clicked += OnConfirmed;
			stateRow.DockedChildren.Add(_okayBtn);

			// Setup shipName field.
			_shipName = new TextEditField(TextEditField.Style.Default)
			{
				PercentileRect = new Rect(0, 0, 100, 100),
				SelfActive = mode == ShipDialogMode.Save,
			};


			_shipName.StateEnabledTextRenderer.FontSize = 32;
			// The file-name filter matters because ShipFilename appends the typed text directly to
			// a folder path.
			_shipName.TextEditController.CharFilter = new CharFilter(CharFilters.FileName);
			_shipName.MaxTextLength = 32;
			stateRow.AddChild(_shipName);
			// Every name change reselects the same-named ship in the current tab, then recomputes
			// whether confirming is allowed.
			_shipName.TextChanged += (a, b) =>
			{
				SelectShipWithNameInCurrentTab(_shipName.Text);
				if (_mode == ShipDialogMode.Buy)
				{
					// In Buy mode the name must resolve to an existing ship file; a match with
					// cost 650 against a _maxCost of 500 leaves the button disabled but still
					// shows the cost in its label.
					var s = _shipLibraries[GetSelectedTabIndex()].FirstOrDefault(ss2 => (string)(Halfling.IO.Path)ss2.FilePath == ShipFilename);
					if (s != null)
					{
						_okayBtn.SelfInputActive = _shipName.Text.Length > 0 && s.Cost <= _maxCost;
						_okayBtn.Text = GetOkayBtnText(_mode) + "\n" + s.Cost.ToXmlCostString(_maxCost);
					}
					else
					{
						// No matching file: the button is disabled and the label reverts to the
						// plain text without a cost line.
						_okayBtn.SelfInputActive = false;
						_okayBtn.TextProvider = GetOkayBtnText(_mode);
					}
				}
				else
				{
					// In Load and Save mode any non-empty name enables the button.
					_okayBtn.SelfInputActive = _shipName.Text.Length > 0;
				}
			};

			// Setup TabBox with each of the Library folders.
			_tabBox = new TabBox
			{
				AnchorRect = AnchorPresets.Fill,
				NineSlice = { Flags = NineSliceFlags.None },
			};
			lbName.AddChild(_tabBox);
			// Tabs appear in the order of ShipLibrary.Libraries, skipping libraries without
			// AllowLoadSave.
			foreach (var lib in ShipLibrary.Libraries)
			{
				if (lib.AllowLoadSave)
				{
					AddLibraryTab(lib, shipRulesFilter);
				}
			}
			_tabBox.TabsListBox.SelectionManager.WidgetSelected += OnSelectedTabChanged;
			// With zero or one tab the tab strip is hidden.
			if (_shipsLists.Count <= 1)
			{
				_tabBox.TabsListBox.SelfActive = false;
			}

			// Setting the text selects a match in the current tab through TextChanged; the search
			// then moves to the first tab that holds a ship of that name.
			if (defaultShipName != null)
			{
				_shipName.Text = defaultShipName;
				SelectShipWithNameInAnyTab(defaultShipName);
			}

			// Add in/out animations.
			WidgetRules.AddDialogTweens(this, _window);
		}

		/// <summary>
		/// The using block disposes the libraries whether or not the dialog was confirmed.
		/// </summary>
		public static async Task<string> Show(ShipDialogMode mode, string defaultShipName = null, int maxCost = Int32.MaxValue, Predicate<ShipRules> shipRulesFilter = null)
		{
			using (var sd = new ShipDialog(mode, defaultShipName, maxCost, shipRulesFilter))
			{
				await Director.PushState(sd);
				return sd.Response == DialogResponse.Confirmed ? sd.ShipFilename : null;
			}
		}

		/// <summary>
		/// Releases every ShipLibrary created for the tabs.
		/// </summary>
		public void Dispose()
		{
			foreach(var sl in _shipLibraries)
				sl.Dispose();
		}

		/// <summary>
		/// Creates a new ShipLibrary for the given library settings and binds a tile list to it, so
		/// list items are built from the library's ships by the factory below.
		/// </summary>
		private void AddLibraryTab(ShipLibrary.Params library, Predicate<ShipRules> shipRulesFilter)
		{
			var tab = _tabBox.AddTab(library.Name, null);

			var shipsList = new ListBox<ImageListItem>
			{
				AnchorRect = AnchorPresets.Fill,
				NineSlice = { Flags = NineSliceFlags.None },
			};
			shipsList.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
			shipsList.Children.WidgetPadding = new Vector2D(5, 5);

			var sl = new ShipLibrary(library, shipRulesFilter);
			_shipLibraries.Add(sl);
			shipsList.Children.BindToData(
				sl,
				savedShip =>
				{
					var ili = new ImageListItem(savedShip.Icon, WidgetRules.Instance.ToolButton)
					{
						Size = new Vector2D(130, 130),
						Text = savedShip.ShipName,
					};
					ili.StateNormalTextRenderer.Font = WidgetRules.Instance.ShadowFont;
					ili.StateNormalTextRenderer.HAlignment = HAlignment.Center;
					ili.StateNormalTextRenderer.VAlignment = VAlignment.Bottom;
					ili.StateNormalTextRenderer.AutoWrap = true;
					ili.StateHighlightedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
					ili.StateHighlightedTextRenderer.HAlignment = HAlignment.Center;
					ili.StateHighlightedTextRenderer.VAlignment = VAlignment.Bottom;
					ili.StateHighlightedTextRenderer.AutoWrap = true;
					ili.StatePressedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
					ili.StatePressedTextRenderer.HAlignment = HAlignment.Center;
					ili.StatePressedTextRenderer.VAlignment = VAlignment.Bottom;
					ili.StatePressedTextRenderer.AutoWrap = true;
					ili.StateDisabledTextRenderer.Font = WidgetRules.Instance.ShadowFont;
					ili.StateDisabledTextRenderer.HAlignment = HAlignment.Center;
					ili.StateDisabledTextRenderer.VAlignment = VAlignment.Bottom;
					ili.StateDisabledTextRenderer.AutoWrap = true;
					ili.SelectedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
					ili.SelectedTextRenderer.HAlignment = HAlignment.Center;
					ili.SelectedTextRenderer.VAlignment = VAlignment.Bottom;
					ili.SelectedTextRenderer.AutoWrap = true;
					ili.ImageRectController.InnerRectMode = InnerRectMode.Individual;
					// Double-clicking goes through the same path as the confirm button, including
					// its enabled check and the overwrite prompt.
					ili.DoubleClicked += OnConfirmed;
					// Alt-click selects the item and opens a context menu with a Delete entry.
					ili.ConfigureAltClick(Garvetix.Input.Inputs.General.UIAltClick, (a, b) =>
					{
						ili.IsSelected = true;
						ContextMenu cm = new ContextMenu();
						cm.AddItem(Localization.Strings.KeyString("LoadSaveShip/Delete"), null, async (d, e) =>
						{
							// While the SuppressConfirmation input reads true, the delete prompt
							// is skipped.
							bool deleteShip = (bool)(InputButton)Garvetix.Input.Inputs.General.SuppressConfirmation;
							if (!deleteShip)
							{
								TwoButtonDialog.DialogResponse response = await TwoButtonDialog.Show(
									Localization.Strings.FormatText("LoadSaveShip/ConfirmDeleteFmt", savedShip.ShipName),
									null, null);
								// Only the first button counts as agreement.
								deleteShip = response == TwoButtonDialog.DialogResponse.First;
							}
							if (deleteShip)
							{
								// Clearing the name runs TextChanged, which drops the selection
								// and disables the confirm button for the hidden ship.
								sl.MarkForDeletion(savedShip);
								ili.SelfActive = false;
								_shipName.Text = "";
							}
						});
						cm.ShowNearCursor(this);
					});
					// Overlay on the normal-state background showing the cost (formatted against
					// _maxCost) and the crew count in the top-left corner.
					var stats = new WidgetTextRenderer(ili.StateNormalNineSlice);
					stats.CopySettingsFrom(Label.Default.TextRenderer);
					stats.Text = string.Format("{0}\n{1}", savedShip.Cost.ToXmlCostString(_maxCost), Localization.Strings.KeyStringFmt("LoadSaveShip/CrewCountFmt", savedShip.Crew));
					stats.Font = WidgetRules.Instance.ShadowFont;
					stats.Padding = new Borders(3);
					stats.XmlFormatting = true;
					stats.HAlignment = HAlignment.Left;
					stats.VAlignment = VAlignment.Top;
					stats.FontSize = 14;
					ili.Components.Add(stats);
					// New items fade in from transparent and slide in from a 50-unit offset.
					ili.Animator.TweenColorFrom(Color.TransparentWhite, 0.1f, null, false, ColorChannelMask.All, null);
					ili.Animator.TweenOffsetFrom(new Vector2D(0f, 50f), 0.1f, null, false, DimensionMask.X | DimensionMask.Y, null);
					return ili;
				},
				null);
			// Selecting a ship copies its name into the name field.
			shipsList.SelectionManager.WidgetSelected += OnSelectedShipChanged;
			tab.AddChild(shipsList);

			_shipsLists.Add(shipsList);
			_saveFolders.Add(library.Folder);
		}

		private void OnSelectedShipChanged(object sender, WidgetEventArgs e)
		{
			// Reads the current tab's list rather than the sender, and a cleared selection empties
			// the name field.
			ListBox<ImageListItem> shipsList = _shipsLists[GetSelectedTabIndex()];
			if (shipsList.SelectedWidget != null)
			{
				_shipName.Text = shipsList.SelectedWidget.Text;
			}
			else
			{
				_shipName.Text = "";
			}
		}

		private void OnSelectedTabChanged(object sender, WidgetEventArgs e)
		{
			// The typed name carries over to the new tab, selecting a same-named ship there or
			// clearing the selection if none exists.
			SelectShipWithNameInCurrentTab(_shipName.Text);
		}

		private int GetSelectedTabIndex()
		{
			// The position of the selected tab among the tab widgets, which matches list order
			// because tabs and lists are added together; -1 when no tab is selected.
			return _tabBox.TabsListBox.Children.IndexOf(_tabBox.TabsListBox.SelectedWidget);
		}

		protected override void Pushed()
		{
			base.Pushed();
			// Centers the window: screen center minus half the window size.
			_window.Location = base.ScaledBoundsProvider.ScreenRect.Center - (_window.Size / 2);
		}

		private void OnCanceled(object sender, EventArgs e)
		{
			Response = DialogResponse.Canceled;
			// Response is set before popping so Show reads Canceled.
			Director.PopState(this);
			Canceled?.Invoke(this, EventArgs.Empty);
		}

		private async void OnConfirmed(object sender, EventArgs e)
		{
			// Double-clicking an item reaches this handler directly, so the button's enabled state
			// is checked here too.
			if (!_okayBtn.SelfInputActive) { return; } // Can't click.

			// Only Save mode onto an existing file needs an overwrite confirmation; Load and Buy
			// confirm immediately.
			bool confirmed = _mode != ShipDialogMode.Save || !System.IO.File.Exists(ShipFilename);

			if (!confirmed)
			{
				// Declining the overwrite leaves the dialog open for another name.
				var result = await TwoButtonDialog.Show(Localization.Strings.GetText("LoadSaveShip/ConfirmOverwrite"), null, null);
				confirmed = result == TwoButtonDialog.DialogResponse.First;
			}

			if (confirmed)
			{
				Response = DialogResponse.Confirmed;
				Director.PopState(this);
				Confirmed?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Each of the three modes maps to its own localized title; any other value throws
		/// NotSupportedException.
		/// </summary>
		private static ITextProvider GetTitleText(ShipDialogMode mode)
		{
			switch (mode)
			{
				case ShipDialogMode.Load:
					return Localization.Strings.KeyString("LoadSaveShip/TitleLoad");
				case ShipDialogMode.Save:
					return Localization.Strings.KeyString("LoadSaveShip/TitleSave");
				case ShipDialogMode.Buy:
					return Localization.Strings.KeyString("LoadSaveShip/TitleBuy");
				default:
					throw new NotSupportedException(String.Format("ShipDialogMode '{0}' is not supported.", mode));
			}
		}

		private static ITextProvider GetOkayBtnText(ShipDialogMode mode)
		{
			switch (mode)
			{
				case ShipDialogMode.Load:
					return Localization.Strings.KeyString("LoadSaveShip/OkayLoad");
				case ShipDialogMode.Save:
					return Localization.Strings.KeyString("LoadSaveShip/OkaySave");
				case ShipDialogMode.Buy:
					return Localization.Strings.KeyString("LoadSaveShip/OkayBuy");
				default:
					throw new NotSupportedException(String.Format("ShipDialogMode '{0}' is not supported.", mode));
			}
		}

		private void SelectShipWithNameInCurrentTab(string name)
		{
			ListBox<ImageListItem> shipsList = _shipsLists[GetSelectedTabIndex()];
			// Matching ignores case under the current culture; no match sets the selection to
			// null.
			ImageListItem image = shipsList.Children.FirstOrDefault(ili => ili.Text.Equals(name, StringComparison.CurrentCultureIgnoreCase));
			shipsList.SelectedWidget = image;
		}

		private void SelectShipWithNameInAnyTab(string name)
		{
			// The first tab in order that holds a match wins; with no match the selected tab stays
			// unchanged.
			for (int i = 0; i < _shipsLists.Count; i++)
			{
				ListBox<ImageListItem> shipsList = _shipsLists[i];
				ImageListItem image = shipsList.Children.FirstOrDefault(ili => ili.Text.Equals(name, StringComparison.CurrentCultureIgnoreCase));
				if (image != null)
				{
					_tabBox.TabsListBox.SelectedWidget = _tabBox.TabsListBox.Children[i];
					return;
				}
			}
		}

		public override void Input()
		{
			// Every ShipLibrary is updated before the base input handling runs.
			foreach(var sl in _shipLibraries)
				sl.Update();
			base.Input();
		}
	}
}
