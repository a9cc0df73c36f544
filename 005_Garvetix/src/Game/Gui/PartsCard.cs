/*
 * Drives the HUD card for the player's selected parts. It holds a column of command buttons
 * (cancel targets, target, auto-thrust on/off and more added by CreatePartCommandButtons), a
 * scrolling row with one icon per selected part type, an info box with the name and a block health
 * bar when exactly one part is selected, and a hamburger menu of direct-control weapon bindings.
 * While the card is active, OnUpdatingUIState runs before input and works out visibility and
 * enabled state from Sim.PlayerInput.SelectedParts. Button handlers build multiplayer inputs and
 * hand them to Game.NetManager.EnqueueInput. _partButtons and _partsBox's children are kept in
 * step and are both cleared when the card is deactivated.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Thrusters;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Windows;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game.Gui
{
	partial class PartsCard : BaseCommandCard
	{
		/// <summary>
		/// Docked to the left, this box tiles the command buttons in vertically wrapping columns;
		/// its children are sorted by an int UserData once the constructor has added them.
		/// </summary>
		private readonly LayoutBox _commandsBox;
		private readonly ImageListItem _targetBtn;
		private readonly ImageButton _cancelTargetsBtn;
		private readonly ImageButton _autoThrustOffBtn;
		private readonly ImageButton _autoThrustOnBtn;
		/// <summary>
		/// Filler button that takes no input and is drawn at quarter alpha; it is shown only when
		/// the number of other active command buttons is odd.
		/// </summary>
		private readonly Button _extraCmdBtn;

		private readonly MenuSubCategory _weaponBindingsCategory;
		/// <summary>
		/// One toggle per entry of Inputs.Game.DirectControlFireWeapons; the toggle at index i
		/// stands for binding value i.
		/// </summary>
		private readonly MenuToggleItem[] _weaponBindingBtns;
		private readonly MenuToggleItem _weaponBindingNone;

		private readonly ScrollBox _partsBox;
		/// <summary>
		/// Holds one icon button for each part type in the selection; every value is also a child
		/// of _partsBox, and UpdatePartIcons adds and removes both together.
		/// </summary>
		private readonly Dictionary<PartRules, ImageButton> _partButtons = new Dictionary<PartRules, ImageButton>();
		/// <summary>
		/// UpdatePartIcons fills in the width of the icon row; the parts box takes the max of this
		/// and its other size sources, so it grows to fit its icons.
		/// </summary>
		private readonly SimpleDesiredSizeProvider _partsBoxDesiredSizeProvider = new SimpleDesiredSizeProvider(0, 0);

		private readonly SimpleBox _infoBox;
		private readonly Label _partName;
		private readonly Label _partHealth;

		private float _damageFraction;
		/// <summary>
		/// Set to the single selected part's MaxHealth each time the health bar is drawn.
		/// </summary>
		private int _maxHealth;

		public MenuCategory Menu { get; }


		/// <summary>
		/// Builds the whole widget tree once; bounds is the rect that the card's
		/// AutoConformMaxWidth width is fitted against.
		/// </summary>
		public PartsCard(GameRoot game, GameGui gameGui, IRectProvider bounds) : base(game)
		{
			AnchorRect = AnchorPresets.BottomLeft;
			X = 10;
			// Anchored bottom-left, Y = -129 with Height 119 puts the card's bottom edge 10 pixels
			// above the anchor, matching X = 10.
			Y = -129;
			Height = 119;

			AutoSize.AutoWidthMode = AutoSizeMode.AutoConformMaxWidth;
			AutoSize.Bounds = bounds;
			AutoSize.MinWidth = 230;

			DockedChildren.BorderPadding = new Borders(5, 0, 34, 0);
			DockedChildren.RemainderPadding = new Borders(10, 0, 10, 0);

			_commandsBox = new LayoutBox();
			_commandsBox.NineSlice.Flags = NineSliceFlags.None;
			_commandsBox.DockMode = DockMode.DockLeft;
			_commandsBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftVerticalWrap;
			_commandsBox.Children.BorderPadding = new Borders(0, 5, 10, 5);
			_commandsBox.Children.WidgetPadding = new Vector2(5, 5);
			_commandsBox.AutoSize.AutoWidthMode = AutoSizeMode.AutoConformMaxWidth;
			_commandsBox.ToolTipDisplay = gameGui.ToolTipLabelAbove;
			DockedChildren.Add(_commandsBox);

			_cancelTargetsBtn = new ImageButton(Rules.CancelTargetIcon, ShipGui.SHIP_BUTTON);
			_cancelTargetsBtn.ToolTips.TextProvider = Strings.KeyString(key: "Hud/CancelTargetTip");
			_cancelTargetsBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString(key: "Hud/NoTargetsToCancel");
			_cancelTargetsBtn.InputStateController.Hotkey = Inputs.Game.CancelWeaponTargets;
			_cancelTargetsBtn.Clicked += OnCancelTargetsClicked;
			_cancelTargetsBtn.ClickController.HotkeyMode = ClickMode.AlwaysWhenPressed;
			_commandsBox.AddChild(_cancelTargetsBtn);

			_targetBtn = new ImageListItem(Rules.TargetIcon, ShipGui.SELECTABLE_SHIP_BUTTON);
			_targetBtn.ToolTips.TextProvider = Strings.KeyString(key: "Hud/TargetTip");
			_targetBtn.InputStateController.Hotkey = Inputs.Game.TargetWeapon;
			_targetBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			_targetBtn.SelectionController.DeselectWhenDeactivated = true;
			_targetBtn.SelectionController.EnableDeselect = true;
			_targetBtn.ClickController.HotkeyMode = ClickMode.AlwaysWhenPressed;
			_commandsBox.AddChild(_targetBtn);

			// The target button is tied to a TargetWeaponsState through the shared
			// StateSelectionManager; with DeselectWhenDeactivated set, hiding the button also
			// deselects it.
			gameGui.SelectionStates.Add(_targetBtn, new TargetWeaponsState(this.Game));

			// Both auto-thrust buttons share the ToggleAutoThrust hotkey. UpdateAutoThrustButtons
			// keeps at most one of them active, so the hotkey flips the current state; the "off"
			// button turns auto thrust on.
			_autoThrustOffBtn = new ImageButton(Rules.AutoThrustOffIcon, ShipGui.SHIP_BUTTON);
			_autoThrustOffBtn.ToolTips.TextProvider = Strings.KeyString(key: "Hud/AutoThrustOffTip");
			_autoThrustOffBtn.InputStateController.Hotkey = Inputs.Game.ToggleAutoThrust;
			_autoThrustOffBtn.Clicked += (a, b) => SetAutoThrust(true);
			_commandsBox.AddChild(_autoThrustOffBtn);

			_autoThrustOnBtn = new ImageButton(Rules.AutoThrustOnIcon, ShipGui.SHIP_BUTTON);
			_autoThrustOnBtn.ToolTips.TextProvider = Strings.KeyString(key: "Hud/AutoThrustOnTip");
			_autoThrustOnBtn.InputStateController.Hotkey = Inputs.Game.ToggleAutoThrust;
			_autoThrustOnBtn.Clicked += (a, b) => SetAutoThrust(false);
			_commandsBox.AddChild(_autoThrustOnBtn);

			// The sort orders children by an int in UserData, and widgets without one count as 0.
			CreatePartCommandButtons(gameGui, _commandsBox);
			_commandsBox.Children.Sort((w1, w2) =>
				(w1.UserData as int? ?? 0).CompareTo(w2.UserData as int? ?? 0));

			// Added after the sort, so it always ends up as the last tile.
			_extraCmdBtn = new ImageButton(ShipGui.SHIP_BUTTON);
			_extraCmdBtn.SelfInputActive = false;
			_extraCmdBtn.RenderSettings.ColorScale = new Color(1, 1, 1, 0.25f);
			_commandsBox.AddChild(_extraCmdBtn);

			_partsBox = new ScrollBox();
			_partsBox.NineSlice.Flags = NineSliceFlags.None;
			_partsBox.PercentileRect = new Rect(0, 0, 100, 100);
			_partsBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
			_partsBox.Children.BorderPadding = new Borders(0, 10, 0, 10);
			_partsBox.Children.WidgetPadding = new Vector2(10, 10);
			_partsBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.WhenContentOverflows;
			_partsBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Never;
			_partsBox.AutoSize.AutoWidthMode = AutoSizeMode.AutoExpand;
			_partsBox.AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max,
				_partsBox.NineSlice, _partsBox.DockedChildren, _partsBoxDesiredSizeProvider);
			AddChild(_partsBox);

			_infoBox = new SimpleBox();
			// Stays hidden until UpdateForSinglePart shows it.
			_infoBox.SelfActive = false;
			_infoBox.NineSlice.Flags = NineSliceFlags.None;
			_infoBox.DockMode = DockMode.None;
			_infoBox.AutoSize.AutoWidthMode = AutoSizeMode.AutoConformMaxWidth;
			_infoBox.AutoSize.WidthPadding = 10;
			_infoBox.AutoSize.MinWidth = 200;
			DockedChildren.Add(_infoBox);

			_partName = new Label();
			_partName.Location = new Vector2(0, 12);
			_partName.AutoSize.AutoWidthMode = AutoSizeMode.AutoConformMaxWidth;
			_partName.AutoSize.AutoHeightMode = AutoSizeMode.AutoConformMaxWidth;
			_partName.TextRenderer.HAlignment = HAlignment.Left;
			_partName.TextRenderer.VAlignment = VAlignment.Top;
			_partName.TextRenderer.OversizeMode = OversizeMode.ScaleDown;
			_partName.TextRenderer.FontSize = 20;
			_partName.TextRenderer.FontStyle = FontStyle.Bold;
			_infoBox.AddChild(_partName);

			var healthBar = new StaticWidget();
			healthBar.PercentileRight = 100;
			healthBar.Left = 0;
			healthBar.Right = -10;
			healthBar.Top = 41;
			healthBar.Height = 12;
			healthBar.Components.Add(
				new WidgetDelegatedRenderer(OnDrawHealthBar, healthBar.NineSlice));
			_infoBox.AddChild(healthBar);

			_partHealth = new Label();
			// Placed 5 pixels under the bar: top 41 plus height 12 gives a bottom of 53, so the
			// label starts at y 58.
			_partHealth.Location = new Vector2(healthBar.Left, healthBar.Bottom + 5);
			_partHealth.TextRenderer.HAlignment = HAlignment.Left;
			_partHealth.TextRenderer.VAlignment = VAlignment.Top;
			_partHealth.TextRenderer.FontSize = 14;
			_partHealth.TextRenderer.OversizeMode = OversizeMode.ScaleDown;
			_infoBox.AddChild(_partHealth);

			Menu = new MenuCategory(WidgetRules.Instance.HamburgerButton);
			Menu.AnchorRect = AnchorPresets.TopRight;
			Menu.Rect = new Rect(-29, 5, 24, 24);
			Menu.AutoSize.IgnoreForParentAutoSize = true;
			Menu.MenuBoxRectController.SourceCorner = Corner.TopLeft;
			Menu.MenuBoxRectController.TargetCorner = Corner.BottomRight;
			// Attaches the menu as a single child outside the docked layout, pinned to the card's
			// top-right corner.
			Components.Add(new WidgetSingleChild(NineSlice, Menu));

			_weaponBindingsCategory = Menu.AddSubCategory(Strings.KeyString(key: "Hud/WeaponBindings"));
			_weaponBindingBtns = new MenuToggleItem[Inputs.Game.DirectControlFireWeapons.Length];
			for (var i = 0; i < _weaponBindingBtns.Length; ++i)
			{
				var btn = _weaponBindingsCategory.AddToggleItem(ToggleButton.Style.Checkmark,
					Strings.KeyStringFmt(
						key: "Hud/WeaponBindingFmt",
						i + 1,
						Inputs.Game.DirectControlFireWeapons[i]));
				_weaponBindingBtns[i] = btn;
				// Copied per iteration because the for-loop variable i is shared, so a lambda
				// capturing i would see its final value; the menu label shows the 1-based number i
				// + 1.
				var binding = i;
				btn.Clicked += (a, b) => SetSelectedWeaponBindings(binding);
			}
			_weaponBindingsCategory.AddSeparator();
			_weaponBindingNone = _weaponBindingsCategory.AddToggleItem(ToggleButton.Style.Checkmark,
				Strings.KeyString(key: "Hud/WeaponBindingNone"));
			_weaponBindingNone.Clicked += (a, b) => SetSelectedWeaponBindings(null);

			// Refreshes every control before input is handled in each frame the card is active.
			this.BeforeInputWhileActive(OnUpdatingUIState);
			Deactivated += OnDeactivated;
		}
		public bool HasPartsToDisplay() => Sim.PlayerInput.SelectedParts.Count > 0;
		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			UpdateWeaponButtons();
			UpdateAutoThrustButtons();
			UpdatePartIcons();

			// Runs after UpdateWeaponButtons so that it sees the binding category's new
			// visibility; the menu is hidden when none of its entries are active.
			Menu.SelfActive = Menu.MenuBox.Children.Any(w => w.SelfActive);

			Part singlePart = Sim.PlayerInput.GetSingleSelectedPart();
			if (singlePart != null)
				UpdateForSinglePart(singlePart);
			else
				UpdateForMultipleParts();


			// Example: three active command buttons give an odd count, so the filler is shown and
			// the grid holds four tiles.
			int numButtons = _commandsBox.Children.Count(w => w != _extraCmdBtn && w.SelfActive);
			_commandsBox.SelfActive = numButtons > 0;
			_extraCmdBtn.SelfActive = (numButtons & 1) == 1;
			
			var myDirectControlBtn = Game.Gui.ShipGui.ShipsCard.DirectControlBtn;
			// Releasing the direct-control toggle key flips the ships card's direct-control
			// button, but only while it accepts input. It then plays that button's click sound,
			// falling back through its own audio group, the root default and the global default.
			if (Inputs.Game.DirectControlToggle.WasReleased && myDirectControlBtn.SelfInputActive)
			{
				myDirectControlBtn.IsSelected = !myDirectControlBtn.IsSelected;
				if (myDirectControlBtn.ClickAudio.Sound != null)
					App.Audio.Play(myDirectControlBtn.ClickAudio.Sound,
						myDirectControlBtn.ClickAudio.AudioGroup ?? Root.DefaultAudioGroup ??
						GuiRoot.GlobalDefaultAudioGroup);
			}
		}
		private void UpdateWeaponButtons()
		{
			// Pooled array, one slot per binding toggle; a slot becomes true when any selected
			// direct-controllable weapon uses that binding. It is returned to the pool at the end
			// of the method.
			using var _ = TempArray<bool>.AllocExact(_weaponBindingBtns.Length, out var bindings);
			bool anyWeaponTarget = false;
			bool anyInteractableWeaponTarget = false;
			bool anyDirectControllableWeapons = false;
			bool anyNotBoundWeapons = false;
			foreach (Part part in Sim.PlayerInput.SelectedParts)
			{
				// Parts on ships the local player can't command are skipped entirely.
				// CanExecuteCommandsFromLocalPlayer is a separate check that only decides whether
				// the buttons take input.
				if (!part.Ship.Commands.IsCommandableByLocalPlayer)
					continue;

				foreach (Weapon weapon in Weapon.GetAllOnPart(part))
				{
					// A weapon that can be targeted makes the target button visible; the button
					// only takes input if some such weapon's ship can also execute local commands.
					bool targetable = weapon.Rules.CanBeGivenExplicitTarget && weapon.Rules.ShowTargetButtons;
					bool interactable = weapon.Ship.Commands.CanExecuteCommandsFromLocalPlayer;
					if (targetable)
						anyWeaponTarget = true;
					if (targetable && interactable)
						anyInteractableWeaponTarget = true;
					if (interactable && weapon.Rules.AllowDirectControl)
					{
						anyDirectControllableWeapons = true;
						// A mixed selection can check several binding toggles and "None" at the
						// same time.
						if (weapon.DirectControlBinding == null)
							anyNotBoundWeapons = true;
						else
							bindings[weapon.DirectControlBinding.Value] = true;
					}
				}
			}

			_targetBtn.SelfActive = anyWeaponTarget;
			_targetBtn.SelfInputActive = anyInteractableWeaponTarget;

			_cancelTargetsBtn.SelfActive = anyWeaponTarget;
			// Cancel is only enabled when some selected weapon on an executable ship has a
			// displayed target.
			if (_cancelTargetsBtn.SelfActive)
				_cancelTargetsBtn.SelfInputActive = Sim.PlayerInput.HasSelectedWeapons(
					w => w.ExplicitTargets.CurDisplayedTarget != null && w.Ship.Commands.CanExecuteCommandsFromLocalPlayer);

			_weaponBindingsCategory.SelfActive = anyDirectControllableWeapons;
			for (int i = 0; i < _weaponBindingBtns.Length; ++i)
				_weaponBindingBtns[i].IsSelected = bindings[i];
			_weaponBindingNone.IsSelected = anyNotBoundWeapons;
		}
		private void UpdateAutoThrustButtons()
		{
			bool anyThrusters = false;
			bool anyInteractableThrusters = false;
			bool anyAutoFiring = false;
			foreach (Part part in Sim.PlayerInput.SelectedParts)
			{
				if (!part.Ship.Commands.IsCommandableByLocalPlayer)
					continue;

				foreach (Thruster thruster in Thruster.GetAllOnPart(part))
				{
					anyThrusters = true;
					if (thruster.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
						anyInteractableThrusters = true;
					if (IsThrusterAutoFiring(thruster))
						anyAutoFiring = true;
				}
			}
			// With a mixed selection, a single auto-firing thruster is enough to show the "on"
			// button. Example: three thrusters, one auto-firing, shows "on", and clicking it calls
			// SetAutoThrust(false) for all three.
			if (anyThrusters)
			{
				_autoThrustOffBtn.SelfActive = !anyAutoFiring;
				_autoThrustOnBtn.SelfActive = anyAutoFiring;
				_autoThrustOffBtn.SelfInputActive = anyInteractableThrusters;
				_autoThrustOnBtn.SelfInputActive = anyInteractableThrusters;
			}
			else
			{
				// When hidden, SelfInputActive is left as it was last set.
				_autoThrustOffBtn.SelfActive = false;
				_autoThrustOnBtn.SelfActive = false;
			}
		}
		private void UpdatePartIcons()
		{
			// Counts the selected parts of each PartRules type using a pooled dictionary.
			using (TempDictionary<PartRules, int> partCounts = TempDictionary<PartRules, int>.Alloc())
			{
				foreach (Part part in Sim.PlayerInput.SelectedParts)
				{
					partCounts.TryGetValue(part.Rules, out int count);
					partCounts[part.Rules] = count + 1;
				}

				// Stale types are gathered first and removed afterwards, because removing from
				// _partButtons while enumerating its Keys would throw.
				using (TempList<PartRules> toRemove = TempList<PartRules>.Alloc())
				{
					foreach (PartRules rules in _partButtons.Keys)
					{
						partCounts.TryGetValue(rules, out int count);
						if (count == 0)
							toRemove.Add(rules);
					}
					foreach (var rules in toRemove)
					{
						_partsBox.Children.Remove(_partButtons[rules]);
						_partButtons.Remove(rules);
					}

					// Icon size comes from the card's screen height minus 20, rounded by
					// MultipleFloor to a multiple of 2; e.g. 119 gives 99 and then 98. Only newly
					// created buttons get this size.
					float size = Mathx.MultipleFloor(NineSlice.ScreenRect.Height - 20, 2);

					foreach (var (rules, count) in partCounts)
					{
						if (!_partButtons.TryGetValue(rules, out var btn))
						{

							btn = new ImageButton(rules.EditorIcon);
							btn.Height = size;
							btn.Width = btn.Height;

							btn.StateNormalNineSlice.Flags =
								btn.StateHighlightedNineSlice.Flags =
								btn.StatePressedNineSlice.Flags =
								btn.StateDisabledNineSlice.Flags = NineSliceFlags.None;
							btn.StateNormalTextRenderer.HAlignment = HAlignment.Right;
							btn.StateNormalTextRenderer.VAlignment = VAlignment.Bottom;
							btn.StateNormalTextRenderer.FontSize = 24;
							btn.StateNormalTextRenderer.FontStyle = FontStyle.Bold;
							btn.StateNormalTextRenderer.Font = WidgetRules.Instance.ShadowFont;
							btn.StateHighlightedTextRenderer.CopySettingsFrom(btn.StateNormalTextRenderer);
							btn.StatePressedTextRenderer.CopySettingsFrom(btn.StateNormalTextRenderer);
							btn.StateDisabledTextRenderer.CopySettingsFrom(btn.StateNormalTextRenderer);

							// Clicking an icon focuses the camera on the whole selection when only
							// one part type is shown or focus-cursor mode is on, and follows the
							// ship if the selection sits on one ship. Otherwise it narrows the
							// selection: with AppendSelection held it drops this type, and without
							// it keeps only this type.
							btn.Clicked += (a, b) =>
							{
								if (_partButtons.Count == 1 || Inputs.View.FocusCursorMode)
								{
									Sim.Camera.ViewController.FocusOn(Sim.PlayerInput.SelectedParts,
										Inputs.Game.AppendSelection, true, false);

									var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
									if (ship != null)
									{
										Sim.Camera.ViewController.SetFrameOfReference(ship, true);
										Sim.Camera.ViewController.SetFrameOfRotation(Inputs.View.FocusCursorMode ? ship : null, true,
											Inputs.View.FocusCursorMode);
									}
								}
								else
								{
									if (Inputs.Game.AppendSelection)
										Sim.PlayerInput.CullSelectedPartsOfType(rules, true);
									else
										Sim.PlayerInput.CullSelectedPartsOtherThan(rules, true);
								}
							};
							// Alt-click focuses only the selected parts of this type. If they all
							// share a ship, the camera's frame of reference (and of rotation in
							// focus-cursor mode) follows that ship; otherwise both are cleared.
							btn.ConfigureAltClick(Inputs.General.UIFocusClick, (a, b) =>
							{
								List<Part> parts = new List<Part>(Sim.PlayerInput.SelectedParts.Where(p => p.Rules == rules));
								Sim.Camera.ViewController.FocusOn(parts, Inputs.Game.AppendSelection, true, false);
								bool sameShip = parts.All(p => p.Ship == parts[0].Ship);
								Sim.Camera.ViewController.SetFrameOfReference(sameShip ? parts[0].Ship : null, true);
								Sim.Camera.ViewController.SetFrameOfRotation(sameShip && Inputs.View.FocusCursorMode ? parts[0].Ship : null, true,
									sameShip && Inputs.View.FocusCursorMode);
							});

							_partsBox.AddChild(btn);
							_partButtons.Add(rules, btn);
						}

						// Example: a count of 3 gives "x3 " with a trailing space, while a single
						// part shows no text.
						btn.Text = count > 1 ? "x" + count + " " : "";
						// The tooltip matches what a click does: it selects when several types are
						// shown and focuses when only one is.
						btn.ToolTips.TextProvider = _partButtons.Count > 1
							? Strings.KeyString(key: "Hud/ClickToSelect")
							: Strings.KeyString(key: "Hud/ClickToFocus");
					}

					// The row width is the icon sizes plus the gaps between icons plus the left
					// and right border padding. Example: three 98-pixel icons with 10-pixel gaps
					// give 294 + 20 plus the borders.
					_partsBoxDesiredSizeProvider.DesiredScreenWidth =
						size * _partButtons.Count +
						_partsBox.Children.WidgetPadding.X * (_partButtons.Count - 1) +
						_partsBox.Children.BorderPadding.Left + _partsBox.Children.BorderPadding.Right;
				}
			}
		}
		private void UpdateForSinglePart(Part part)
		{
			_infoBox.SelfActive = true;
			_partName.Text = part.Rules.NameKey.Text;
			// Shows current and maximum health through the localized format string.
			_partHealth.Text = Strings.FormatText(key: "Hud/PartHealthFmt", part.Health, part.Rules.MaxHealth);
		}
		/// <summary>
		/// The single selected part's health as a row of blocks of HealthBarHPPerBlock hit points
		/// across the bar: the blocks its health fills are drawn full, the rest faint.
		/// </summary>
		private void OnDrawHealthBar(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
		{
			Part part = Sim.PlayerInput.GetSingleSelectedPart();
			if (part == null)
				return;
			var rules = Sim.Rules.SimGui;
			_maxHealth = part.Rules.MaxHealth;
			// One block per HealthBarHPPerBlock of max health, with at least 1, or a single block
			// when the per-block value isn't positive. Example: MaxHealth 250 at 50 per block
			// gives 5 blocks.
			int blocks = rules.HealthBarHPPerBlock > 0 ? Mathx.Max(1, (int)Mathx.Ceiling(_maxHealth / rules.HealthBarHPPerBlock)) : 1;
			// Filled blocks round up, so any remaining health shows at least one. Example: health
			// 120 of 250 across 5 blocks gives ceil(2.4) = 3.
			int fullBlocks = _maxHealth > 0 ? (int)Mathx.Ceiling(blocks * (float)part.Health / _maxHealth) : 0;
			float blockWidth = uiScreenRect.Width / blocks;
			gfx.SetToMaterial(rules.HealthBarBlockSprite);
			for (int i = 0; i < blocks; i++)
			{
				// Each block is drawn 1 pixel narrower than its slot to leave a gap, but never
				// narrower than 1 pixel.
				var rect = new Rect(uiScreenRect.Left + i * blockWidth, uiScreenRect.Top, Mathx.Max(blockWidth - 1, 1), uiScreenRect.Height);
				var color = rules.HealthBarBlockSprite.VertexColor * colorScale;
				// Blocks beyond the filled count are drawn at a quarter of their alpha.
				if (i >= fullBlocks)
					color.A *= 0.25f;
				gfx.Draw(new Quad(rect, color, rules.HealthBarBlockSprite.UVRect));
			}
		}
		private void UpdateForMultipleParts()
		{
			_infoBox.SelfActive = false;
		}
		/// <summary>
		/// Dropping the icons here means they are rebuilt, at the current size, the next time the
		/// card updates.
		/// </summary>
		private void OnDeactivated(object sender, EventArgs e)
		{
			_partsBox.Children.Clear();
			_partButtons.Clear();
		}
        /// <summary>
        /// Gathers the selected weapons and keeps only those on ships that can execute local
        /// commands. One MPClearTargetsInput is enqueued even if the list ends up empty.
        /// </summary>
        private void OnCancelTargetsClicked(object sender, EventArgs e)
		{
			using var weapons = TempList<Weapon>.Alloc();
			Sim.PlayerInput.GetSelectedWeapons(weapons);
			var input = new MPClearTargetsInput();
			foreach (Weapon weapon in weapons)
			{
				if (weapon.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
					input.Weapons.Add(weapon);
			}
			Game.NetManager.EnqueueInput(input);
		}
		/// <summary>
		/// A null binding unbinds the weapons. Every direct-controllable weapon on an executable
		/// selected ship gets the same value in a single MPSetWeaponBindingsInput.
		/// </summary>
		private void SetSelectedWeaponBindings(int? binding)
		{
			var input = new MPSetWeaponBindingsInput();
			foreach (Part part in Sim.PlayerInput.SelectedParts)
			{
				if (part.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
				{
					foreach (Weapon weapon in Weapon.GetAllOnPart(part))
					{
						if (weapon.Rules.AllowDirectControl)
							input.Bindings.Add((weapon, binding));
					}
				}
			}
			Game.NetManager.EnqueueInput(input);
		}
		private void SetAutoThrust(bool autoThrust)
		{
			// Groups the thruster parts to change by ship, since each ship gets its own command.
			var thrustersPerShip = new Dictionary<Ship, HashSet<Part>>();

			foreach (Part part in Sim.PlayerInput.SelectedParts)
			{
				if (!part.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
					continue;

				foreach (Thruster thruster in Thruster.GetAllOnPart(part))
				{
					if (!thrustersPerShip.TryGetValue(thruster.Ship, out var parts))
						thrustersPerShip.Add(thruster.Ship, parts = new HashSet<Part>());
					parts.Add(thruster.Part);
				}
			}

			foreach (var (ship, thrustersToChange) in thrustersPerShip)
			{
				var autoThrustThrusters = new HashSet<Part>();

				// Starts from the ship's displayed AutoThrustCommand so thrusters already
				// auto-firing are kept. Example: A and B are auto-firing, and turning on C gives
				// {A, B, C}.
				if (ship.Commands.CurDisplayedCommand is AutoThrustCommand atCmd)
					autoThrustThrusters.AddRange(atCmd.Thrusters);

				if (autoThrust)
				{
					bool didChange = false;
					foreach (Part part in thrustersToChange)
					{
						if (autoThrustThrusters.Add(part))
							didChange = true;
					}
					// Nothing is enqueued when every thruster was already in the set.
					if (didChange)
					{
						var cmd = new AutoThrustCommand(ship, Game.AllocLocalCommandID(), autoThrustThrusters, false);
						Game.NetManager.EnqueueInput(new MPEnqueueCommandsInput(cmd, false, false));
					}
				}
				else
				{
					bool didChange = false;
					foreach (Part part in thrustersToChange)
					{
						if (autoThrustThrusters.Remove(part))
							didChange = true;
					}
					if (didChange)
					{
						// If thrusters remain, they get a new AutoThrustCommand. If none remain,
						// ClearCommands is enqueued for the ship instead of an empty command.
						if (autoThrustThrusters.Count > 0)
						{
							var cmd = new AutoThrustCommand(ship, Game.AllocLocalCommandID(), autoThrustThrusters, false);
							Game.NetManager.EnqueueInput(new MPEnqueueCommandsInput(cmd, false, false));
						}
						else
						{
							Game.NetManager.EnqueueInput(MPRemoveCommandInput.ClearCommands(ship));
						}
					}
				}
			}
		}
		/// <summary>
		/// A thruster counts as auto-firing when its ship's displayed command is an
		/// AutoThrustCommand whose Thrusters include the thruster's part.
		/// </summary>
		private static bool IsThrusterAutoFiring(Thruster thruster) =>
			thruster.Ship.Commands.CurDisplayedCommand is AutoThrustCommand cmd &&
			cmd.Thrusters.Contains(thruster.Part);
	}
}
