/*
 * Shows the comms window, which lists the ships that the local player's selected ships can call,
 * plus ships hailing the player. It lets the player call, accept or decline them, and draws
 * radio-link underlays on the map. Showing the window selects a hidden state item and subscribes
 * two per-frame handlers. OnUpdatingUIState rebuilds the rows from GetCallableShips, and
 * OnDrawUnderlays draws the links. Rows write OverrideTargetShip and DecliningHail while hovered.
 * The underlay pass reads both and then clears them, so they last one frame unless set again.
 * Accepting or declining a hail sends MPRemoveHailerInput through the network queue, and its
 * Execute removes the hailer from the sim mode.
 */
using Halfling.Pooling;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Input;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Network;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using Rect = Halfling.Geometry.Rect;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Comms
{
	partial class CommsToolbox : WindowBox, IShipToolbox
	{
		#region Plumbing
		/// <summary>
		/// Read through GameApp.Rules on every access, so no copy of the rules is kept here.
		/// </summary>
		public CommsGuiRules Rules => GameApp.Rules.CareerMode.Gui.Comms;
		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;
		/// <summary>
		/// A direct cast, so it throws InvalidCastException if Sim.Mode is not a
		/// CareerSimModeManager.
		/// </summary>
		public CareerSimModeManager SimMode => (CareerSimModeManager)Sim.Mode;
		Widget IShipToolbox.PrimaryWidget => this;
		bool IShipToolbox.ShowShipCardWhenVisible => true;

		/// <summary>
		/// Holds the callee while a DoShipCall await is pending. While it is set, further calls
		/// return early and every row's call button stops taking input.
		/// </summary>
		Ship _isCalling;
		readonly Label _noShipsLbl;

		#endregion
		
		#region State

		/// <summary>
		/// Takes precedence in GetTargetShip. OnDrawUnderlays resets it at the end of each pass, so
		/// hover handlers and the pending call must set it again every frame.
		/// </summary>
		public Ship OverrideTargetShip { get; set; }
		/// <summary>
		/// Set only together with OverrideTargetShip by the decline button's hover, and picks the
		/// declining hail material for that ship's link.
		/// </summary>
		public bool DecliningHail { get; set; }
		/// <summary>
		/// Mirrors Children one to one. Rows are always added to or removed from both together,
		/// because the per-frame update looks rows up here and casts Children entries.
		/// </summary>
		readonly Dictionary<Ship, CallShipItem> _shipItems = new Dictionary<Ship, CallShipItem>();
		/// <summary>
		/// Never shown. Its selection state stands for the comms tool in the GUI's state selection,
		/// and once it is deselected the next frame's update closes the window.
		/// </summary>
		readonly ListItem _commsStateItem;
		readonly CommsState _commsState;

		#endregion

		#region Init

		public CommsToolbox(GameRoot game) : base(Garvetix.Gui.WidgetRules.Instance.FixedWindowBox)
		{
			if (game == null) throw new ArgumentNullException(nameof(game));
			Game = game;

			TitleTextProvider = Strings.KeyString("CommsBox/Title");

			AnchorRect = AnchorPresets.BottomLeft;
			X = 10;
			Height = 214;
			// Y is derived from Height so the box keeps the same 129-unit gap from the bottom-left
			// anchor whatever its height. With Height 214, Y is -343.
			Y = -129 - Height;
			Width = 450;
			
			ResizeController.SelfActive = false;
			DragController.SelfActive = false;

			ScrollBarController.ShowVertical = ScrollBarShowMode.Never;
			ScrollBarController.ShowHorizontal = ScrollBarShowMode.Auto;

			RaiseController.SelfActive = false;

			CloseButton.Hotkey = Inputs.Comms.OpenClose;

			SelfActive = false;

			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Vector2(10);

			// The engine's widgets have no child mask (no mask provider draws one), so the masked
			// layout box look of the rules is not copied here.

			TitleBox.DockedChildren.BorderPadding = new Borders(2, 0, 2, 0);

			_noShipsLbl = new Label();
			_noShipsLbl.TextProvider = Strings.KeyString("CommsBox/NoShips");
			_noShipsLbl.AnchorRect = AnchorPresets.Fill;
			_noShipsLbl.SelfActive = false;
			// Docked rather than added as a child, because OnUpdatingUIState casts every entry of
			// Children to CallShipItem.
			DockedChildren.Add(_noShipsLbl);

			// The open/close scale tween below scales around this anchor.
			RenderSettings.TransformAnchor = new Vector2(0, 1);

			#region Animation

			// Driven by the tween weight. At weight 0 the influence 1 - weight is 1, so the box is
			// fully transparent white with Y scale 0. At weight 1 the influence is 0 and the box
			// looks normal, and each direction takes 0.1.
			Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
			{
				widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite,
					() => 1 - weightFunc(),
					true, ColorChannelMask.All));
				widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(1, 0.0f),
					() => 1 - weightFunc(),
					true, DimensionMask.Both));
				
			})
			{
				InTime = 0.1f,
				OutTime = 0.1f,
				DontAnimateAtFull = true
			});
			
			#endregion

			_commsStateItem = new ListItem();
			_commsStateItem.SelectionController.SelectionManager = game.Gui.StateSelectionManager;
			_commsState = new CommsState(this);
			// Registering the state object against the item lets the GUI's state selection manager
			// treat this window as an input state.
			game.Gui.SelectionStates[_commsStateItem] = _commsState;

			Triggers.Add(new WidgetActivatedTrigger(w =>
			{
				App.Audio.Play(WidgetRules.Instance.DialogOpenSoundEffect, AudioGroups.Interface, false);
			}));
			Triggers.Add(new WidgetDeactivatedTrigger(w =>
			{
				App.Audio.Play(WidgetRules.Instance.DialogCloseSoundEffect, AudioGroups.Interface, false);
			}));

			WidgetRules.AddBlur(this);

			// The per-frame handlers are attached in OnSelfActivated rather than here, so they run
			// only while the window is shown.
			SelfActivated += OnSelfActivated;
			SelfDeactivated += OnSelfDeactivated;
			RenderingDeactivated += OnRenderingDeactivated;
		}

		#endregion
		
		#region Ship Call
		
		/// <summary>
		/// The async void caller cannot await this. Guards run after the caller is picked.
		/// _isCalling is set before the await so clicks during the call return early, and it is
		/// cleared afterwards whatever the result. The window hides only when the call succeeded.
		/// </summary>
		public async void DoShipCall(Ship callee, bool skipHail = false)
		{
			if (callee == null) throw new ArgumentNullException(nameof(callee));
			var caller = GetBestCallerShip(callee);
			if (_isCalling != null) return;
			if (CommWindow.IsCommWindowOpen(callee)) return;
			_isCalling = callee;
			bool result = await SimMode.TryShipCall(caller, callee, skipHail);
			if (result)
			{
				SelfActive = false;
			}

			_isCalling = null;
		}

		/// <summary>
		/// Picks, among selected ships that take local crew commands and may call the callee, the
		/// one whose bounding circle is nearest by squared distance. Only when the callee is
		/// hailing the player does it widen the search to all local player ships. Null means no
		/// ship qualifies.
		/// </summary>
		public Ship GetBestCallerShip(Ship callee)
		{
			var ship = Sim.PlayerInput.SelectedShips
				.Where(s => s.Commands.CanExecuteCrewCommandsFromLocalPlayer && SimMode.CanShipCallShip(s, callee, false))
				.MinBy(s => s.DetWorldBoundingCircle.DistanceSquaredTo(callee.DetWorldBoundingCircle));
			if (ship == null && SimMode.IsShipHailingLocalPlayer(callee))
				ship = Sim.Ships.LocalPlayerShips
					.Where(s => s.Commands.CanExecuteCrewCommandsFromLocalPlayer && SimMode.CanShipCallShip(s, callee, false))
					.MinBy(s => s.DetWorldBoundingCircle.DistanceSquaredTo(callee.DetWorldBoundingCircle));
			return ship;
		}
		
		#endregion
		
		#region Controller

		/// <summary>
		/// Priority: hovered row or pending call, then a hovered ship indicator in the GUI, then
		/// the ship under the map cursor.
		/// </summary>
		public Ship GetTargetShip()
		{
			if (OverrideTargetShip != null) return OverrideTargetShip;
			var mouseOverInd = Game.Gui.GetMouseOverIndicatorShip();
			if (mouseOverInd != null) return mouseOverInd;
			return Sim.PlayerInput.GetShipUnderCursor();
		}

		#region Events

		void OnSelfActivated(object sender, EventArgs e)
		{
			_commsStateItem.IsSelected = true;
			OverrideTargetShip = null;
			BeforeFrameInput += OnUpdatingUIState;
			Sim.Overlays.DrawingCustomUnderlays += OnDrawUnderlays;
		}

		/// <summary>
		/// Undoes exactly what OnSelfActivated subscribed, so repeated open/close cycles do not
		/// stack handlers.
		/// </summary>
		void OnSelfDeactivated(object sender, EventArgs e)
		{
			_commsStateItem.IsSelected = false;
			OverrideTargetShip = null;
			BeforeFrameInput -= OnUpdatingUIState;
			Sim.Overlays.DrawingCustomUnderlays -= OnDrawUnderlays;
		}

		void OnRenderingDeactivated(object sender, EventArgs e)
		{
			// Dropping all rows when rendering stops makes the next showing build fresh rows with
			// current hailing flags and buttons.
			Children.Clear();
			_shipItems.Clear();
		}

		void OnUpdatingUIState(object sender, EventArgs e)
		{
			// Closes the window when its state was deselected or no selected ship can take crew
			// commands from the local player.
			if (!_commsStateItem.IsSelected || !Sim.PlayerInput.SelectedShips.Any(s => s.Commands.CanExecuteCrewCommandsFromLocalPlayer))
			{
				OnCloseClicked(null, null);
				return;
			}
			
			using var callShips = TempList<Ship>.Alloc();
			GetCallableShips(callShips);
			
			// Hailing ships come first, since comparing hailing2 to hailing1 puts true before
			// false, then larger bounding radius first. For example, a hailer of radius 10
			// precedes a non-hailer of radius 50, and two non-hailers of radius 50 and 10 keep
			// that order. Only newly added rows follow this order; existing rows keep their place.
			callShips.Sort((s1, s2) =>
			{
				bool hailing1 = SimMode.IsShipHailingLocalPlayer(s1);
				bool hailing2 = SimMode.IsShipHailingLocalPlayer(s2);
				int compare = hailing2.CompareTo(hailing1);
				if (compare != 0) return compare;
				return s2.WorldBoundingRadius.CompareTo(s1.WorldBoundingRadius);
			});
			
			// Runs backwards so RemoveAt does not shift unvisited entries. A row whose hailing
			// state changed is removed so it is rebuilt with the other button set, because buttons
			// are chosen only in the constructor.
			for (int i = Children.Count - 1; i >= 0; i--)
			{
				var child = (CallShipItem)Children[i];
				if (!callShips.Contains(child.Ship) || child.IsHailingPlayer != SimMode.IsShipHailingLocalPlayer(child.Ship))
				{
					Children.RemoveAt(i);
					_shipItems.Remove(child.Ship);
				}
			}
			foreach (var caller in callShips)
			{
				if (!_shipItems.TryGetValue(caller, out var item))
				{
					item = new CallShipItem(this, caller, SimMode.IsShipHailingLocalPlayer(caller));
					AddChild(item);
					_shipItems.Add(caller, item);
				}
				item.Update();
			}
			_noShipsLbl.SelfActive = Children.Count == 0;

			// Keeps the pending callee targeted so its link stays drawn until the call completes.
			if (_isCalling != null)
			{
				OverrideTargetShip = _isCalling;
			}
		}

		/// <summary>
		/// Collects into a hash set, so a ship in range of several selected ships, or both in range
		/// and hailing, appears once. Each selected ship contributes ships within its comms circle
		/// that it may call. Hailers are added only if they still exist in the sim. The set order
		/// is unspecified, so the caller sorts.
		/// </summary>
		void GetCallableShips(List<Ship> callableShips)
		{
			using var callShips = TempHashSet<Ship>.Alloc();
			foreach (var ship in Sim.PlayerInput.SelectedShips.Where(s => s.Commands.CanExecuteCrewCommandsFromLocalPlayer))
			{
				var circle = ship.Sensors.DetWorldCommsCircle;
				Sim.Ships.DetFindIntersectingWith(circle, callShips, false, detIncludeSensorPassiveOrSearchLight: false,
					callee => SimMode.CanShipCallShip(ship, callee, false));
			}

			if (SimMode.ShipsHailingPlayer.TryGetValue(Game.LocalPlayerIndex, out var hailings))
			{
				foreach (var hailing in hailings)
				{
					if (hailing.Item1.ExistsInSim(Sim))
					{
						callShips.Add(hailing.Item1);
					}
				}
			}
			callableShips.AddRange(callShips);
		}

		#endregion

		#region Underlays

		/// <summary>
		/// Hail links are drawn every frame, from the hailer to its caller. The target link below
		/// is skipped when the GUI already reacted to input, unless a row is hovered.
		/// </summary>
		/// <summary>
		/// Draws a radio link with <paramref name="material"/> from circle <paramref name="from"/>
		/// to circle <paramref name="to"/>: a band as wide as <paramref name="from"/> at its start,
		/// narrowing (or widening) to twice <paramref name="toRadius"/> at its end, its texture
		/// running from 0 at the start to 1 at the end.
		/// </summary>
		private static void DrawRadioUnderlay(Circle from, Circle to, float toRadius, IMaterial material)
		{
			Vector2 along = to.Center - from.Center;
			// A zero-length link would divide by zero when normalising below, so nothing is drawn.
			if (along == Vector2.Zero)
				return;
			// Unit perpendicular to the link. For example, along (3,4) with length 5 gives side
			// (-0.8, 0.6).
			Vector2 side = new Vector2(-along.Y, along.X) / along.Length;
			Vector2 fromSide = side * from.Radius;
			Vector2 toSide = side * toRadius;

			App.Graphics.SetToMaterial(material);
			// Offsetting each end by ±side gives a width of 2 × from.Radius at the start and 2 ×
			// toRadius at the end. U runs 0 to 1 along the link, and V runs 0 to 1 across it.
			var quad = new Quad(
				new Vert(new Vector3(from.Center - fromSide, 0), Color.White, new Vector2(0, 0)),
				new Vert(new Vector3(to.Center - toSide, 0), Color.White, new Vector2(1, 0)),
				new Vert(new Vector3(from.Center + fromSide, 0), Color.White, new Vector2(0, 1)),
				new Vert(new Vector3(to.Center + toSide, 0), Color.White, new Vector2(1, 1)));
			App.Graphics.Draw(ref quad);
		}

		public void OnDrawUnderlays(object sender, EventArgs e)
		{
			var targetShip = GetTargetShip();

			if (SimMode.ShipsHailingPlayer.TryGetValue(Game.LocalPlayerIndex, out var hails))
			{
				// Each hail is drawn from the hailer to the ship that would answer it, ending as
				// wide as that ship's diameter. Hailers with no eligible answering ship get no
				// link.
				foreach (var (hailed,hailTime) in hails)
				{
					var caller = GetBestCallerShip(hailed);
					if (caller != null)
					{
						var mat = Rules.HailUnderlayUntargetedMaterial;
						if (hailed == targetShip) mat = DecliningHail ? Rules.HailUnderlayDecliningMaterial : Rules.HailUnderlayTargetedMaterial;
						DrawRadioUnderlay(hailed.WorldBoundingCircle, caller.WorldBoundingCircle, caller.WorldBoundingRadius, mat);
					}
				}
			}

			// Once the GUI reacted to input, the cursor link is skipped unless a row hover or
			// pending call set the target.
			if (Game.Gui.Reacted && OverrideTargetShip == null) return;

			Ship targetCaller = null;
			if (targetShip != null)
				targetCaller = GetBestCallerShip(targetShip);

			if (targetCaller != null)
			{
				// Hailers already drew their link in the loop above, so they get no second link
				// here.
				if (!SimMode.IsShipHailingLocalPlayer(targetShip))
					DrawRadioUnderlay(targetCaller.WorldBoundingCircle, targetShip.WorldBoundingCircle, targetShip.WorldBoundingRadius, Rules.RadioUnderlayTargetedMaterial);
			}
			else
			{
				// With no callable target, draws a link from the commandable selected ship nearest
				// the mouse, narrowing to a point at the mouse location because toRadius is 0.
				var selectedShip = Sim.PlayerInput.SelectedShips
					.Where(s => s.Commands.CanExecuteCrewCommandsFromLocalPlayer)
					.MinBy(s => s.WorldBoundingCircle.DistanceSquaredTo(Sim.WorldMouseLoc));
				if (selectedShip != null)
				{
					DrawRadioUnderlay(selectedShip.WorldBoundingCircle,
						new Circle(Sim.WorldMouseLoc, selectedShip.WorldBoundingCircle.Radius * 2),
						0, Rules.RadioUnderlayUntargetedMaterial);
				}
			}

			// Per-frame reset; hover handlers and the pending call set these again before the next
			// pass.
			OverrideTargetShip = null;
			DecliningHail = false;
		}

		#endregion

		#region Wrappers

		/// <summary>
		/// These wrappers expose the widget's own members through the ship toolbox interface.
		/// </summary>
		bool IShipToolbox.SelfActive { set => SelfActive = value; }
		WidgetRenderSettings IShipToolbox.RenderSettings => RenderSettings;

		#endregion
		#endregion
		
		#region CallShipItem
		
		/// <summary>
		/// One row per ship: an icon that focuses the camera on the ship, name and IFF labels, and
		/// either a hail button or accept and decline buttons.
		/// </summary>
		class CallShipItem : LayoutBox
		{
			readonly CommsToolbox _toolbox;
			readonly ImageButton _callBtn;
			readonly ImageButton _declineBtn;
			readonly Label _name;
			readonly Label _iff;
			readonly Label _middleInfo;
			public Ship Ship { get; }
			/// <summary>
			/// Captured when the row is built. The per-frame update compares it with the live state
			/// and rebuilds the row on a mismatch.
			/// </summary>
			public bool IsHailingPlayer { get; set; }

			/// <summary>
			/// isBeingHailedBy receives whether Ship is hailing the local player, and it selects
			/// which buttons the row gets.
			/// </summary>
			public CallShipItem(CommsToolbox toolbox, Garvetix.Ships.Ship ship, bool isBeingHailedBy)
			{
				if (toolbox == null) throw new ArgumentNullException(nameof(toolbox));
				if (ship == null) throw new ArgumentNullException(nameof(ship));
				_toolbox = toolbox;
				Ship = ship;
				IsHailingPlayer = isBeingHailedBy;

				Height = 40;
				NineSlice.Flags = 0;

				DockedChildren.WidgetPadding = new Vector2(5);

				var factionLogo = new ShipIconButton(toolbox.Game, ship,
					() => toolbox.Game.Mode.GetShipIndicatorColor(ship));
				factionLogo.Rect = new Rect(0, 0, Height, Height);
				factionLogo.StateNormalNineSlice.Flags = 0;
				factionLogo.StateHighlightedNineSlice.Flags = 0;
				factionLogo.StatePressedNineSlice.Flags = 0;
				factionLogo.StateDisabledNineSlice.Flags = 0;
				factionLogo.Clicked += OnLogoClicked;
				factionLogo.ConfigureAltClick(Inputs.General.UIFocusClick, OnLogoClicked);
				AddChild(factionLogo);
				
				_name = new Label();
				_name.TextRenderer.FontSize = 20;
				_name.TextRenderer.HAlignment = HAlignment.Left;
				_name.TextRenderer.VAlignment = VAlignment.Bottom;
				_name.TextRenderer.FontStyle = FontStyle.Bold;
				_name.TextRenderer.OversizeMode = OversizeMode.ShrinkFont;
				// The name fills the top half and the IFF text the bottom half. Right = -140 keeps
				// both clear of the right-docked buttons.
				_name.AnchorRect = new Rect(0, 0, 1, 0.5f);
				_name.Y = 1;
				_name.Left = Height + 10;
				_name.Right = -140;
				AddChild(_name);
				
				_iff = new Label();
				_iff.TextRenderer.FontSize = 14;
				_iff.TextRenderer.HAlignment = HAlignment.Left;
				_iff.TextRenderer.VAlignment = VAlignment.Top;
				_iff.TextRenderer.XmlFormatting = true;
				_iff.TextRenderer.OversizeMode = OversizeMode.None;
				_iff.AnchorRect = new Rect(0, 0.5f, 1, 0.5f);
				_iff.Y = 1;
				_iff.Left = Height + 10;
				_iff.Right = -140;
				AddChild(_iff);
				
				_middleInfo = new Label();
				_middleInfo.TextRenderer.FontSize = 14;
				_middleInfo.TextRenderer.HAlignment = HAlignment.Right;
				_middleInfo.TextRenderer.VAlignment = VAlignment.Top;
				_middleInfo.TextRenderer.OversizeMode = OversizeMode.None;
				_middleInfo.AnchorRect = new Rect(0, 0.5f, 1, 0.5f);
				_middleInfo.Y = 1;
				_middleInfo.Left = Height + 10;
				_middleInfo.Right = -10;
				AddChild(_middleInfo);

				// The button set is fixed here. Non-hailers get a hail button, while hailers get a
				// decline button and an accept button offset -Height - 5 from the same right edge.
				if (!isBeingHailedBy)
				{
					var callButton = new ImageButton(_toolbox.Rules.HailIcon);
					callButton.TextProvider = Strings.KeyString("CommsBox/Hail");
					callButton.DockMode = DockMode.Right;
					callButton.AutoSize.AutoWidthMode = AutoSizeMode.MinAndPadding;
					callButton.AutoSize.Anchor = new Vector2(1, 0);
					callButton.AutoSize.MinWidth = 100;
					callButton.AutoSize.WidthPadding = 20;
					callButton.ImageRectController.InnerRectSize = new Vector2(24, 24);
					callButton.ImageRectController.InnerRectMode = Halfling.Gui.Components.Rects.InnerRectMode.AllButDrawRect;
					callButton.ImageRectController.BorderPadding = new Borders(5, 0, 0, 0);
					callButton.ImageRectController.RemainderPadding = new Borders(-5, 0, 0, 0);
					callButton.ImageSprite.ScaleMode = SpriteScaleMode.FitAndKeepRatio;

					callButton.Clicked += OnCallClicked;

					callButton.MouseEntered += OnMouseOver;
					callButton.MouseStayed += OnMouseOver;

					DockedChildren.Add(callButton);
					_callBtn = callButton;
				}
				else
				{
					var declineButton = new ImageButton(_toolbox.Rules.DeclineHailIcon);
					declineButton.DockMode = DockMode.Right;
					declineButton.Left = -Height;
					declineButton.ImageSprite.ScaleMode = SpriteScaleMode.FitAndKeepRatio;
					declineButton.Clicked += OnDeclineClicked;

					declineButton.MouseEntered += OnMouseOverDecline;
					declineButton.MouseStayed += OnMouseOverDecline;

					DockedChildren.Add(declineButton);
					_declineBtn = declineButton;
					
					var callButtonBox = new LayoutBox();
					var callButton = new ImageButton(_toolbox.Rules.AcceptHailIcon);
					callButton.TextProvider = Strings.KeyString("CommsBox/AcceptHail");
					callButton.DockMode = DockMode.Right;
					callButton.AutoSize.AutoWidthMode = AutoSizeMode.MinAndPadding;
					callButton.AutoSize.Anchor = new Vector2(1, 0);
					callButton.AutoSize.MinWidth = 100;
					callButton.AutoSize.WidthPadding = 20;
					callButton.Right = -Height - 5;
					callButton.ImageRectController.InnerRectSize = new Vector2(24, 24);
					callButton.ImageRectController.InnerRectMode = Halfling.Gui.Components.Rects.InnerRectMode.AllButDrawRect;
					callButton.ImageRectController.BorderPadding = new Borders(5, 0, 0, 0);
					callButton.ImageRectController.RemainderPadding = new Borders(-5, 0, 0, 0);
					callButton.ImageSprite.ScaleMode = SpriteScaleMode.FitAndKeepRatio;

					callButton.Clicked += OnAcceptClicked;

					callButton.MouseEntered += OnMouseOver;
					callButton.MouseStayed += OnMouseOver;

					DockedChildren.Add(callButton);
					_callBtn = callButton;
				}

				WidgetRules.AddWidgetLocationTweens(this, 0.2f);
			}

			/// <summary>
			/// Called every frame by the toolbox for each listed ship.
			/// </summary>
			public void Update()
			{
				_name.Text = Ship.Metadata.PlainShipName;
				if (IsHailingPlayer)
				{
					_iff.Text = Strings.GetText("CommsBox/IffTextHailing");
					// Pulses the accept button between normal and brighter colour over
					// App.Clock.Time so a pending hail stands out.
					_callBtn.RenderSettings.ColorScale = Color.Lerp(Color.White, new Color(1.8f, 1.8f, 1.8f, 1.8f), Halfling.Mathx.Blink((float)App.Clock.Time, 0.5f, 0.5f));
				}
				else
				{
					if (Ship.IsEnemiesWithLocalPlayer) _iff.Text = Strings.GetText("CommsBox/IffEnemy");
					else if (Ship.IsLocalPlayerShip) _iff.Text = Strings.GetText("CommsBox/IffPlayer");
					else if (Ship.IsAlliesWithLocalPlayer) _iff.Text = Strings.GetText("CommsBox/IffAlly");
					else _iff.Text = Strings.GetText("CommsBox/IffNeutral");

					var callerShip = _toolbox.GetBestCallerShip(Ship);
					if (callerShip != null)
					{
						// Distance between bounding circles divided by 1000 for display. For
						// example, 2500 world units shows as 2.5.
						float dist = callerShip.DetWorldBoundingCircle.DistanceTo(Ship.DetWorldBoundingCircle) / 1000f;
						_middleInfo.Text = Strings.FormatText("CommsBox/DistFmt", dist);
					}
					else
					{
						_middleInfo.Text = "";
					}

					_callBtn.RenderSettings.ColorScale = Color.White;
				}

				// Blocks calling while any call is pending or a comm window with this ship is
				// open, matching the early returns in DoShipCall.
				_callBtn.SelfInputActive = _toolbox._isCalling == null && !CommWindow.IsCommWindowOpen(Ship);

				if (_declineBtn != null)
					_declineBtn.SelfInputActive = !CommWindow.IsCommWindowOpen(Ship);
			}

			void OnCallClicked(object sender, EventArgs e) => _toolbox.DoShipCall(Ship);

			void OnAcceptClicked(object sender, EventArgs e)
			{
				// The call skips the hail, and the hailer is removed through the multiplayer input
				// queue rather than directly in the sim mode.
				_toolbox.DoShipCall(Ship, skipHail: true);
				_toolbox.Game.NetManager.EnqueueInput(new MPRemoveHailerInput(Ship));
			}

			void OnDeclineClicked(object sender, EventArgs e)
			{
				// Declining only plays the failure sound and removes the hailer; no call is made.
				App.Audio.Play(GameApp.Rules.CareerMode.Gui.Comms.HailFailedSound, AudioGroups.Interface, false);
				_toolbox.Game.NetManager.EnqueueInput(new MPRemoveHailerInput(Ship));
			}

			void OnLogoClicked(object sender, EventArgs e)
				=> Ship.Sim.Camera.ViewController.FocusOn(Ship, Inputs.Game.AppendSelection, playSound: true);

			void OnMouseOver(object sender, EventArgs e)
			{
				// Also fired on MouseStayed, so the target is restored each time the underlay pass
				// clears it.
				_toolbox.OverrideTargetShip = Ship;
			}
			void OnMouseOverDecline(object sender, EventArgs e)
			{
				_toolbox.OverrideTargetShip = Ship;
				_toolbox.DecliningHail = true;
			}
		}
		#endregion

		#region MP

		/// <summary>
		/// Explicit serialization means only members marked Serialize, here just Ship, are sent
		/// with the input.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "RemoveHailer")]
		public class MPRemoveHailerInput : MPInput
		{
			[Serialize]
			public Ship Ship { get; private set; }

			public MPRemoveHailerInput(Ship ship)
			{
				Ship = ship;
			}

			/// <summary>
			/// Removes the hailer for the sending player's index. A null Ship does nothing.
			/// </summary>
			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (Ship == null)
				{
					return;
				}

				var simMode = (CareerSimModeManager)game.Sim.Mode;
				simMode.RemoveAIHailer(Ship, playerIndex);
			}
		}

		#endregion
	}
}
