/*
 * Builds and runs a window for editing one crew role of a ship. It has two tabs: one for the
 * role's name and colour, and one with a 0–10 priority row for each priority entry of each part.
 * Every committed edit takes the same path: a pooled RoleUpdateInfo is filled, registered with the
 * ship's role history, queued to the network manager as an MPUpdateRoleInput, and the ship is
 * marked as having unsaved changes. The widgets never hold the truth themselves. OnUpdateState and
 * OnUpdatePriorityState copy the role's current name, colour and priorities back into them on each
 * input pass, so edits made elsewhere also show up here. Copy and paste share a role snapshot
 * through CrewToolbox.CopiedRole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Rects;
using Halfling.Input;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Events;

namespace Garvetix.Game.Gui
{
	partial class RoleEditWindow : WindowBox
	{
		/// <summary>
		/// Last screen rectangle of an edit window, keyed by role ID and written when a window is
		/// unparented. Because it is static, the entry outlives the window instance that wrote it.
		/// </summary>
		private static Dictionary<int, Rect> s_windowLocations = new Dictionary<int, Rect>();

		private TextEditField _name;
		private ColorPicker _color;
		private Image _colorSprite;
		/// <summary>
		/// Paste submenu, which OnUpdateState turns on or off depending on whether a role has been
		/// copied.
		/// </summary>
		private readonly MenuSubCategory _paste;

		public Ship Ship { get; }
		public Role Role { get; }
		public GameRoot Game { get; }

		/// <summary>
		/// Throws on any null argument. The window's starting size also becomes its minimum size,
		/// so resizing can only grow it beyond 550x500.
		/// </summary>
		public RoleEditWindow(GameRoot game, Ship ship, Role role)
		{
			if (game == null) throw new ArgumentNullException("game");
			if (ship == null) throw new ArgumentNullException("ship");
			if (role == null) throw new ArgumentNullException("role");
			Game = game;
			Ship = ship;
			Role = role;
			TitleText = Strings.FormatText("RoleEditor/TitleFmt", role.Name);
			Size = new Vector2(550, 500);
			BoundsProvider = game.Gui.RootWidget;
			ResizeController.MinSize = Size;

			var tabBox = new TabBox();
			tabBox.AnchorRect = AnchorPresets.Fill;
			tabBox.NineSlice.Flags = NineSliceFlags.None;
			tabBox.Children.BorderPadding = new Borders(0f);
			tabBox.Children.ClipChildren = false;
			tabBox.TabsListBox.Children.BorderPadding = new Borders(10f);
			AddChild(tabBox);

			CreateInfoTab(tabBox);
			CreatePrioritiesTab(tabBox);

			var cat = new MenuCategory(WidgetRules.Instance.HamburgerMenu);
			cat.DockMode = DockMode.Right;
			TitleBox.DockedChildren.Add(cat);
			cat.AddItem(Strings.KeyString("CrewBox/Copy"), null, OnCopyRoleClicked);
			_paste = cat.AddSubCategory(Strings.KeyString("CrewBox/Paste"));

			_paste.AddItem(Strings.KeyString("CrewBox/PasteRole"), null, OnPasteRoleClicked);
			_paste.AddItem(Strings.KeyString("CrewBox/PasteInfo"), null, OnPasteInfoClicked);
			_paste.AddItem(Strings.KeyString("CrewBox/PastePriorities"), null, OnPastePrioritiesClicked);
			cat.AddItem(Strings.KeyString("RoleEditor/RevertPriorities"), null, OnRevertToDefaultsClicked);

			Parented += OnParented;
			Unparenting += OnUnparenting;

			// Each input pass while the window is active runs OnUpdateState, which keeps the
			// title, fields and paste menu in step with the role.
			this.BeforeInputWhileActive(OnUpdateState);

			WidgetRules.AddDialogTweens(this);
		}

		public override string ToString()
		{
			return "RoleEditWindow: " + Role.Name;
		}

		private void CreateInfoTab(TabBox tabBox)
		{
			var tab = tabBox.AddTab(Strings.KeyString("RoleEditor/Info"));
			tab.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			tab.Children.BorderPadding = new Borders(10f);
			tab.Children.WidgetPadding = new Vector2(10f, 10f);
			tab.ScrollBarController.ShowHorizontal = ScrollBarShowMode.AsNeeded;
			tab.ScrollBarController.ShowVertical = ScrollBarShowMode.Visible;

			// The name field is capped at 25 characters. Its value is only sent when the field
			// loses focus (see OnNameDefocused), not on each keystroke.
			_name = new TextEditField(TextEditField.Style.Default);
			_name.Text = Role.Name;
			_name.BlockOtherInputWhileFocused = true;
			_name.MaxTextLength = 25;

			_name.FocusController.Defocused += OnNameDefocused;

			tab.AddChild(_name.WrapInLabeledBox(Strings.KeyString("RoleEditor/Name"), 40f, 26f));
			// While the field is focused, Confirm is read with the app's input filter cleared and
			// then restored, so the current filter does not hide the press. Confirming drops
			// focus, which in turn fires OnNameDefocused and commits the name.
			_name.AfterInputWhileFocused((sender, e) =>
			{
				IInputFilter filter = App.Input.InputFilter;
				App.Input.InputFilter = null;
				bool confirmPressed = Inputs.General.Confirm.WasPressed;
				App.Input.InputFilter = filter;
				if (confirmPressed)
					_name.FocusController.RelinquishFocus();
			});


			// The picker starts at the displayed colour. Its saturation and value are limited to
			// the ranges in the role rules.
			_color = new ColorPicker(Game, Role.Color.Displayed);
			_color.NineSlice.Flags = NineSliceFlags.None;
			_color.SaturationRange = GameApp.Rules.Roles.RoleColorSRange;
			_color.ValueRange = GameApp.Rules.Roles.RoleColorVRange;
			// Two events are used: ColorChanged only previews locally, while ColorChangeCommitted
			// is the one that records history and sends the change over the network.
			_color.ColorChanged += OnColorChanged;
			_color.ColorChangeCommitted += OnColorChangeCommitted;

			var colorBox = _color.WrapInLabeledBox(Strings.KeyString("RoleEditor/Color"), 40, 175);
			tab.AddChild(colorBox);

			// A swatch sprite tinted with the role colour fills the left 40% of the colour box.
			_colorSprite = new Image(GameApp.Rules.Game.GameGui.Crew.RoleSprite);
			_colorSprite.PercentileRect = new Rect(0f, 0f, 40f, 100f);
			_colorSprite.Sprite.VertexColor = Role.Color.Displayed;
			_colorSprite.Sprite.ScaleMode = SpriteScaleMode.Stretch;
			colorBox.AddChild(_colorSprite);
		}

		private void CreatePrioritiesTab(TabBox tabBox)
		{
			var box = tabBox.AddTab(Strings.KeyString("RoleEditor/Priorities"), out var tabButton);

			box.ScrollBarController.ShowHorizontal = ScrollBarShowMode.AsNeeded;
			box.ScrollBarController.ShowVertical = ScrollBarShowMode.AsNeeded;
			box.DockedChildren.ClipChildren = false;

			var groupButtonsBox = new ListBox(WidgetRules.Instance.TabBox.TabsListBox);
			groupButtonsBox.DockMode = DockMode.Left;
			groupButtonsBox.Children.BorderPadding = new Borders(10f, 0f, 10f, 10f);
			box.DockedChildren.Add(groupButtonsBox);

			// Gathers the distinct editor groups of parts that have at least one priority entry,
			// keeping first-seen order. Parts with no priorities or no groups add nothing.
			var existingGroupIDs = new List<ID<EditorGroupRules>?>();
			foreach (PartRules part in Ship.Rules.Parts)
			{
				if (part.PriorityInfos.Count == 0)
					continue;

				if (part.EditorGroups == null)
					continue;

				foreach (ID<EditorGroupRules> groupID in part.EditorGroups)
				{
					if (!existingGroupIDs.Contains(groupID))
						existingGroupIDs.Add(groupID);
				}
			}

			// A null entry is added last and stands for the "All" group, which lists every part
			// with priorities.
			existingGroupIDs.Add(null);

			// Makes one group button plus one hidden parts box for the given group. Selecting the
			// button activates its box through a SelectionStateToggle.
			void AddGroup(ID<EditorGroupRules>? groupID)
			{
				EditorGroupRules groupRules = groupID == null
					? null
					: GameApp.Rules.Game.GameGui.Build.EditorGroups[groupID.Value];
				var groupBtn = new ImageListItem(groupRules?.Icon);
				groupBtn.CopySettingsFrom(WidgetRules.Instance.TabButton);
				groupBtn.Size = new IntVector2(50, 50);
				groupBtn.AutoSize.AutoWidthMode = AutoSizeMode.None;
				if (groupRules != null)
					groupBtn.ToolTips.TextProvider = new ReloadableFuncString(() => StringTools.EscapeForXml(groupRules.NameKey.ToString()));
				else
					groupBtn.TextProvider = Strings.KeyString("RoleEditor/All");
				groupBtn.ImageRectController.InnerRectMode = InnerRectMode.Inside;
				groupBtn.ImageSprite.ScaleMode = SpriteScaleMode.ScaleToFit;
				groupButtonsBox.AddChild(groupBtn);

				var partsBox = new ScrollBox();
				partsBox.AnchorRect = AnchorPresets.Fill;
				partsBox.NineSlice.Flags = NineSliceFlags.None;
				partsBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
				partsBox.Children.WidgetPadding = new Vector2(10, 10);
				partsBox.Children.BorderPadding = new Borders(10f, 0f, 10f, 10f);
				partsBox.SelfActive = false;
				partsBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Hidden;
				partsBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.AsNeeded;
				partsBox.VerticalScrollBar.SelfActive = true;
				box.AddChild(partsBox);

				groupBtn.ComponentToggles[partsBox] = new SelectionStateToggle(
					groupBtn.SelectionController, 
					activateWhenSelected: true);

				// Part rows are built lazily the first time the box is activated. The
				// Children.Count check stops them from being rebuilt on later activations.
				partsBox.Activated += (sender, e) =>
				{
					if (partsBox.Children.Count > 0)
						return;

					foreach (PartRules part in Ship.Rules.Parts)
					{
						if (part.PriorityInfos.Count == 0)
							continue;

						// For a real group, a part is skipped unless its EditorGroups lists that
						// group. The null group takes every part that has priority entries.
						if (groupID != null &&
							(part.EditorGroups == null || 
							!part.EditorGroups.Contains(groupID.Value)))
							continue;

						AddPart(part, partsBox, groupID);
					}
					// Restarts the clock's elapsed time for this frame after the widgets are
					// built, so the time spent building is not counted as part of the frame.
					App.Clock.ResetThisFrameElapsedTime();
				};
			}

			foreach (var groupID in existingGroupIDs)
			{
				AddGroup(groupID);
			}

			// Selecting the first button activates its parts box, which causes that group's rows
			// to be built right away.
			if (existingGroupIDs.Count > 0)
				groupButtonsBox.Children[0].IsSelected = true;
			else
				tabButton.SelfActive = false;
		}

		/// <summary>
		/// Adds one part's block to a group box: a header with the part's icon, a bold name label,
		/// and a PriorityWidget for each of the part's priority entries. groupID is passed down so
		/// the row's context menu can offer group-wide actions.
		/// </summary>
		private void AddPart(PartRules part, ScrollBox groupBox, ID<EditorGroupRules>? groupID)
		{
			var box = new LayoutBox();
			box.NineSlice.Flags = NineSliceFlags.None;
			box.AutoSize.AutoHeightMode = AutoSizeMode.Contents;
			box.AutoSize.MinHeight = 48;
			box.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			box.Children.BorderPadding = new Borders(10f, 0f, 0f, 0f);
			groupBox.AddChild(box);

			var header = new SimpleBox();
			header.NineSlice.Flags = NineSliceFlags.None;
			header.DockMode = DockMode.Undocked;
			header.AutoSize.AutoWidthMode = AutoSizeMode.Contents;
			box.DockedChildren.Add(header);

			var image = new Image(part.EditorIcon);
			image.Size = new Vector2(50, 50);
			image.Sprite.ScaleMode = SpriteScaleMode.Fit;
			header.AddChild(image);

			var partNameLabel = new Label();
			partNameLabel.Height = 28;
			partNameLabel.TextProvider = part.NameKey;
			partNameLabel.TextRenderer.HAlignment = HAlignment.Left;
			partNameLabel.TextRenderer.FontStyle = FontStyle.Bold;
			box.AddChild(partNameLabel);

			foreach (PriorityInfo info in part.PriorityInfos)
			{
				box.AddChild(new PriorityWidget(this, info, groupID));
			}
		}

		private void OnUpdateState(object sender, EventArgs e)
		{
			TitleText = Strings.FormatText("RoleEditor/TitleFmt", Role.Name);

			// The name is not overwritten while the field has focus, so text the user is typing is
			// not replaced by the role's stored name.
			if (!_name.FocusController.IsFocused)
				_name.Text = Role.Name;

			_color.Color = Role.Color.Displayed;
			_colorSprite.Sprite.VertexColor = Role.Color.Displayed;

			// Paste actions read CrewToolbox.CopiedRole, so the submenu only takes input once a
			// role has been copied.
			_paste.SelfInputActive = CrewToolbox.CopiedRole != null;
		}

		private void OnNameDefocused(object sender, EventArgs e)
		{
			// Nothing is sent if the name is unchanged. It is also skipped if the ship no longer
			// maps this role's ID to this same Role object, for example when the role was removed
			// or replaced while the window was open.
			if (_name.Text != Role.Name)
			{
				if (Ship.Roles.GetRoleByID(Role.ID) == Role)
				{
					using (var info = RoleUpdateInfo.Alloc(Ship))
					{
						info.SetRoleName(Role, _name.Text);
						Ship.RoleHistory.RegisterUpdate(info);

						Game.NetManager.EnqueueInput(new MPUpdateRoleInput(info));
						Ship.Metadata.HasUnsavedChanges = true;

					}
				}
			}
		}

		/// <summary>
		/// Preview only. The displayed colour changes but the confirmed colour is kept. Crew
		/// graphics and crew source colours are redrawn, but no history entry or network input is
		/// made.
		/// </summary>
		private void OnColorChanged(object sender, ColorEventArgs e)
		{
			Role.Color = new MPValue<Color>(e.NewColor, Role.Color.Confirmed);
			Ship.Crew.RefreshCrewGraphicsWithRole(Role);
			CrewSource.RefreshSourceColorsWithRole(Ship, Role);
		}

		/// <summary>
		/// Final colour choice. It records history, queues the network input, marks unsaved
		/// changes, and plays the role-colour sound.
		/// </summary>
		private void OnColorChangeCommitted(object sender, ColorEventArgs e)
		{
			using (var info = RoleUpdateInfo.Alloc(Ship))
			{
				info.SetRoleColor(Role, e.NewColor);
				Ship.RoleHistory.RegisterUpdate(info);

				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(info));
				Ship.Metadata.HasUnsavedChanges = true;

				App.Audio.Play(GameApp.Rules.Game.GameGui.Crew.ChangeRoleColorSound, AudioGroups.Effects, false);
			}
		}

		private void OnCopyRoleClicked(object sender, EventArgs e)
		{
			// A clone is stored, so later edits to this role do not change what gets pasted.
			CrewToolbox.CopiedRole = Role.Clone();
		}

		/// <summary>
		/// Pastes both the basic info and the priorities of the copied role into this role as one
		/// update, so one history entry covers both.
		/// </summary>
		private void OnPasteRoleClicked(object sender, EventArgs e)
		{
			using (var info = RoleUpdateInfo.Alloc(Ship))
			{
				info.CopyBasicInfo(CrewToolbox.CopiedRole, Role);
				info.CopyPriorities(CrewToolbox.CopiedRole, Role);
				Ship.RoleHistory.RegisterUpdate(info);

				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(info));
				Ship.Metadata.HasUnsavedChanges = true;
			}
		}

		private void OnPasteInfoClicked(object sender, EventArgs e)
		{
			using (var info = RoleUpdateInfo.Alloc(Ship))
			{
				info.CopyBasicInfo(CrewToolbox.CopiedRole, Role);
				Ship.RoleHistory.RegisterUpdate(info);

				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(info));
				Ship.Metadata.HasUnsavedChanges = true;
			}
		}

		private void OnPastePrioritiesClicked(object sender, EventArgs e)
		{
			using (var info = RoleUpdateInfo.Alloc(Ship))
			{
				info.CopyPriorities(CrewToolbox.CopiedRole, Role);
				Ship.RoleHistory.RegisterUpdate(info);

				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(info));
				Ship.Metadata.HasUnsavedChanges = true;
			}
		}

		/// <summary>
		/// Sets all of this role's priorities back to their defaults in one recorded update.
		/// </summary>
		private void OnRevertToDefaultsClicked(object sender, EventArgs e)
		{
			using (var info = RoleUpdateInfo.Alloc(Ship))
			{
				info.RevertPrioritiesToDefault(Role);
				Ship.RoleHistory.RegisterUpdate(info);

				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(info));
				Ship.Metadata.HasUnsavedChanges = true;
			}
		}

		/// <summary>
		/// Saves where the window was for this role ID and stops bounding the window to the GUI
		/// root.
		/// </summary>
		private void OnUnparenting(object sender, ParentEventArgs e)
		{
			s_windowLocations[Role.ID] = ScreenRect;
			BoundsProvider = null;
		}

		/// <summary>
		/// One priority row: a name label filling the row, plus eleven buttons docked right for
		/// priorities 0 to 10. A click sets that priority, and the alternate click opens a menu of
		/// bulk actions.
		/// </summary>
		class PriorityWidget : LayoutBox
		{
			private readonly RoleEditWindow _window;
			private readonly PriorityInfo _info;
			/// <summary>
			/// Indexed by priority value, so index 7 holds the button for priority 7.
			/// </summary>
			private readonly ListItem[] _priorityBtns = new ListItem[11];

			public PriorityWidget(RoleEditWindow window, PriorityInfo info, ID<EditorGroupRules>? groupID)
			{
				if (window == null) throw new ArgumentNullException("window");
				if (info == null) throw new ArgumentNullException("info");
				_window = window;
				_info = info;

				NineSlice.Flags = NineSliceFlags.None;
				Height = 28f;

				for (int p = 10; p >= 0; --p)
				{
					// Each iteration takes its own copy of the loop counter. A C# for variable is
					// shared across iterations, so without the copy every closure below would see
					// the final value of -1.
					int priority = p;
					var priorityBtn = new ListItem();
					priorityBtn.Size = new(28, 28);
					priorityBtn.DockMode = DockMode.Right;
					// The buttons cannot select or deselect themselves. Their selected state is
					// set only by OnUpdatePriorityState from the role's data.
					priorityBtn.SelectionController.EnableSelect = false;
					priorityBtn.SelectionController.EnableDeselect = false;
					priorityBtn.StateNormalTextRenderer.HAlignment = HAlignment.Center;
					priorityBtn.StateHighlightedTextRenderer.HAlignment = HAlignment.Center;
					priorityBtn.StatePressedTextRenderer.HAlignment = HAlignment.Center;
					priorityBtn.StateDisabledTextRenderer.HAlignment = HAlignment.Center;
					priorityBtn.SelectedTextRenderer.HAlignment = HAlignment.Center;

					// The colour is interpolated in HSVA from bad to good by priority/10. For
					// example, priority 5 gives t = 0.5, halfway, and priority 10 gives the good
					// colour. The selected background uses this colour at alpha 0.5.
					var priorityColor = Color.LerpHSVA(ref WidgetRules.Instance.BadTextColor, ref WidgetRules.Instance.GoodTextColor, priority / 10f);
					priorityBtn.SelectedNineSlice.CenterSprite.CopyFrom(null);
					priorityBtn.SelectedNineSlice.CenterSprite.VertexColor = new Color(priorityColor.R, priorityColor.G, priorityColor.B, 0.5f);

					if (priority > 0)
					{
						priorityBtn.Text = priority.ToString();
						priorityBtn.ToolTips.TextProvider = Strings.KeyString("RoleEditor/PriorityTip");

						priorityBtn.StateNormalTextRenderer.Color = priorityColor;
						priorityBtn.StateHighlightedTextRenderer.Color = priorityColor;
						priorityBtn.StatePressedTextRenderer.Color = priorityColor;
						priorityBtn.SelectedTextRenderer.Color = priorityColor;
					}
					else
					{
						// Priority 0 has no number. Instead it shows a disable sprite, which is
						// drawn with a grayscale shader while the button's input is inactive and
						// with the sprite's own shader while it is active.
						priorityBtn.ToolTips.TextProvider = Strings.KeyString("RoleEditor/PriorityDisabledTip");

						var sprite = new WidgetSingleSprite(priorityBtn, 
							sprite: GameApp.Rules.Game.GameGui.Crew.PriorityDisableSprite);
						priorityBtn.SelfInputActivated += (a, b) =>
						{
							sprite.Shader = GameApp.Rules.Game.GameGui.Crew.PriorityDisableSprite.Shader;
						};
						priorityBtn.SelfInputDeactivated += (a, b) =>
						{
							sprite.Shader = WidgetRules.Instance.GrayscaleIconShader;
						};
						priorityBtn.Components.Add(sprite);
					}
					DockedChildren.Add(priorityBtn);
					_priorityBtns[priority] = priorityBtn;

					// A click writes this row's key at this button's priority as a single recorded
					// and networked update.
					priorityBtn.Clicked += (a, b) =>
					{
						using (var childInfo = RoleUpdateInfo.Alloc(window.Ship))
						{
							childInfo.SetPriority(window.Role, info.Key, priority);
							window.Ship.RoleHistory.RegisterUpdate(childInfo);

							window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(childInfo));
							window.Ship.Metadata.HasUnsavedChanges = true;
						}
					};

					priorityBtn.ConfigureAltClick(Inputs.General.UIAltClick, OnAlt, WidgetRules.Instance.RightClickCursor, 
						leftRightControlException: false);
					void OnAlt(object a, EventArgs b)
					{
						var menu = new ContextMenu();
						// The menu gives up focus when the button is deactivated. The subscription
						// goes through WeakEventHandler.
						WeakEventHandler.Subscribe(priorityBtn, nameof(ListItem.Deactivated), (object c, EventArgs d) => menu.FocusController.RelinquishFocus());

						// The default is looked up when the menu opens and then reused, both in
						// the revert action and in its label.
						int defaultPriority = window.Ship.Rules.DefaultPriorities[info.Key];

						void OnRevert(object g, EventArgs h)
						{
							using (var childInfo = RoleUpdateInfo.Alloc(window.Ship))
							{
								childInfo.SetPriority(window.Role, info.Key, defaultPriority);
								window.Ship.RoleHistory.RegisterUpdate(childInfo);

								window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(childInfo));
								window.Ship.Metadata.HasUnsavedChanges = true;
							}
						}
						menu.AddItem(Strings.KeyStringFmt("RoleEditor/RevertPriorityFmt", defaultPriority), onClick: OnRevert);

						menu.AddSeparator();

						// Sets every key in the ship's default priority table to this button's
						// priority for this role, all in one update.
						void OnSetAllToSame(object i, EventArgs j)
						{
							using (var childInfo = RoleUpdateInfo.Alloc(window.Ship))
							{
								foreach (var key in window.Ship.Rules.DefaultPriorities.Keys)
								{
									childInfo.SetPriority(window.Role, key, priority);
								}
								window.Ship.RoleHistory.RegisterUpdate(childInfo);

								window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(childInfo));
								window.Ship.Metadata.HasUnsavedChanges = true;
							}
						}
						menu.AddItem(Strings.KeyStringFmt("RoleEditor/SetAllPrioritiesFmt", priority), onClick: OnSetAllToSame);

						if (groupID != null)
						{
							string group = GameApp.Rules.Game.GameGui.Build.EditorGroups[groupID.Value].NameKey.ToString();
							// Sets every priority entry of every part in this row's group, within
							// one update.
							void OnSetGroup(object p, EventArgs q)
							{
								using (var childInfo = RoleUpdateInfo.Alloc(window.Ship))
								{
									foreach (var part in window.Ship.Rules.Parts)
									{
										if (part.EditorGroups == null || !part.EditorGroups.Contains(groupID.Value))
											continue;

										foreach (var partInfo in part.PriorityInfos)
										{
											childInfo.SetPriority(window.Role, partInfo.Key, priority);
										}
									}

									window.Ship.RoleHistory.RegisterUpdate(childInfo);

									window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(childInfo));
									window.Ship.Metadata.HasUnsavedChanges = true;
								}
							}
							menu.AddItem(Strings.KeyStringFmt("RoleEditor/SetAllPrioritiesInGroupFmt", group, priority), onClick: OnSetGroup);
						}

						// Matches entries across all parts by the text of their name rather than
						// by key, so every entry sharing this row's name gets this priority.
						void OnSetAllOfTypeToSame(object v, EventArgs w)
						{
							using (var childInfo = RoleUpdateInfo.Alloc(window.Ship))
							{
								foreach (var part in window.Ship.Rules.Parts)
								{
									foreach (var partInfo in part.PriorityInfos)
									{
										if (partInfo.Name.ToString() == info.Name.ToString())
										{
											childInfo.SetPriority(window.Role, partInfo.Key, priority);
										}
									}
								}

								window.Ship.RoleHistory.RegisterUpdate(childInfo);
								window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(childInfo));
								window.Ship.Metadata.HasUnsavedChanges = true;
							}
						}
						menu.AddItem(Strings.KeyStringFmt("RoleEditor/SetAllTypePrioritiesOfTypeFmt", info.Name, priority), onClick: OnSetAllOfTypeToSame);

						if (groupID != null)
						{
							string group = GameApp.Rules.Game.GameGui.Build.EditorGroups[groupID.Value].NameKey.ToString();
							// Same name match as above, limited to parts in this row's group.
							void OnSetGroupOfTypeToSame(object z, EventArgs ac)
							{
								using (var childInfo = RoleUpdateInfo.Alloc(window.Ship))
								{
									foreach (var part in window.Ship.Rules.Parts)
									{
										if (part.EditorGroups == null || 
											!part.EditorGroups.Contains(groupID.Value))
											continue;

										foreach (var partInfo in part.PriorityInfos)
										{
											if (partInfo.Name.ToString() == info.Name.ToString())
											{
												childInfo.SetPriority(window.Role, partInfo.Key, priority);
											}
										}
									}

									window.Ship.RoleHistory.RegisterUpdate(childInfo);
									window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(childInfo));
									window.Ship.Metadata.HasUnsavedChanges = true;
								}
							}
							menu.AddItem(Strings.KeyStringFmt("RoleEditor/SetAllTypePrioritiesOfTypeInGroupFmt", info.Name, group, priority), onClick: OnSetGroupOfTypeToSame);
						}

						menu.ShowNearCursor(Root);
					}
				}

				var nameLabel = new Label();
				nameLabel.AnchorRect = AnchorPresets.Fill;
				nameLabel.TextProvider = info.Name;
				nameLabel.TextRenderer.FontSize = 14;
				nameLabel.TextRenderer.HAlignment = HAlignment.Left;
				nameLabel.TextRenderer.OversizeMode = OversizeMode.Scale;
				nameLabel.TextRenderer.Padding = new Borders(10, 0f, 0f, 0f);
				nameLabel.TextRenderer.Clip = true;
				AddChild(nameLabel);

				WidgetRules.AddWidgetLocationTweens(this, 0.1f);

				this.BeforeInputWhileActive(OnUpdatePriorityState);
			}

			/// <summary>
			/// Reads the role's priority for this key, falling back to the entry's default if the
			/// role has none. For example, with no stored value and a default of 3, only the button
			/// at index 3 is selected. Every button's input is turned on again on each pass.
			/// </summary>
			private void OnUpdatePriorityState(object sender, EventArgs e)
			{
				if (!_window.Role.Priorities.TryGetValue(_info.Key, out int selectedPriority))
					selectedPriority = _info.DefaultPriority;

				for (int i = 0; i < _priorityBtns.Length; i++)
				{
					var widget = _priorityBtns[i];
					widget.SelfInputActive = true;
					widget.IsSelected = selectedPriority == i;
				}
			}
		}
	}
}
