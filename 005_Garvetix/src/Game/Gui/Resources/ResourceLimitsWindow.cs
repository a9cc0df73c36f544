/*
 * Shows one limit row for each stackable resource, for the single selected commandable ship, and
 * hides itself when no such ship is selected. Before input on each frame while active, the window
 * refreshes every row from that ship. Edits, clear clicks, Remove All and context-menu choices
 * never change the ship directly; they enqueue MPSetResourceLimitInput through the net manager.
 * Throughout, int.MaxValue means "no limit": such rows show an empty field with a faint capacity
 * hint, and clearing sends that value.
 */
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Input;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Ships.Parts;

namespace Garvetix.Game.Gui.Resources {

internal partial class ResourceLimitsWindow : WindowBox {
	
	// MARK: State
	public GameRoot Game { get; }
	/// <summary>
	/// Reads through Game, which the constructor requires to be non-null.
	/// </summary>
	public SimRoot Sim { get { return Game.Sim; } }
	
	
	// MARK: Private
	private readonly List<ResourceLimitWidget> _widgets = new List<ResourceLimitWidget>();
	
	
	// MARK: Lifecycle
	public ResourceLimitsWindow(GameRoot game) {
		if(game == null) throw new ArgumentNullException("game");
		this.Game = game;
		
		// Self
		TitleTextProvider = Strings.KeyString("ResourceLimits/Title");
		Size = new Vector2(450, 400);
		// The window opens at its minimum size, so it can only grow from here.
		ResizeController.MinSize = new Vector2(450, 400);
		Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		Children.BorderPadding = new Borders(10);
		Children.WidgetPadding = new Vector2(5);
		LayoutBox header = new LayoutBox { NineSlice = { Flags = NineSliceFlags.None }, Height = 28 };
		// The 33 equals a row's 28-wide clear button plus its 5 of widget padding, leaving the
		// header empty above that column.
		header.DockedChildren.BorderPadding = new Borders(0, 0, 33, 0);
		header.DockedChildren.WidgetPadding = new Vector2(5);
		header.DockedChildren.RemainderPadding = new Borders(5, 0, 5, 0);
		AddChild(header);
		{
			// Trash star
			Label lbl = new Label { DockMode = DockMode.Right, AutoSize = { AutoWidthMode = AutoSizeMode.MeasureMax } };
			// The star is drawn fully transparent and measured like each row's star, so it only
			// reserves the same width and keeps the header columns aligned with the rows.
			lbl.Text = "*";
			lbl.TextRenderer.Color = Color.TransparentWhite;
			header.DockedChildren.Add(lbl);
			// Limit header
			Label limitHdr = new Label { Width = 80, DockMode = DockMode.Right };
			limitHdr.TextProvider = Strings.KeyString("ResourceLimits/HeaderLimit");
			limitHdr.TextRenderer.Color = Color.Gray;
			limitHdr.TextRenderer.HAlignment = HAlignment.Right;
			header.DockedChildren.Add(limitHdr);
			// Count header
			Label countHdr = new Label { AnchorRect = AnchorPresets.Fill };
			countHdr.TextProvider = Strings.KeyString("ResourceLimits/HeaderCount");
			countHdr.TextRenderer.Color = Color.Gray;
			countHdr.TextRenderer.HAlignment = HAlignment.Right;
			header.AddChild(countHdr);
		}
		// Resources
		foreach(var rr in GameApp.Rules.Resources) {
			// Non-stackable resources get no row, so Remove All and per-frame updates never touch
			// them; rows follow the order of GameApp.Rules.Resources.
			if(!rr.IsStackable) continue;
			var widget = new ResourceLimitWidget(this, rr);
			AddChild(widget);
			_widgets.Add(widget);
		}
		// Menu button
		MenuCategory menu = new MenuCategory(WidgetRules.Instance.HamburgerMenuDown) { DockMode = DockMode.Right };
		menu.AddItem(Strings.KeyString("ResourceLimits/RemoveAll"), null, (o,e) => OnRemoveAllClicked(o, e));
		TitleBox.DockedChildren.Add(menu);
		
		// Events
		Parented += OnParented;
		Unparenting += OnUnparenting;
		// OnUpdatingUIState runs before input on each frame while the window is active, so rows
		// show current values before any click or keystroke is handled.
		this.BeforeInputWhileActive(OnUpdatingUIState);
		
		// Tweens
		WidgetRules.AddDialogTweens(this, null);
		
		// Blur
		WidgetRules.AddBlur(this);
	}
	
