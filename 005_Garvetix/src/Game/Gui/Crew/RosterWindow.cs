/*
 * Shows the crew of the one ship the player has selected as a roster that can be scrolled,
 * filtered and sorted, and turns clicks and menu picks into crew selection changes or queued
 * network inputs. Before input each time the window is active, OnUpdatingUIState rebuilds the
 * visible part of the list through UpdateCrewList, which gets its filtered, sorted order from
 * GetCrewToShow. Range selection, copy, paste, randomize and import all reuse that order, so they
 * act on crew as they appear on screen. Only rows inside the viewport exist as CrewItem widgets,
 * and a spacer kept as the list's last child gives the scroll box its full height. Portraits are
 * drawn over the rows by OnRenderCrewIcons, and selection lives in the shared SelectCrewState
 * rather than in the rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Garvetix;
using Garvetix.Crew;
using Garvetix.Game.Gui.Resources;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Crew
{
	internal partial class RosterWindow : WindowBox
	{
		private partial class CrewItem : ListItem
		{
			/// <summary>
			/// Fixed row height in UI units. UpdateCrewList places row n at n * HEIGHT and sizes
			/// the spacer as count * HEIGHT, so every row must be exactly this tall.
			/// </summary>
			public const int HEIGHT = 48;

			/// <summary>
			/// Side of the square portrait built by GetQuad. With a 48-high row and a 50-wide icon
			/// column, this leaves (50 - 40) / 2 = 5 on the left and (48 - 40) / 2 = 4 on top.
			/// </summary>
			private const int ICON_SIZE = 40;

			/// <summary>
			/// Owning window, which gives the row access to the game, the simulation and the shared
			/// selection state.
			/// </summary>
			private readonly RosterWindow _window;

			private readonly WidgetTextRenderer _roleName;

			private readonly WidgetTextRenderer _taskName;

			private readonly Image _favorite;

			/// <summary>
			/// Crew member this row shows now. Rows are reused for different crew as the list
			/// scrolls, so Update changes this value.
			/// </summary>
			public CrewSoul Crew { get; private set; }

			public CrewItem(RosterWindow window, CrewSoul crew)
			{
				if (window == null)
				{
					throw new ArgumentNullException("window");
				}
				if (crew == null)
				{
					throw new ArgumentNullException("crew");
				}
				_window = window;
				base.StateNormalNineSlice.Flags = NineSliceFlags.None;
				base.Height = HEIGHT;
				base.PercentileWidth = 100f;
				// Every state's text renderer gets the same padding and top alignment, so the name
				// stays in place when the row is highlighted, pressed, disabled or selected.
				base.StateNormalTextRenderer.Padding = new Borders(50f, 5f, 0f, 0f);
				base.StateHighlightedTextRenderer.Padding = new Borders(50f, 5f, 0f, 0f);
				base.StatePressedTextRenderer.Padding = new Borders(50f, 5f, 0f, 0f);
				base.StateDisabledTextRenderer.Padding = new Borders(50f, 5f, 0f, 0f);
				base.SelectedTextRenderer.Padding = new Borders(50f, 5f, 0f, 0f);
				base.StateNormalTextRenderer.VAlignment = VAlignment.Top;
				base.StateHighlightedTextRenderer.VAlignment = VAlignment.Top;
				base.StatePressedTextRenderer.VAlignment = VAlignment.Top;
				base.StateDisabledTextRenderer.VAlignment = VAlignment.Top;
				base.SelectedTextRenderer.VAlignment = VAlignment.Top;
				// The row never toggles its own selection on click. Update sets IsSelected from
				// the shared SelectCrewState, and OnClicked edits that state instead.
				base.SelectionController.EnableSelect = false;
				base.SelectionController.EnableDeselect = false;
				// The role name shares the row's rect and copies the normal text settings before
				// overriding size, alignment and padding, which puts it at the top right.
				_roleName = new WidgetTextRenderer(base.StateNormalTextRenderer.RectProvider);
				_roleName.CopySettingsFrom(base.StateNormalTextRenderer);
				_roleName.FontSize = 14;
				_roleName.HAlignment = HAlignment.Right;
				_roleName.VAlignment = VAlignment.Top;
				_roleName.Padding = new Borders(0f, 9f, 10f, 0f);
				// Inserted just ahead of the normal text renderer in the component list.
				base.Components.Insert(base.Components.IndexOf(base.StateNormalTextRenderer), _roleName);
				// Grey task line at the bottom left. XML formatting is on, so Update escapes job
				// names before assigning them.
				_taskName = new WidgetTextRenderer(base.StateNormalTextRenderer.RectProvider);
				_taskName.CopySettingsFrom(base.StateNormalTextRenderer);
				_taskName.FontSize = 14;
				_taskName.Color = new Color(0.75f, 0.75f, 0.75f);
				_taskName.HAlignment = HAlignment.Left;
				_taskName.VAlignment = VAlignment.Bottom;
				_taskName.Padding = new Borders(50f, 0f, 10f, 5f);
				_taskName.XmlFormatting = true;
				base.Components.Insert(base.Components.IndexOf(base.StateNormalTextRenderer), _taskName);
				// Favourite marker, sized to its sprite and shown or hidden by Update.
				ISprite favoriteSprite = window.Rules.FavoriteSprite;
				_favorite = new Image(favoriteSprite);
				_favorite.Rect = new Rect(0f, 0f, favoriteSprite.Size.X, favoriteSprite.Size.Y);
				// Wrapped as a single child and placed ahead of the role name component.
				base.Components.Insert(base.Components.IndexOf(_roleName), new WidgetSingleChild<Image>(this, _favorite));
				// Left click edits the selection, double click opens the editor, the alt click
				// opens the context menu and the focus click moves the camera. Only the focus
				// click sets its own cursor.
				base.Clicked += OnClicked;
				base.DoubleClicked += OnEditClicked;
				ConfigureAltClick(Inputs.General.UIAltClick, OnRightClicked, null, false);
				ConfigureAltClick(Inputs.General.UIFocusClick, OnFocusClicked, WidgetRules.Instance.RightClickCursor, false);
				// All crew-specific content is filled here; the constructor does no other per-crew
				// setup.
				Update(crew);
			}

			/// <summary>
			/// Rebinds the row to a crew member, whether the row is new or reused. It runs for
			/// every visible row on each list update, so any work here repeats on every refresh.
			/// </summary>
			[MemberNotNull("Crew")]
			public void Update(CrewSoul crew)
			{
				if (crew == null)
				{
					throw new ArgumentNullException("crew");
				}
				Crew = crew;
				base.Text = crew.Name;
				// The row shows as selected only while the crew toolbox's select-crew state is
				// active. Otherwise it looks unselected even if the set still holds this crew.
				base.IsSelected = _window.Game.Gui.ShipGui.CrewToolbox.IsSelectCrewStateActive && _window._selectCrewState.SelectedCrew.Contains(crew);
				_roleName.Text = crew.Role?.Name ?? "";
				// Crew without a role get an empty label and a readable colour derived from white.
				_roleName.Color = SelectCrewState.GetReadableTextColor(crew.Role?.Color.Displayed ?? Color.White);
				Job job = crew.Job;
				if (job != null)
				{
					// Job names are escaped because _taskName renders XML markup. The localized
					// idle text is passed unchanged.
					_taskName.Text = StringTools.EscapeForXml(job.GetJobName(crew));
				}
				else
				{
					_taskName.Text = Strings.GetText("Jobs/Idle");
				}
				_favorite.SelfActive = crew.IsFavorite;
			}

			private void OnClicked(object sender, EventArgs e)
			{
				// A click is ignored when no single ship is selected.
				Ship singleSelectedShip = _window.Sim.PlayerInput.GetSingleSelectedShip(true);
				if (singleSelectedShip == null)
				{
					return;
				}
				// Any selection click first switches the crew toolbox into select-crew mode, so
				// the rows reflect the shared set.
				_window.Game.Gui.ShipGui.CrewToolbox.IsSelectCrewStateActive = true;
				// Add-to-selection toggles the crew. Add returns false when the crew is already
				// present, and the crew is then removed instead.
				if ((bool)Inputs.Crew.AddToSelection)
				{
					if (!_window._selectCrewState.SelectedCrew.Add(Crew))
					{
						_window._selectCrewState.SelectedCrew.Remove(Crew);
					}
				}
				else if ((bool)Inputs.Crew.SelectRange && _window._lastCrewClicked != null)
				{
					using TempList<CrewSoul> shownCrew = TempList<CrewSoul>.Alloc();
					// Range selection works in the current filtered, sorted order, matching what
					// the player sees. Example: anchor at index 7 and a click at index 3 give
					// first 7 and last 3, which are swapped so rows 3 to 7 are added. The existing
					// selection is kept.
					_window.GetCrewToShow(singleSelectedShip, shownCrew);
					int first = shownCrew.IndexOf(_window._lastCrewClicked);
					int last = shownCrew.IndexOf(Crew);
					// If the anchor is now filtered out or gone, IndexOf gives -1 and nothing is
					// added, but the anchor still moves to this crew below.
					if (first >= 0 && last >= 0)
					{
						if (first > last)
						{
							Util.Swap(ref first, ref last);
						}
						for (int i = first; i <= last; i++)
						{
							_window._selectCrewState.SelectedCrew.Add(shownCrew[i]);
						}
					}
				}
				else
				{
					// A plain click replaces the whole selection with this crew.
					_window._selectCrewState.SelectedCrew.Clear();
					_window._selectCrewState.SelectedCrew.Add(Crew);
				}
				// Every handled click, including toggles and ranges, sets the anchor for the next
				// range selection.
				_window._lastCrewClicked = Crew;
			}

			private void OnRightClicked(object sender, EventArgs e)
			{
				Ship singleSelectedShip = _window.Sim.PlayerInput.GetSingleSelectedShip(true);
				if (singleSelectedShip == null)
				{
					return;
				}
				ContextMenu contextMenu = new ContextMenu();
				MenuItem menuItem = contextMenu.AddItem(Strings.KeyString("Roster/CustomizeCrew"), null, OnEditClicked);
				// Customize is greyed out once three crew edit windows are open, the same cap that
				// OnEditClicked applies.
				menuItem.SelfInputActive = CrewEditWindow.GetOpenWindowCount(_window.Game) < 3;
				// Remove appears only when the game mode allows removing crew, and it can be
				// clicked only while construction on the ship is legal.
				if (_window.Sim.Mode.AllowRemoveCrew(singleSelectedShip, false, out var _))
				{
					MenuItem removeItem = contextMenu.AddItem(Strings.KeyString("Roster/RemoveCrew"), null, OnRemoveClicked);
					removeItem.SelfInputActive = _window.Sim.Mode.GetConstructionLegality(singleSelectedShip) == ConstructionLegality.Legal;
				}
				contextMenu.AddSeparator();
				// The favourite flip is sent as a networked input built from Crew.IsFavorite at
				// click time, not changed locally. The row's marker follows when Update next reads
				// the crew.
				contextMenu.AddToggleItem(ToggleButton.Style.CheckBox, Strings.KeyString("Roster/Favorite"), Crew.IsFavorite, null, delegate
				{
					_window.Game.NetManager.EnqueueInput(new MPSetCrewFavoriteInput(Crew, !Crew.IsFavorite));
				});
				contextMenu.ShowNearCursor(base.Root);
				// Right-clicking also makes this crew the only selected one.
				_window._selectCrewState.SelectedCrew.Clear();
				_window._selectCrewState.SelectedCrew.Add(Crew);
			}

			private async void OnRemoveClicked(object sender, EventArgs e)
			{
				// Waits for confirmation; a No answer stops here.
				TwoButtonDialog.DialogResponse dialogResponse = await TwoButtonDialog.Show(Strings.FormatText("Roster/RemoveCrewConfirmFmt", Crew.Name), null, null);
				if (dialogResponse == TwoButtonDialog.DialogResponse.No)
				{
					return;
				}
				// The ship is looked up again after the await, because the selection may have
				// changed while the dialog was open.
				Ship singleSelectedShip = _window.Sim.PlayerInput.GetSingleSelectedShip(true);
				if (singleSelectedShip != null)
				{
					// Removal goes through a ship update input that lists the crew's unique ID to
					// fire and is flagged as both a build and a manual crew update. The
					// ShipUpdateInfo is disposed after the input is queued.
					using (ShipUpdateInfo info = ShipUpdateInfo.Alloc(singleSelectedShip))
					{
						info.CrewIDsToFire.Add(Crew.UniqueID);
						_window.Game.NetManager.EnqueueInput(new MPUpdateShipInput(info, UpdateShipFlags.Build | UpdateShipFlags.ManualCrewUpdate, null));
					}
				}
			}

			private void OnEditClicked(object sender, EventArgs e)
			{
				// Caps open crew edit windows at three; further double clicks do nothing.
				if (CrewEditWindow.GetOpenWindowCount(_window.Game) < 3)
				{
					CrewEditWindow.OpenWindow(_window.Game, Crew);
				}
			}

			private void OnFocusClicked(object sender, EventArgs e)
			{
				// Centres the camera on the crew's form and passes the AppendSelection input
				// through as the second argument.
				_window.Sim.Camera.ViewController.FocusOn(Crew.Form, (bool)Inputs.Game.AppendSelection, true, false, false, false, false, false, false);
			}

			/// <summary>
			/// The crew member's portrait in the ICON_SIZE square centred in the row's left
			/// margin, in screen pixels.
			/// </summary>
			public void GetQuad(out CrewQuadCombined quad)
			{
				// Example: a row whose screen rect starts at (100, 200) gets an icon rect at (105,
				// 204), 40 by 40, which Root converts to pixels before the quad is built.
				var iconRect = new Rect(ScreenRect.Left + (50 - ICON_SIZE) / 2f, ScreenRect.Top + (HEIGHT - ICON_SIZE) / 2f, ICON_SIZE, ICON_SIZE);
				GetCrewIconQuad(Crew, Root.TransformToPixels(iconRect), out quad);
			}
		}

		/// <summary>
		/// The crew member's look as its form draws it now, stood upright and evenly lit in the
		/// middle of <paramref name="pixelRect"/> and scaled so the sprite fits it. A crew member
		/// without a form gives an empty quad, which draws nothing.
		/// </summary>
		internal static void GetCrewIconQuad(CrewSoul crew, Rect pixelRect, out CrewQuadCombined quad)
		{
			// Checked first because the quad comes from the form.
			if (crew.Form == null)
			{
				quad = default;
				return;
			}
			crew.Form.GetQuad(out quad);

			// The corners are offsets from the crew's centre in world units; the farthest one sets
			// the scale.
			float halfSize = 0f;
			// Example: corner offsets of (±0.3, ±0.6) give halfSize 0.6. A 40 by 40 pixel rect
			// then gives scale 20 / 0.6 ≈ 33.3, so the largest extent just fills the rect.
			foreach (var offset in new[] { quad.V1.VertexOffset, quad.V2.VertexOffset, quad.V3.VertexOffset, quad.V4.VertexOffset })
				halfSize = Mathx.Max(halfSize, Mathx.Max(MathF.Abs(offset.X), MathF.Abs(offset.Y)));
			// If every corner sits on the centre, halfSize is 0 and the scale becomes 0 instead of
			// dividing by zero.
			float scale = halfSize > 0f ? Mathx.Min(pixelRect.Width, pixelRect.Height) / 2f / halfSize : 0f;

			// Each corner keeps its scaled shape offset but is moved to the rect centre with no
			// extra offset and a normal along +Z, dropping its world position.
			void _Place(ref CrewVertCombined v)
			{
				v.VertexOffset *= scale;
				v.Center = new Vector3(pixelRect.Center, 0f);
				v.FromOffset = Vector3.Zero;
				v.LightNormal = new Vector3(0f, 0f, 1f);
			}
			_Place(ref quad.V1);
			_Place(ref quad.V2);
			_Place(ref quad.V3);
			_Place(ref quad.V4);
		}

		/// <summary>
		/// Sort choices for the drop list, shown in declaration order. Each name also forms the key
		/// Roster/SortMode/&lt;name&gt;, so renaming a member changes its label key.
		/// </summary>
		private enum SortMode
		{
			Name,
			Favorite,
			Role,
			Job
		}

		/// <summary>
		/// Shared crew selection. The rows edit it, the Selected filter reads it, and the window
		/// listens to its CrewSelected event.
		/// </summary>
		private readonly SelectCrewState _selectCrewState;

		private readonly Label _crewCountLbl;

		private readonly Label _constructBedsLbl;

		/// <summary>
		/// Scroll box whose children are the visible CrewItem rows followed by
		/// _crewListHeightWidget, which must stay last. Loops over rows therefore stop at Count -
		/// 1.
		/// </summary>
		private readonly ScrollBox _crewList;

		/// <summary>
		/// Spacer whose height is set to count * CrewItem.HEIGHT, so the scroll range covers every
		/// crew, not just the rows that are built.
		/// </summary>
		private readonly Widget _crewListHeightWidget;

		private readonly TextSearchField _search;

		private readonly DropList _sortMode;

		/// <summary>
		/// Maps each drop-list item to its SortMode in both directions.
		/// </summary>
		private readonly DataBinder<SelectableButton, SortMode> _sortModeBinder;

		private readonly DropButton _filtersDropper;

		private readonly LayoutBox _filtersBox;

		private readonly ToggleButton _filterFavorite;

		private readonly ToggleButton _filterSelected;

		private readonly ToggleButton _filterActive;

		private readonly ToggleButton _filterIdle;

		private readonly ToggleButton _filterOnBoard;

		private readonly ToggleButton _filterOffBoard;

		/// <summary>
		/// One role toggle in _filtersBox for each role of the selected ship, in the same order.
		/// Each toggle holds its Role in UserData.
		/// </summary>
		private readonly List<ToggleButton> _roleFilters = new List<ToggleButton>();

		private readonly Button _clearFiltersBtn;

		/// <summary>
		/// Static, so copied crew are shared by every roster window and kept after a window closes.
		/// Copy All fills it and Paste All reads it.
		/// </summary>
		private static readonly List<CopiedCrew> s_copiedCrew = new List<CopiedCrew>();

		/// <summary>
		/// Crew to scroll into view on the next UpdateCrewList, which clears it once handled,
		/// whether the crew was found or not.
		/// </summary>
		private CrewSoul _scrollTo;

		/// <summary>
		/// Anchor for range selection; cleared when the window stops rendering.
		/// </summary>
		private CrewSoul? _lastCrewClicked;

		public GameRoot Game { get; }

		public SimRoot Sim => Game.Sim;

		public CrewGuiRules Rules => Game.Rules.GameGui.Crew;

		public RosterWindow(GameRoot game, SelectCrewState selectCrewState)
		{
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			if (selectCrewState == null)
			{
				throw new ArgumentNullException("selectCrewState");
			}
			Game = game;
			_selectCrewState = selectCrewState;
			// Crew picked elsewhere are scrolled into view through this event.
			selectCrewState.CrewSelected += OnCrewSelected;
			base.TitleTextProvider = Strings.KeyString("Roster/Title");
			// The window spans from 20 to 420 horizontally, and vertically from 20 below the menu
			// bar to 20 above the crew button.
			base.Rect = Rect.FromEdges(20f, game.Gui.MenuBar.ScreenRect.Bottom + 20f, 420f, game.Gui.ShipGui.CrewButton.ScreenRect.Top - 20f);
			base.ResizeController.MinSize = new Vector2(400f, 300f);
			base.ScrollBarController.ShowVertical = ScrollBarShowMode.WhenNeeded;
			base.ScrollBarController.ShowHorizontal = ScrollBarShowMode.WhenNeeded;
			_constructBedsLbl = new Label();
			_constructBedsLbl.AutoSize.AutoHeightMode = AutoSizeMode.Self;
			_constructBedsLbl.DockMode = DockMode.Top;
			_constructBedsLbl.TextProvider = Strings.KeyString("Roster/ConstructBeds");
			_constructBedsLbl.TextRenderer.FontSize = 14;
			_constructBedsLbl.TextRenderer.Padding = new Borders(5f, 0f, 5f, 5f);
			_constructBedsLbl.TextRenderer.OversizeMode = OversizeMode.ScaleDown;
			// OnUpdatingUIState shows this label only while assigned crew reach or exceed
			// capacity.
			base.DockedChildren.Add(_constructBedsLbl);
			_crewCountLbl = new Label();
			_crewCountLbl.AutoSize.AutoHeightMode = AutoSizeMode.Self;
			_crewCountLbl.DockMode = DockMode.Top;
			_crewCountLbl.TextRenderer.Padding = new Borders(5f);
			_crewCountLbl.TextRenderer.XmlFormatting = true;
			base.DockedChildren.Add(_crewCountLbl);
			_crewList = new ScrollBox();
			_crewList.NineSlice.Flags = NineSliceFlags.LeftOpen;
			_crewList.AnchorRect = AnchorPresets.Fill;
			// The list's own vertical bar is hidden, but its value still decides which rows are
			// built, so any change re-runs UpdateCrewList.
			_crewList.ScrollBarController.ShowVertical = ScrollBarShowMode.Never;
			_crewList.ScrollBarController.ShowHorizontal = ScrollBarShowMode.WhenNeeded;
			_crewList.VerticalScrollBar.ValueChanged += delegate
			{
				int count;
				UpdateCrewList(out count);
			};
			// The spacer is the first child added, so rows inserted at lower indices always stay
			// in front of it.
			_crewList.AddChild(_crewListHeightWidget = new Widget());
			// One delegated renderer draws the icons over the whole list instead of each row
			// drawing its own.
			_crewList.Components.Add(new WidgetDelegatedRenderer(OnRenderCrewIcons, _crewList));
			base.AddChild(_crewList);
			SimpleBox simpleBox = new SimpleBox();
			simpleBox.NineSlice.Flags = NineSliceFlags.None;
			simpleBox.DockMode = DockMode.Bottom;
			simpleBox.Height = 32f;
			base.DockedChildren.Add(simpleBox);
			_sortMode = new DropList();
			_sortMode.PercentileRect = new Rect(0f, 0f, 50f, 100f);
			_sortMode.ToolTips.TextProvider = Strings.KeyString("Roster/SortTip");
			_sortMode.StateNormalTextRenderer.XmlFormatting = true;
			_sortMode.StateHighlightedTextRenderer.XmlFormatting = true;
			_sortMode.StatePressedTextRenderer.XmlFormatting = true;
			_sortMode.StateDisabledTextRenderer.XmlFormatting = true;
			// Creates one list item per SortMode value. The binder lets GetCrewToShow turn the
			// selected widget back into a SortMode.
			_sortModeBinder = _sortMode.ListBox.Children.BindToData<SortMode>((SortMode[])Enum.GetValues(typeof(SortMode)), delegate(SortMode ssm)
			{
				ListItem listItem = new ListItem();
				listItem.TextProvider = Strings.KeyString($"Roster/SortMode/{ssm}");
				listItem.StateNormalTextRenderer.XmlFormatting = true;
				listItem.StateHighlightedTextRenderer.XmlFormatting = true;
				listItem.StatePressedTextRenderer.XmlFormatting = true;
				listItem.StateDisabledTextRenderer.XmlFormatting = true;
				listItem.SelectedTextRenderer.XmlFormatting = true;
				return listItem;
			}, null);
			// The list starts sorted by name.
			_sortMode.SelectedWidget = _sortModeBinder.GetWidgetForData(SortMode.Name);
			simpleBox.AddChild(_sortMode);
			_filtersDropper = new DropButton();
			_filtersDropper.PercentileRect = new Rect(50f, 0f, 50f, 100f);
			_filtersDropper.StateNormalTextRenderer.XmlFormatting = true;
			_filtersDropper.StateHighlightedTextRenderer.XmlFormatting = true;
			_filtersDropper.StatePressedTextRenderer.XmlFormatting = true;
			_filtersDropper.StateDisabledTextRenderer.XmlFormatting = true;
			simpleBox.AddChild(_filtersDropper);
			_filtersBox = new LayoutBox();
			_filtersBox.AutoSize.AutoHeightMode = AutoSizeMode.Self;
			_filtersBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			WidgetRules.AddBlur(_filtersBox);
			// The filter box opens as the dropper's drop-down.
			_filtersDropper.DropTargetController.DropTarget = _filtersBox;
			_filterFavorite = new MenuToggleItem(ToggleButton.Style.CheckBox);
			_filterFavorite.TextProvider = Strings.KeyString("Roster/FilterFavorite");
			_filtersBox.AddChild(_filterFavorite);
			_filterFavorite.SelectionChanged += delegate
			{
				OnFilterChanged();
			};
			_filterSelected = new MenuToggleItem(ToggleButton.Style.CheckBox);
			_filterSelected.TextProvider = Strings.KeyString("Roster/FilterSelected");
			_filtersBox.AddChild(_filterSelected);
			_filterSelected.SelectionChanged += delegate
			{
				OnFilterChanged();
			};
			_filterActive = new MenuToggleItem(ToggleButton.Style.CheckBox);
			_filterActive.TextProvider = Strings.KeyString("Roster/FilterActive");
			_filtersBox.AddChild(_filterActive);
			// Active and Idle exclude each other because no crew can pass both; turning one on
			// turns the other off.
			_filterActive.SelectionChanged += delegate
			{
				if (_filterActive.IsSelected)
				{
					_filterIdle.IsSelected = false;
				}
				OnFilterChanged();
			};
			_filterIdle = new MenuToggleItem(ToggleButton.Style.CheckBox);
			_filterIdle.TextProvider = Strings.KeyString("Roster/FilterIdle");
			_filtersBox.AddChild(_filterIdle);
			_filterIdle.SelectionChanged += delegate
			{
				if (_filterIdle.IsSelected)
				{
					_filterActive.IsSelected = false;
				}
				OnFilterChanged();
			};
			_filterOnBoard = new MenuToggleItem(ToggleButton.Style.CheckBox);
			_filterOnBoard.TextProvider = Strings.KeyString("Roster/FilterOnBoard");
			_filtersBox.AddChild(_filterOnBoard);
			// On Board and Off Board exclude each other in the same way.
			_filterOnBoard.SelectionChanged += delegate
			{
				if (_filterOnBoard.IsSelected)
				{
					_filterOffBoard.IsSelected = false;
				}
				OnFilterChanged();
			};
			_filterOffBoard = new MenuToggleItem(ToggleButton.Style.CheckBox);
			_filterOffBoard.TextProvider = Strings.KeyString("Roster/FilterOffBoard");
			_filtersBox.AddChild(_filterOffBoard);
			_filterOffBoard.SelectionChanged += delegate
			{
				if (_filterOffBoard.IsSelected)
				{
					_filterOnBoard.IsSelected = false;
				}
				OnFilterChanged();
			};
			// The two separators mark where role filters go, and the clear button stays last.
			// UpdateRoleFilters inserts at Count - 2, between the separators, and removes at Count
			// - 3.
			_filtersBox.AddChild(new MenuSeparator());
			_filtersBox.AddChild(new MenuSeparator());
			_clearFiltersBtn = new Button();
			_clearFiltersBtn.TextProvider = Strings.KeyString("Roster/ClearFilters");
			_clearFiltersBtn.Height = 32f;
			_filtersBox.AddChild(_clearFiltersBtn);
			// Clears every toggle, role filters included. This handler does not call
			// OnFilterChanged itself.
			_clearFiltersBtn.Clicked += delegate
			{
				_filterFavorite.IsSelected = false;
				_filterSelected.IsSelected = false;
				_filterActive.IsSelected = false;
				_filterIdle.IsSelected = false;
				_filterOnBoard.IsSelected = false;
				_filterOffBoard.IsSelected = false;
				foreach (ToggleButton roleFilter in _roleFilters)
				{
					roleFilter.IsSelected = false;
				}
			};
			_search = new TextSearchField();
			_search.DockMode = DockMode.Bottom;
			// While the search field has focus, typing does not reach other input handlers.
			_search.BlockOtherInputWhileFocused = true;
			base.DockedChildren.Add(_search);
			MenuCategory menuCategory = new MenuCategory(WidgetRules.Instance.HamburgerMenuDown);
			menuCategory.DockMode = DockMode.Left;
			base.TitleBox.DockedChildren.Add(menuCategory);
			MenuItem addCrew = menuCategory.AddItem(Strings.KeyString("CrewBox/AddCrew"), null, OnAddCrewClicked);
			// Each Activated handler refreshes one item when the menu opens. With no single ship
			// selected, the item keeps its previous state.
			menuCategory.MenuBox.Activated += delegate
			{
				Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
				if (singleSelectedShip != null)
				{
					addCrew.SelfActive = Sim.Mode.AllowAddCrew(singleSelectedShip, false);
					if (addCrew.SelfActive)
					{
						// Add Crew can be clicked only when there is spare capacity and
						// construction is legal.
						addCrew.SelfInputActive = singleSelectedShip.Crew.RemainingCrewCapacity > 0 && singleSelectedShip.IsConstructionLegal;
					}
				}
			};
			MenuItem removeSelected = menuCategory.AddItem(Strings.KeyString("CrewBox/RemoveSelected"), null, OnRemoveSelectedClicked);
			menuCategory.MenuBox.Activated += delegate
			{
				Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
				if (singleSelectedShip != null)
				{
					removeSelected.SelfActive = Sim.Mode.AllowRemoveCrew(singleSelectedShip, false, out var _);
					if (removeSelected.SelfActive)
					{
						// Remove Selected also needs at least one selected crew.
						removeSelected.SelfInputActive = _selectCrewState.SelectedCrew.Count > 0 && singleSelectedShip.IsConstructionLegal;
					}
				}
			};
			MenuItem transferCrew = menuCategory.AddItem(Strings.KeyString("ResourcesBox/TransferCrewOrResources"), null, OnTransferCrewClicked);
			menuCategory.MenuBox.Activated += delegate
			{
				transferCrew.SelfInputActive = CrewAndResourceTransferWindow.HasValidShips(Sim);
			};
			menuCategory.AddSeparator();
			menuCategory.AddItem(Strings.KeyString("Roster/CopyAll"), null, OnCopyAllClicked);
			MenuItem paste = menuCategory.AddItem(Strings.KeyString("Roster/PasteAll"), null, OnPasteAllClicked);
			menuCategory.MenuBox.Activated += delegate
			{
				paste.SelfInputActive = s_copiedCrew.Count > 0;
			};
			menuCategory.AddSeparator();
			menuCategory.AddItem(Strings.KeyString("Roster/RandomizeAll"), null, OnRandomizeAllClicked);
			// Importing names opens a local file dialog, so it is offered only when inputs need
			// not be networked.
			if (!game.NetManager.RequiresNetworkedInputs)
			{
				menuCategory.AddItem(Strings.KeyString("Roster/ImportNames"), null, OnImportNamesClicked);
			}
			WidgetRules.AddDialogTweens(this, null);
			WidgetRules.AddBlur(this);
			// Refreshes the list and labels before input each time while the window is active.
			this.BeforeInputWhileActive(OnUpdatingUIState);
			base.RenderingDeactivated += OnRenderingDeactivated;
			// Sets the dropper's label for the starting state, where no filter is on.
			OnFilterChanged();
		}

		/// <summary>
		/// Drops every row except the spacer, so the next time the window renders it builds fresh
		/// rows. It also forgets any pending scroll target and the range anchor.
		/// </summary>
		private void OnRenderingDeactivated(object? sender, EventArgs e)
		{
			for (int i = _crewList.Children.Count - 2; i >= 0; i--)
			{
				_crewList.Children.RemoveAt(i);
			}
			_scrollTo = null;
			_lastCrewClicked = null;
		}

		private void OnUpdatingUIState(object? sender, EventArgs e)
		{
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip == null)
			{
				return;
			}
			// count is the number of crew left after search and filters.
			UpdateCrewList(out var count);
			UpdateRoleFilters(singleSelectedShip);
			// When no crew is filtered out, the label shows assigned crew over capacity, in the
			// good colour while within capacity. Otherwise it shows only the match count in the
			// default label colour.
			if (count == singleSelectedShip.Crew.Assigned.Count)
			{
				_crewCountLbl.Text = Strings.FormatText("Roster/RosterCrewCountFmt", singleSelectedShip.Crew.Assigned.Count, singleSelectedShip.Crew.TotalCrewCapacity);
				_crewCountLbl.TextRenderer.Color = ((singleSelectedShip.Crew.Assigned.Count <= singleSelectedShip.Crew.TotalCrewCapacity) ? WidgetRules.Instance.GoodTextColor : WidgetRules.Instance.BadTextColor);
			}
			else
			{
				_crewCountLbl.Text = Strings.FormatText("Roster/RosterSearchCountFmt", count);
				_crewCountLbl.TextRenderer.Color = WidgetRules.Instance.Label.TextRenderer.Color;
			}
			// Example: 10 assigned with capacity 10 shows the beds hint, and so does 12 with
			// capacity 10.
			_constructBedsLbl.SelfActive = singleSelectedShip.Crew.Assigned.Count >= singleSelectedShip.Crew.TotalCrewCapacity;
		}

		/// <summary>
		/// Virtualized layout: only rows that meet the viewport exist, and they are rebound to
		/// other crew as the scroll position changes.
		/// </summary>
		private void UpdateCrewList(out int count)
		{
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip == null)
			{
				// Without a single selected ship, every row is removed and the spacer stays.
				for (int i = _crewList.Children.Count - 2; i >= 0; i--)
				{
					_crewList.Children.RemoveAt(i);
				}
				count = 0;
				return;
			}
			using TempList<CrewSoul> shownCrew = TempList<CrewSoul>.Alloc();
			GetCrewToShow(singleSelectedShip, shownCrew);
			count = shownCrew.Count;
			// Example: 10 crew give 480 of content, so a 200-high viewport gives MaxValue 280.
			float contentHeight = shownCrew.Count * CrewItem.HEIGHT;
			_crewListHeightWidget.Height = contentHeight;
			// MaxValue is never negative, so a list shorter than the viewport does not scroll.
			// Setting the value again pulls it back into range after filtering shrinks the list.
			_crewList.VerticalScrollBar.MaxValue = Mathx.Max(contentHeight - _crewList.Children.ClientScreenRect.Height, 0f);
			_crewList.VerticalScrollBar.Value = _crewList.VerticalScrollBar.Value;
			// The children's offset is negative when scrolled, so negating it gives how far down
			// the list the viewport starts.
			float scrollOffset = 0f - _crewList.Children.OffsetProvider.Value.Y;
			// Example: offset 100 and a 200-high viewport give firstIndex 100 / 48 → 2 and
			// lastIndex 300 / 48 → 6, which is five rows. With only 4 crew the last is capped at
			// 3, giving rows 2 and 3. With no crew both are -1 and visibleCount is 0.
			int firstIndex = Mathx.Min((int)Mathx.Floor(scrollOffset / CrewItem.HEIGHT), shownCrew.Count - 1);
			int lastIndex = Mathx.Min((int)Mathx.Floor((_crewList.Children.ClientScreenRect.Height + scrollOffset) / CrewItem.HEIGHT), shownCrew.Count - 1);
			int visibleCount = ((firstIndex >= 0 && lastIndex >= 0) ? (lastIndex - firstIndex + 1) : 0);
			// Trims surplus rows from the end, leaving the spacer at the last index.
			for (int i = _crewList.Children.Count - 2; i >= visibleCount; i--)
			{
				_crewList.Children.RemoveAt(i);
			}
			// Existing rows are reused in order. Row i shows crew firstIndex + i and is placed at
			// that index times the row height in content coordinates.
			for (int i = 0; i < _crewList.Children.Count - 1; i++)
			{
				CrewItem crewItem = (CrewItem)_crewList.Children[i];
				int index = i + firstIndex;
				crewItem.Update(shownCrew[index]);
				crewItem.Y = index * CrewItem.HEIGHT;
			}
			// Missing rows are created and inserted just before the spacer.
			for (int j = _crewList.Children.Count - 1; j < visibleCount; j++)
			{
				int index = j + firstIndex;
				CrewItem crewItem = new CrewItem(this, shownCrew[index])
				{
					Y = index * CrewItem.HEIGHT
				};
				_crewList.Children.Insert(j, crewItem);
			}
			if (_scrollTo != null)
			{
				int scrollIndex = shownCrew.IndexOf(_scrollTo);
				if (scrollIndex >= 0)
				{
					// Centres the target row. Example: index 10 in a 200-high viewport gives 10.5
					// * 48 - 100 = 404, which is then clamped to the scroll range.
					float scrollValue = (scrollIndex + 0.5f) * CrewItem.HEIGHT - _crewList.Children.ClientScreenRect.Height / 2f;
					_crewList.VerticalScrollBar.Value = Mathx.Clamp(scrollValue, _crewList.VerticalScrollBar.MinValue, _crewList.VerticalScrollBar.MaxValue);
				}
				_scrollTo = null;
			}
		}

		/// <summary>
		/// Appends the ship's assigned crew that pass the search and every active filter, then
		/// sorts the list by the chosen mode. It appends, so callers pass an empty list.
		/// </summary>
		private void GetCrewToShow(Ship ship, List<CrewSoul> list)
		{
			SortMode sortMode = _sortModeBinder.GetDataForWidget(_sortMode.SelectedWidget);
			using TempHashSet<Role> showRoles = TempHashSet<Role>.Alloc();
			foreach (ToggleButton roleFilter in _roleFilters)
			{
				if (roleFilter.IsSelected)
				{
					showRoles.Add((Role)roleFilter.UserData);
				}
			}
			list.AddRange(ship.Crew.Assigned.Where(delegate(CrewSoul c)
			{
				// Search is a case-insensitive substring match on the name in the current culture;
				// an empty search matches everyone.
				if (_search.Text.Length > 0 && !c.Name.Contains(_search.Text, StringComparison.CurrentCultureIgnoreCase))
				{
					return false;
				}
				if (_filterFavorite.IsSelected && !c.IsFavorite)
				{
					return false;
				}
				if (_filterSelected.IsSelected && !_selectCrewState.SelectedCrew.Contains(c))
				{
					return false;
				}
				// A crew with no job or an IdleJob counts as idle, the same test the Job sort
				// uses.
				bool isIdle = c.Job == null || c.Job is IdleJob;
				if (_filterActive.IsSelected && isIdle)
				{
					return false;
				}
				if (_filterIdle.IsSelected && !isIdle)
				{
					return false;
				}
				bool isOnHomeShip = c.IsOnHomeShip;
				if (_filterOnBoard.IsSelected && !isOnHomeShip)
				{
					return false;
				}
				if (_filterOffBoard.IsSelected && isOnHomeShip)
				{
					return false;
				}
				// Checked roles are combined with "or": a crew passes if its role is any of them.
				return (showRoles.Count <= 0 || showRoles.Contains(c.Role)) ? true : false;
			}));
			list.Sort(delegate(CrewSoul c1, CrewSoul c2)
			{
				switch (sortMode)
				{
				case SortMode.Name:
					return CompareByName(c1, c2);
				case SortMode.Favorite:
				{
					// The arguments are reversed so favourites (true) come before the rest; ties
					// fall back to name.
					int result = c2.IsFavorite.CompareTo(c1.IsFavorite);
					return (result != 0) ? result : CompareByName(c1, c2);
				}
				case SortMode.Role:
				{
					// Crew without a role have a null name, which string.Compare orders before any
					// name.
					int result = string.Compare(c1.Role?.Name, c2.Role?.Name, StringComparison.CurrentCulture);
					return (result != 0) ? result : CompareByName(c1, c2);
				}
				case SortMode.Job:
				{
					bool isIdle1 = c1.Job == null || c1.Job is IdleJob;
					bool isIdle2 = c2.Job == null || c2.Job is IdleJob;
					// Working crew come before idle crew, since false compares below true. Ties
					// fall to job name, then crew name.
					if (isIdle1 != isIdle2)
					{
						return isIdle1.CompareTo(isIdle2);
					}
					// Among idle crew, a missing job is given the idle text so it can be compared
					// with IdleJob names.
					string jobName1 = c1.Job?.GetJobName(c1) ?? Strings.GetText("Jobs/Idle");
					string jobName2 = c2.Job?.GetJobName(c2) ?? Strings.GetText("Jobs/Idle");
					int result = string.Compare(jobName1, jobName2, StringComparison.CurrentCulture);
					return (result != 0) ? result : CompareByName(c1, c2);
				}
				default:
					throw new ArgumentOutOfRangeException();
				}
			});
		}

		/// <summary>
		/// Draws portraits for the built rows, clipped to the list's client area in pixels so rows
		/// partly scrolled out are cut off.
		/// </summary>
		private void OnRenderCrewIcons(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
		{
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip == null)
			{
				return;
			}
			Rect clipRect = base.Root.TransformToPixels(_crewList.Children.ClientScreenRect);
			using (App.Graphics.PushClipper((IntRect)clipRect))
			{
				// The crew atlas material is set once, before the loop, and used for every icon.
				App.Graphics.SetToMaterial(GameApp.Rules.Crew.ShipCrewAtlasMaterial);
				for (int i = 0; i < _crewList.Children.Count - 1; i++)
				{
					CrewItem crewItem = (CrewItem)_crewList.Children[i];
					// Only crew whose home ship is the selected ship get an icon.
					if (crewItem.Crew.HomeShip == singleSelectedShip)
					{
						crewItem.GetQuad(out CrewQuadCombined quad);
						App.Graphics.Draw(ref quad);
					}
				}
			}
		}

		private void OnCrewSelected(object sender, CrewSoul c)
		{
			// Only records the target. The scroll happens on the next UpdateCrewList, when the
			// shown order is known.
			_scrollTo = c;
		}

		/// <summary>
		/// Keeps one role toggle per ship role. Toggles are reused by position, but their checked
		/// state follows the role, not the position.
		/// </summary>
		private void UpdateRoleFilters(Ship ship)
		{
			using TempDictionary<Role, bool> wasSelected = TempDictionary<Role, bool>.Alloc();
			// Records each toggle's role and checked state before the toggles are reassigned, so a
			// role that changes position keeps its check.
			foreach (ToggleButton roleFilter in _roleFilters)
			{
				wasSelected.Add((Role)roleFilter.UserData, roleFilter.IsSelected);
			}
			for (int i = 0; i < ship.Roles.Count; i++)
			{
				Role role = ship.Roles[i];
				ToggleButton filter;
				if (i >= _roleFilters.Count)
				{
					filter = new MenuToggleItem(ToggleButton.Style.CheckBox);
					filter.SelectionChanged += delegate
					{
						OnFilterChanged();
					};
					// New toggles go before the second separator and the clear button, after any
					// earlier role toggles.
					_filtersBox.Children.Insert(_filtersBox.Children.Count - 2, filter);
					_roleFilters.Add(filter);
				}
				else
				{
					filter = _roleFilters[i];
				}
				filter.UserData = role;
				filter.Text = role.Name;
				Color readableTextColor = SelectCrewState.GetReadableTextColor(role.Color.Displayed);
				filter.StateNormalTextRenderer.Color = readableTextColor;
				filter.StateHighlightedTextRenderer.Color = readableTextColor;
				filter.StatePressedTextRenderer.Color = readableTextColor;
				filter.StateDisabledTextRenderer.Color = readableTextColor;
				if (wasSelected.TryGetValue(role, out var selected))
				{
					filter.IsSelected = selected;
				}
				else
				{
					// A role not seen before starts unchecked.
					filter.IsSelected = false;
				}
			}
			// Surplus toggles are removed from the end. Count - 3 is the last role toggle, just
			// before the second separator and the clear button.
			for (int i = _roleFilters.Count - 1; i >= ship.Roles.Count; i--)
			{
				int index = _filtersBox.Children.Count - 3;
				_filtersBox.Children.RemoveAt(index);
				_roleFilters.RemoveAt(i);
			}
		}

		private void OnFilterChanged()
		{
			// Counts checked selectable buttons in the filter box, role toggles included. Example:
			// Favorite plus two roles gives 3, and the label is built from Roster/FiltersFmt with
			// 3.
			int selectedCount = _filtersBox.Children.OfType<SelectableButton>().Count((SelectableButton b) => b.IsSelected);
			DropButton filtersDropper = _filtersDropper;
			filtersDropper.TextProvider = ((selectedCount > 0) ? ((ITextProvider)Strings.KeyStringFmt("Roster/FiltersFmt", selectedCount)) : ((ITextProvider)Strings.KeyString("Roster/FiltersNone")));
			// Clear can be clicked only while some filter is on.
			_clearFiltersBtn.SelfInputActive = selectedCount > 0;
		}

		private void OnAddCrewClicked(object sender, EventArgs e)
		{
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip != null)
			{
				// Opens the hire dialog as a new director state for the selected ship.
				App.Director.PushState(new HireCrewDialog(Game, singleSelectedShip));
			}
		}

		private void OnRemoveSelectedClicked(object sender, EventArgs e)
		{
			// The shared selection state handles the deletion and its confirmation.
			_selectCrewState.PromptToDeleteSelectedCrew();
		}

		private void OnTransferCrewClicked(object sender, EventArgs e)
		{
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip != null)
			{
				CrewAndResourceTransferWindow.OpenWindow(Game, singleSelectedShip, null, _selectCrewState);
			}
		}

		private void OnCopyAllClicked(object sender, EventArgs e)
		{
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip == null)
			{
				return;
			}
			// Replaces the previous copy with the crew as currently shown, in shown order. Paste
			// All reads each entry's Name and AppearanceSeed.
			s_copiedCrew.Clear();
			using TempList<CrewSoul> shownCrew = TempList<CrewSoul>.Alloc();
			GetCrewToShow(singleSelectedShip, shownCrew);
			foreach (CrewSoul crew in shownCrew)
			{
				s_copiedCrew.Add(new CopiedCrew(crew));
			}
		}

		private async void OnPasteAllClicked(object? sender, EventArgs e)
		{
			if (await TwoButtonDialog.Show(Strings.GetText("Roster/PasteAllMsg"), null, null) == TwoButtonDialog.DialogResponse.No)
			{
				return;
			}
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip != null)
			{
				using TempList<CrewSoul> shownCrew = TempList<CrewSoul>.Alloc();
				GetCrewToShow(singleSelectedShip, shownCrew);
				// Pairs entries by position in the current shown order: copied entry j goes to
				// shown crew j, and the shorter list sets the count. Example: 5 copied and 8 shown
				// changes only the first 5.
				for (int j = 0; j < Mathx.Min(shownCrew.Count, s_copiedCrew.Count); j++)
				{
					// Name and look are sent as separate networked inputs rather than set
					// directly.
					Game.NetManager.EnqueueInput(new MPSetCrewNameInput(shownCrew[j], s_copiedCrew[j].Name));
					Game.NetManager.EnqueueInput(new MPSetCrewAppearanceSeedInput(shownCrew[j], s_copiedCrew[j].AppearanceSeed));
				}
			}
		}

		private async void OnRandomizeAllClicked(object? sender, EventArgs e)
		{
			if (await TwoButtonDialog.Show(Strings.GetText("Roster/RandomizeAllMsg"), null, null) == TwoButtonDialog.DialogResponse.No)
			{
				return;
			}
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip != null)
			{
				using TempList<CrewSoul> shownCrew = TempList<CrewSoul>.Alloc();
				GetCrewToShow(singleSelectedShip, shownCrew);
				foreach (CrewSoul crew in shownCrew)
				{
					// Each shown crew gets a newly generated name and a random appearance seed
					// from App.Rand, both queued as inputs.
					string name = crew.Rules.NameGenerator.GenerateName(App.Rand, 30);
					Game.NetManager.EnqueueInput(new MPSetCrewNameInput(crew, name));
					Game.NetManager.EnqueueInput(new MPSetCrewAppearanceSeedInput(crew, App.Rand.UInt32()));
				}
			}
		}

		private async void OnImportNamesClicked(object? sender, EventArgs e)
		{
			if (await TwoButtonDialog.Show(Strings.GetText("Roster/ImportNamesMsg"), null, null) == TwoButtonDialog.DialogResponse.No)
			{
				return;
			}
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip == null)
			{
				return;
			}
			// Uses a Windows Forms file dialog limited to .txt files.
			System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
			openFileDialog.Filter = "Text files (*.txt)|*.txt";
			if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				string[] lines = File.ReadAllLines(openFileDialog.FileName);
				using TempList<CrewSoul> shownCrew = TempList<CrewSoul>.Alloc();
				GetCrewToShow(singleSelectedShip, shownCrew);
				// Line i names shown crew i, and extra lines or extra crew are left alone. Each
				// name is cut to at most 30 characters, and a blank line gives an empty name.
				for (int i = 0; i < Mathx.Min(lines.Length, shownCrew.Count); i++)
				{
					string name = lines[i].Substring(0, Mathx.Min(lines[i].Length, 30));
					Game.NetManager.EnqueueInput(new MPSetCrewNameInput(shownCrew[i], name));
				}
			}
		}

		/// <summary>
		/// Name order in the current culture, used by every sort mode as the final tie-break.
		/// </summary>
		internal static int CompareByName(CrewSoul c1, CrewSoul c2)
		{
			return string.Compare(c1.Name, c2.Name, StringComparison.CurrentCulture);
		}
	}
}