	private void OnParented(object sender, ParentEventArgs e) {
		// While parented, the window is kept within its parent's rect.
		BoundsProvider = e.Parent.RectProvider;
	}

	private void OnUnparenting(object sender, ParentEventArgs e) {
		BoundsProvider = null;
	}
	
	// MARK: Events
	private void OnUpdatingUIState(object sender, EventArgs e) {
		var ship = Sim.PlayerInput.GetSingleSelectedShip(requireCommandable: true);
		// With no single commandable ship selected, the window deactivates itself and the rows
		// keep their last values.
		if(ship == null) { SelfActive = false; return; }
		for(int i=0; i<_widgets.Count; ++i)
			_widgets[i].Update(ship);
	}
	private void OnRemoveAllClicked(object sender, EventArgs e) {
		var ship = Sim.PlayerInput.GetSingleSelectedShip(requireCommandable: true);
		if(ship == null) return;
		// One input per row, each with int.MaxValue, so every listed resource ends up with no
		// limit.
		foreach(var widget in _widgets)
			Game.NetManager.EnqueueInput(new MPSetResourceLimitInput(ship, widget.ResourceType, int.MaxValue));
	}
	
	
	// MARK: Child Classes
	private class ResourceLimitWidget : LayoutBox {
		
		private readonly ResourceLimitsWindow _window;
		private readonly TextEditField _tef;
		/// <summary>
		/// Overlay drawn inside the limit field, used as a faint capacity hint when the field is
		/// empty.
		/// </summary>
		private readonly WidgetTextRenderer _capacity;
		private readonly Label _star;
		private readonly ImageButton _clearBtn;
		private readonly Label _countLbl;
		public ID<ResourceRules> ResourceType { get; }
		
		public ResourceLimitWidget(ResourceLimitsWindow window, ResourceRules rr) {
			if(window == null) throw new ArgumentNullException("window");
			if(rr == null) throw new ArgumentNullException("rr");
			_window = window;
			ResourceType = rr.ID;
			
			// Self
			NineSlice.Flags = NineSliceFlags.None;
			Height = 28;
			Children.ClipChildren = false;
			DockedChildren.ClipChildren = false;
			DockedChildren.WidgetPadding = new Vector2(5);
			DockedChildren.RemainderPadding = new Borders(5, 0, 5, 0);
			{
				// Resource label
				Label lbl = new Label();
				lbl.TextProvider = rr.GetPluralNameKey();
				lbl.AnchorRect = AnchorPresets.Fill;
				lbl.TextRenderer.HAlignment = HAlignment.Left;
				AddChild(lbl);
				// Resource icon
				Image icon = new Image(rr.Icon) { DockMode = DockMode.Left };
				// Square icon: its width copies the row height of 28.
				icon.Width = Height;
				DockedChildren.Add(icon);
				// Reset
				_clearBtn = new ImageButton(WindowBox.Default.CloseButton) { Width = Height, DockMode = DockMode.Right };
				// The button is drawn with the normal shader while it takes input, and with the
				// disabled shader otherwise; Update switches its input on only when a limit is
				// set.
				_clearBtn.InputActivated += (a,b) => _clearBtn.ImageSprite.Shader = WindowBox.Default.CloseButton.ImageSprite.Shader;
				_clearBtn.InputDeactivated += (a,b) => _clearBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
				_clearBtn.Clicked += OnClearClicked;
				DockedChildren.Add(_clearBtn);
				// Star
				_star = new Label { DockMode = DockMode.Right, AutoSize = { AutoWidthMode = AutoSizeMode.MeasureMax  } };
				_star.Text = "*";
				DockedChildren.Add(_star);
				// Limit field
				_tef = new TextEditField(TextEditField.Style.Filled) { Width = 80, DockMode = DockMode.Right };
				// Only digits can be typed, but OnTextChanged still handles empty text and numbers
				// too large for int.
				_tef.TextEditController.CharFilter = Halfling.Input.CharFilters.UnsignedInteger;
				_tef.StateEnabledTextRenderer.HAlignment = HAlignment.Right;
				_tef.BlockOtherInputWhileFocused = true;
				_tef.TextChanged += OnTextChanged;
				DockedChildren.Add(_tef);
				// Capacity
				_capacity = new WidgetTextRenderer(_tef.StateEnabledTextRenderer.RectProvider);
				_capacity.CopySettingsFrom(_tef.StateEnabledTextRenderer);
				_capacity.Color = new Color(0f, 0f, 0f, 0.25f);
				_tef.Components.Add(_capacity);
				// Ties the hint's visibility to the field's focus state through a
				// FocusStateToggle.
				_tef.ComponentToggles[_capacity] = new FocusStateToggle(_tef.FocusController, false);
				// Count
				_countLbl = new Label() { Width = 80, DockMode = DockMode.Right };
				_countLbl.TextRenderer.HAlignment = HAlignment.Right;
				_countLbl.TextRenderer.Color = WidgetRules.Instance.GoodTextColor;
				_countLbl.AutoSize.AutoWidthMode = AutoSizeMode.CalculateOnly;
				DockedChildren.Add(_countLbl);
			}
			// Events
			this.ConfigureAltClick(Garvetix.Input.Inputs.General.UIAltClick, (o,e) => {
				// Reset context menu
				var menu = new ContextMenu();
				var setToStored = menu.AddItem("", null, (a,b) => OnSetToStoredClicked(a,b));
				var setToDesignated = menu.AddItem("", null, (a,b) => OnSetToDesignatedClicked(a,b));
				menu.BeforeDrawWhileActive((a,b) => {
					Ship ship = _window.Sim.PlayerInput.GetSingleSelectedShip(true);
					if(ship == null) return;
					// These flag sets match OnSetToStoredClicked and OnSetToDesignatedClicked, so
					// each label shows the value its item would send.
					int storedTotal = ship.Resources.GetResourceTotal(ResourceType, true,true, false,false,false,MPValueType.Displayed);
					setToStored.Text = Strings.FormatText("ResourceLimits/SetToStoredFmt", storedTotal);
					int designatedTotal = ship.Resources.GetCapacityTotal(ResourceType, false,false, false, null, MPValueType.Displayed);
					setToDesignated.Text = Strings.FormatText("ResourceLimits/SetToDesignatedFmt", designatedTotal);
				});
				menu.ShowNearCursor(Root);
			}, WidgetRules.Instance.RightClickCursor);
		}
		
		// MARK: Update & Events
		public void Update(Ship ship) {
			int limit = ship.Metadata.GetResourceLimit(ResourceType, MPValueType.Displayed);
			// Negative limits display as 0; int.MaxValue takes the no-limit branch.
			limit = Mathx.Max(limit, 0);
			if(limit != int.MaxValue) {
				// Text is not overwritten while the player is typing, so keystrokes are not lost
				// to the refresh.
				if(!_tef.FocusController.IsFocused)
					_tef.Text = limit.ToString();
				_clearBtn.SelfInputActive = true;
				_star.TextRenderer.SelfActive = true;
				_capacity.Text = "";
			} else {
				if(!_tef.FocusController.IsFocused)
					_tef.Text = "";
				_clearBtn.SelfInputActive = false;
				_star.TextRenderer.SelfActive = false;
				// No limit set: the field is empty and the hint shows the ship's capacity total.
				int capacity = ship.Resources.GetCapacityTotal(ResourceType, true, true, false, null, MPValueType.Displayed);
				_capacity.Text = capacity.ToString();
			}
			// The focused field blocks other input, so the input filter is cleared just long
			// enough to read Confirm and then restored; pressing Confirm drops focus and ends the
			// edit.
			if(_tef.FocusController.IsFocused) {
				var prevFilter = Halfling.App.Input.InputFilter;
				Halfling.App.Input.InputFilter = null;
				bool defocus = Garvetix.Input.Inputs.General.Confirm.WasPressed;
				Halfling.App.Input.InputFilter = prevFilter;
				if(defocus)
					_tef.FocusController.RelinquishFocus();
			}
			
			int count = ship.Resources.GetResourceTotal(ResourceType, true,true, false,false,false, MPValueType.Displayed);
			// N0 adds group separators for the current culture, e.g. 12345 becomes "12,345" in
			// English cultures.
			_countLbl.Text = count.ToString("N0");
		}
		private void OnTextChanged(object sender, Halfling.Events.ValueChangedEventArgs<string> e) {
			// On text changed
			if(!_tef.FocusController.IsFocused) return;
			var ship = _window.Sim.PlayerInput.GetSingleSelectedShip(requireCommandable: true);
			if(ship == null) return;
			// Empty text or an overflow such as "99999999999" fails to parse and clears the limit;
			// "120" sends 120.
			if(!int.TryParse(_tef.Text, out int limit))
				limit = int.MaxValue;
			limit = Mathx.Max(limit, 0);
			_window.Game.NetManager.EnqueueInput(new MPSetResourceLimitInput(ship, ResourceType, limit));
		}
		private void OnClearClicked(object sender, EventArgs e) {
			var ship = _window.Sim.PlayerInput.GetSingleSelectedShip(requireCommandable: true);
			if(ship == null) return;
			// Sending int.MaxValue removes this resource's limit.
			_window.Game.NetManager.EnqueueInput(new MPSetResourceLimitInput(ship, ResourceType, int.MaxValue));
		}
		private void OnSetToStoredClicked(object sender, EventArgs e) {
			var ship = _window.Sim.PlayerInput.GetSingleSelectedShip(requireCommandable: true);
			if(ship == null) return;
			// The limit becomes the stored amount shown in the context menu.
			int total = ship.Resources.GetResourceTotal(ResourceType, true,true, false,false,false,MPValueType.Displayed);
			_window.Game.NetManager.EnqueueInput(new MPSetResourceLimitInput(ship, ResourceType, total));
		}
		private void OnSetToDesignatedClicked(object sender, EventArgs e) {
			var ship = _window.Sim.PlayerInput.GetSingleSelectedShip(requireCommandable: true);
			if(ship == null) return;
			// The limit becomes the designated capacity total shown in the context menu.
			int total = ship.Resources.GetCapacityTotal(ResourceType, false, false, false, null, MPValueType.Displayed);
			_window.Game.NetManager.EnqueueInput(new MPSetResourceLimitInput(ship, ResourceType, total));
		}
	}
	
	
	// MARK: Networking
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetResourceLimit")]
	public class MPSetResourceLimitInput : MPInput {
		/// <summary>
		/// With explicit serialization, only members marked Serialize travel with the input.
		/// </summary>
		[Serialize]
		public Ship Ship { get; private set; }
		[Serialize]
		public ID<ResourceRules> ResourceType { get; private set; }
		[Serialize]
		public int Limit { get; private set; }
		
		public MPSetResourceLimitInput(Ship ship, ID<ResourceRules> resourceType, int limit) {
			if(ship == null) throw new ArgumentNullException("ship");
			Ship = ship;
			ResourceType = resourceType;
			Limit = limit;
		}
		
		public override void ExecuteLocalImmediate(GameRoot game) {
			// Applies the limit at once on the local side, with the last argument false.
			Ship.Metadata.SetResourceLimit(ResourceType, Limit, false);
		}
		public override void Execute(GameRoot game, int playerIndex, Halfling.Network.MessengerID playerID, bool force = false) {
			// The input is dropped if the ship is gone from the sim or the sending player cannot
			// command it; otherwise the limit is set with the last argument true.
			if(Ship == null || !Ship.ExistsInSim(game.Sim, true) || !Ship.Commands.IsCommandableBy(playerIndex)) return;
			Ship.Metadata.SetResourceLimit(ResourceType, Limit, true);
		}
	}
}
}
