/*
 * Shows one ship at a time in a square inset view in the top-right corner of the game GUI, chosen
 * each frame from the current selection, combat state and miniview settings. OnUpdateMiniview
 * decides whether the widget is active and which ship it tracks, and SetTrackedShip points the
 * miniview's own camera node and view controller at that ship. The view controller handles wheel
 * zoom, middle-click focus and middle-drag panning inside the ship's bounding circle. Command
 * clicks on a visible part send weapon-targeting inputs through the network manager, and
 * alt-clicks focus the main camera on the tracked ship.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Sensors;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Components.Windows;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Game.Gui;

partial class Miniview : SimpleBox, IViewControllerScene {
	static readonly float DEFAULT_SIZE = 174f;
	static readonly float MIN_SIZE = DEFAULT_SIZE;
	/// <summary>
	/// The miniview is square, between 174 and 522 units on a side; the constructor clamps the
	/// saved size to this range and the resize controller enforces the same bounds.
	/// </summary>
	static readonly float MAX_SIZE = DEFAULT_SIZE*3;

	/// <summary>
	/// Scene node holding the miniview's camera and view controller; it is reparented to each new
	/// simulation and is active only while the miniview widget is active.
	/// </summary>
	class MiniviewCameraNode : SceneNode {
		public SceneCamera Camera { get; }
		public MiniviewViewController ViewController { get; }

		public MiniviewCameraNode(Miniview miniview) {
			Camera = new SceneCamera();
			Components.Add(Camera);
			ViewController = new MiniviewViewController(miniview);
			Components.Add(ViewController);
		}
	}

	partial class MiniviewViewController : BaseViewController {
		readonly Miniview _miniview;
		IntVector2? _middleClickStartScreenLoc;
		Vector2? _prevFRMouseLoc;

		public MiniviewViewController(Miniview miniview) : base(miniview, GameApp.Rules.Simulation.Camera) {
			_miniview = miniview;
			InputBucket = 1;
		}

		protected override void Input(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root) {
			// Input is handled while the cursor is over the miniview, or while a middle press that
			// started there is still being tracked, so a drag that leaves the widget keeps
			// panning.
			if(_miniview.IsMouseOver || _middleClickStartScreenLoc.HasValue) {
				ZoomByMouseWheel();
				FocusWithMiddleMouseButton();
				PanByMouseDrag();
			}
		}

		void ZoomByMouseWheel() {
			if(!Settings.EnableMouseWheelZoom) return;
			float dir = Inputs.View.UIWheelZoom;
			if(!dir.Equals(0f)) {
				// Only the sign of the wheel value counts: each step multiplies the target zoom by
				// speed squared, to the power minus that sign. With a speed of 1.1 the factor is
				// 1.21, so a positive step divides the zoom by 1.21 and a negative one multiplies
				// it. The result is then clamped to the rules' scale range.
				FRTargetZoomScale *= Mathx.Pow(Settings.MouseWheelZoomSpeed.Squared(), -Mathx.Sign(dir));
				FRTargetZoomScale = Mathx.Clamp(FRTargetZoomScale, Rules.MinScale, Rules.MaxScale);
				_miniview._hasModifiedView = true;
			}
		}

		void FocusWithMiddleMouseButton() {
			// A press records where it started. A release that has not passed the drag dead zone
			// focuses this view on the part under the cursor. After a drag, the release falls
			// through to the last branch, which clears the start point.
			if(Inputs.General.UIFocusClick.WasPressed) {
				_middleClickStartScreenLoc = (IntVector2)App.Mouse.Location;
				_miniview._hasModifiedView = true;
			} else if(Inputs.General.UIFocusClick.WasReleased && !HasMiddleDragged()) {
				// The cursor is mapped through the miniview's own viewport, not the main view's.
				Vector2 worldLoc = _miniview._viewport.TransformScreenPointToWorld((Vector2)App.Mouse.Location);
				Part? part = _miniview._trackedShip?.Parts.GetPartUnderWorldPoint(worldLoc);
				if(part != null) {
					FocusOn(part, Inputs.Game.AppendSelection, playSound: true, false, false,
						false, false, false, false);
				}
				_middleClickStartScreenLoc = null;
			} else if(!Inputs.General.UIFocusClick)
				_middleClickStartScreenLoc = null;
		}

		/// <summary>
		/// While the middle button drags past the dead zone, the view follows the cursor the way
		/// the main view does: the frame location moves against the mouse, and the focus ends.
		/// </summary>
		void PanByMouseDrag() {
			if(Inputs.General.UIFocusClick && HasMiddleDragged()) {
				Vector2 frMouseLoc = FRMouseLoc;
				if(_prevFRMouseLoc.HasValue) {
					ClearFocus();
					// The frame location moves against the cursor. If the cursor moves +10 in
					// frame space, the location shifts by -10, so the content under the cursor
					// follows it. The first drag frame only records the position.
					FRLocation -= frMouseLoc - _prevFRMouseLoc.Value;
					_miniview._hasModifiedView = true;
				}
				// Read again: the move above changed where the cursor points in the frame.
				_prevFRMouseLoc = FRMouseLoc;
			} else
				_prevFRMouseLoc = null;
		}

		bool HasMiddleDragged() {
			if(!_middleClickStartScreenLoc.HasValue) return false;
			Vector2 screenLoc = _middleClickStartScreenLoc.Value, mouseLoc = (Vector2)App.Mouse.Location;
			// Dead zone of 4 pixels scaled by the UI scale, compared squared. At a UI scale of 1.5
			// the threshold is 6 pixels, so squared distances above 36 count as a drag.
			return screenLoc.DistanceSquaredTo(mouseLoc) > (4f*GuiRoot.GlobalUIScale).Squared();
		}

		protected override Vector2 GetWorldZoomLocation() {
			// Zoom centres on the cursor only when nothing is focused and the setting is on;
			// otherwise the base controller picks the point.
			bool atCursor = FocusTargets.Count == 0 && Settings.MouseWheelZoomAtCursor;
			if(atCursor) {
				Vector2 mouseLoc = _scene.Viewport.TransformScreenPointToWorld((Vector2)App.Mouse.Location);
				return mouseLoc;
			}
			return base.GetWorldZoomLocation();
		}

		/// <summary>
		/// Keeps panning inside the tracked ship's bounding circle. With no ship, or a ship with no
		/// parts, the location is not bounded.
		/// </summary>
		protected override Vector2 BoundFRLocation(Vector2 frLoc) {
			if(_miniview._trackedShip != null && _miniview._trackedShip.Parts.Count > 0) {
				frLoc = _miniview._trackedShip.Parts.BoundingCircle.Value.ClampPoint(ref frLoc);
			}
			return frLoc;
		}

		/// <summary>
		/// Returning false from both overrides denies the base controller any break of the frame of
		/// reference or rotation, so the view stays tied to what SetTrackedShip set.
		/// </summary>
		protected override bool AllowBreakFrameOfReference() => false;
		protected override bool AllowBreakFrameOfRotation() => false;
	}

	public GameRoot Game { get; }
	public SimRoot Sim => Game.Sim;
	/// <summary>
	/// Returns null once the ship no longer exists in the current simulation, while the field keeps
	/// the reference until SetTrackedShip replaces it.
	/// </summary>
	public Ship? TrackedShip {
		get {
			if(_trackedShip == null || !_trackedShip.ExistsInSim(Sim))
				return null;
			return _trackedShip;
		}
	}

	readonly MiniviewCameraNode _camNode;
	Ship? _trackedShip;
	readonly SceneViewport _viewport;
	readonly Label _shipName;
	/// <summary>
	/// Time the current ship stays shown after no reason to show it remains. Enemy tracking sets it
	/// to 2 and player tracking sets it to zero.
	/// </summary>
	Time _stickyTimeRemaining;

	public SceneCamera Camera => _camNode.Camera;
	public float CameraScale => _camNode.WorldUniformScale;
	public Direction CameraRotation => _camNode.WorldRotation;
	public Vector2 WorldMouseLoc => _viewport.TransformScreenPointToWorld((Vector2)App.Mouse.Location);

	public Miniview(GameRoot game, GameGui gui) {
		Game = game ?? throw new ArgumentNullException(nameof(game));

		// An unset saved size falls back to the default, and any saved size is clamped to the
		// allowed range.
		float size = Mathx.Clamp(Settings.MiniviewSize ?? DEFAULT_SIZE, MIN_SIZE, MAX_SIZE);
		Size = new Vector2(size, size);
		X = -Size.X - 5;
		Y = 47;
		AnchorRect = AnchorPresets.TopRight;
		SelfActive = false;
		InputBlockMode = InputBlockMode.BlockMouse;
		gui.IndicatorBlockers.Add(this);

		_camNode = new MiniviewCameraNode(this);
		_camNode.SelfActive = false;
		SceneCamera camera = _camNode.Camera;
		_viewport = new SceneViewport(null, camera);
		_viewport.RenderMask = 4294967275u;
		_viewport.ClearColor = null;
		_viewport.ClearDepth = null;
		_viewport.ClearStencil = null;
		_viewport.AspectMode = AspectMode.Bounds;
		_viewport.ForcePixelOrthographicLens = true;
		// The main camera's factor divided by the UI scale. It is recomputed before every draw, so
		// UI scale changes are picked up.
		_viewport.PixelOrthographicFactor = GameApp.Rules.Simulation.Camera.PixelOrthographicFactor
			/ GuiRoot.GlobalUIScale;
		_viewport.BeforeDraw += OnBeforeViewportDraw;
		_viewport.AfterDraw += OnAfterViewportDraw;
		SceneViewportWidget viewportWidget = new SceneViewportWidget(_viewport);
		viewportWidget.NineSlice.Flags = NineSliceFlags.NoRendering;
		viewportWidget.AnchorRect = AnchorPresets.Fill;
		// The widget's own viewport input is off. Input arrives through
		// MiniviewViewController.Input and OnMouseInside instead.
		viewportWidget.ViewportController.EnableViewportInput = false;
		AddChild(viewportWidget);

		_shipName = new Label();
		_shipName.AnchorRect = AnchorPresets.Fill;
		_shipName.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_shipName.TextRenderer.VAlignment = VAlignment.Top;
		_shipName.TextRenderer.HAlignment = HAlignment.Center;
		_shipName.TextRenderer.Padding = new Borders(4);
		_shipName.TextRenderer.OversizeMode = OversizeMode.Shrink;
		AddChild(_shipName);
		
		Image resizer = new Image(WidgetRules.Instance.ResizerTRBLIcon);
		resizer.NineSlice.Flags = NineSliceFlags.All;
		resizer.AnchorRect = AnchorPresets.BottomLeft;
		resizer.Rect = new Rect(5f, -29f, 24f, 24f);
		resizer.ToolTips.TextProvider = Strings.KeyString("Hud/MiniviewResizerTip");
		AddChild(resizer);

		if(true) {
			WidgetResizeController resizeController = new WidgetResizeController(
				resizer, new PaddedRectProvider(resizer, new Borders(resizer.Width, 0, 0, resizer.Height)));
			// The inner rect's padding leaves only the resizer's left and bottom strips to grab.
			resizeController.MinSize = new Vector2(MIN_SIZE, MIN_SIZE);
			resizeController.MaxSize = new Vector2(MAX_SIZE, MAX_SIZE);
			resizeController.BoundsProvider = gui.ScaledBoundsProvider;
			// The aspect ratio is taken from the square starting size, so resizing keeps the
			// miniview square.
			resizeController.ForceAspectRatio = Width/Height;
			resizeController.ResizeTarget = this;
			resizeController.ResizeBottomLeftCursor = WindowBox.Default.ResizeController.ResizeBottomLeftCursor;
			// The final width is saved when a drag ends, and the constructor reads it back the
			// next time.
			resizeController.EdgeDragEnded += (_, _) => { Settings.MiniviewSize = resizeController.ResizeTarget.Width; };
			resizer.Components.Add(resizeController);
			resizer.RenderSettings.ColorScale = Color.TransparentWhite;

			WidgetTriggerManager triggers = Triggers;
			// The trigger sits on the miniview itself, so hovering anywhere over it fades the
			// transparent grip to white in 0.1 on each side.
			WidgetMouseOverTweenTrigger resizeTrigger = new WidgetMouseOverTweenTrigger((widget, weightFunc) => {
				resizer.Animator.AddActiveInfluencer(new ColorInfluencer(Color.White, weightFunc));
			});
			resizeTrigger.InTime = 0.1f;
			resizeTrigger.OutTime = 0.1f;
			triggers.Add(resizeTrigger);
		}

		// The camera node is detached from the old simulation before a switch and attached to the
		// new one afterwards.
		game.SwitchingSimulation += OnSwitchingSimulation;
		game.SwitchedSimulation += OnSwitchedSimulation;

		viewportWidget.ConfigureAltClick(Inputs.General.UIClick, OnFocusClicked);

		Activated += OnActivated;
		Deactivated += OnDeactivated;
		// Both entering and staying route to OnMouseInside, so command clicks are checked on every
		// frame the cursor is over the miniview.
		MouseEntered += OnMouseInside;
		MouseStayed += OnMouseInside;
		BeforeFrameDraw += OnUpdateMiniview;
	}

	public RotRect GetWorldViewRect() => _viewport.GetWorldViewRect();

	/// <summary>
	/// Returns null when the ship is gone, or when the part's rotated rectangle lies outside all of
	/// the local player's sight circles. This keeps unseen parts from being highlighted or
	/// targeted.
	/// </summary>
	public Part? GetPartUnderCursor() {
		if(TrackedShip == null)
			return null;
		Part? part = _trackedShip?.Parts.GetPartUnderWorldPoint(WorldMouseLoc);
		if(part != null) {
			RotRect partRect = RotRect.CenteredOn(part.WorldCenter, part.Size, part.Ship.Rotation);
			if(!Sim.Ships.LocalPlayerSightCirclesIntersectWith(partRect))
				return null;
		}
		return part;
	}

	bool _hasModifiedView;

	void OnUpdateMiniview(object? sender, EventArgs e) {
		// While the map display is up or a toolbox is open, the miniview is hidden and the tracked
		// ship released, with no sticky delay.
		if(Game.MapDisplayFactor > 0 || Game.Gui.ShipGui.HasOpenToolbox) {
			SelfActive = false;
			SetTrackedShip(null);
			return;
		}

		Ship? playerSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
		if(IsInCombat()) {
			Ship? targetShip = GetTargetShip();
			if(targetShip != null && !targetShip.IsWithinSightOfLocalPlayer)
				targetShip = null;

			switch(Settings.MiniviewInCombatMode) {
				case MiniviewCombatMode.DontShow:
					break;
				case MiniviewCombatMode.ShowPlayer:
					// Showing the player ship clears any sticky time left from an enemy, so
					// without a selected ship the miniview hides at once below.
					_stickyTimeRemaining = Time.Zero;
					if(playerSelectedShip != null) {
						SelfActive = true;
						SetTrackedShip(playerSelectedShip);
						return;
					}
					break;
				case MiniviewCombatMode.ShowEnemy:
					if(targetShip != null) {
						SelfActive = true;
						SetTrackedShip(targetShip);
						// After the enemy target is lost, it stays in view for 2 more units of
						// clock time, counted down at the end of this method.
						_stickyTimeRemaining = 2;
						return;
					}
					break;
				case MiniviewCombatMode.Auto:
					// Auto mode prefers the player's ship, but only when the main view cannot see
					// it. The enemy is considered only when that check fails.
					if(playerSelectedShip != null && !CanSeeShipInMainView(playerSelectedShip)) {
						SelfActive = true;
						SetTrackedShip(playerSelectedShip);
						return;
					} else if(targetShip != null && !CanSeeShipInMainView(targetShip)) {
						SelfActive = true;
						SetTrackedShip(targetShip);
						_stickyTimeRemaining = 2;
						return;
					}
					break;
				default: throw new ArgumentOutOfRangeException();
			}
		} else {
			switch(Settings.MiniviewNotInCombatMode) {
				case MiniviewNonCombatMode.ShowPlayer:
					if(playerSelectedShip != null) {
						SelfActive = true;
						SetTrackedShip(playerSelectedShip);
						_stickyTimeRemaining = Time.Zero;
						return;
					}
					break;
				case MiniviewNonCombatMode.Auto:
					if(playerSelectedShip != null && !CanSeeShipInMainView(playerSelectedShip)) {
						SelfActive = true;
						SetTrackedShip(playerSelectedShip);
						_stickyTimeRemaining = Time.Zero;
						return;
					}
					break;
				// Unknown enum values throw; DontShow still matches even though it follows the
				// default label.
				default: throw new ArgumentOutOfRangeException();
				case MiniviewNonCombatMode.DontShow:
					break;
			}
		}

		// No short-circuiting from above comparisons -- we didn't find a reason to show the miniview
		if(_stickyTimeRemaining <= Time.Zero) {
			SelfActive = false;
			SetTrackedShip(null);
		} else
			_stickyTimeRemaining -= App.Clock.DeltaTime;
	}

	/// <summary>
	/// Follows the ship: the miniview camera takes it as its frame of reference and, unless the
	/// settings lock the miniview's rotation, of rotation, focuses on it and zooms to fit it, and
	/// its name is shown. The view is set up only when the tracked ship changes, so the player's
	/// own zoom and pan last until then; null releases it.
	/// </summary>
	void SetTrackedShip(Ship? ship) {
		if(ship == _trackedShip) return;
		_trackedShip = ship;
		_hasModifiedView = false;
		var viewController = _camNode.ViewController;
		if(ship == null) {
			viewController.ClearFocus(true);
			_shipName.Text = "";
			return;
		}
		_shipName.Text = ship.Metadata.ShipName;
		bool turnsWithShip = !Settings.MiniviewLockRotation;
		viewController.FocusOn(ship, setFrameOfReference: true, setFrameOfRotation: turnsWithShip, zeroFRRotation: turnsWithShip, clearFrameOfRotation: !turnsWithShip);
		// Fits a square the size of the ship's bounding diameter. A radius of 50 fits a 100 by 100
		// area, applied instantly with no animation from the previous view.
		viewController.ZoomToFit(new Vector2(ship.WorldBoundingRadius * 2), instant: true);
	}

	/// <summary>
	/// In combat means some selected ship that the local player can command is displaying an attack
	/// command with a target.
	/// </summary>
	bool IsInCombat() => Sim.PlayerInput.SelectedShips.Any(s =>
		s.Commands.IsCommandableByLocalPlayer && s.Commands.CurDisplayedCommand is IAttackCommand weaponCmd &&
		weaponCmd.Target != null);

	/// <summary>
	/// Returns a target only when every selected ship with an attack command aims at the same
	/// sighted ship in this simulation. Ships without one are skipped. Any null, differing, foreign
	/// or unsighted target gives null; for example, two ships attacking different ships give null,
	/// and so does an empty selection.
	/// </summary>
	Ship? GetTargetShip() {
		Ship? target = null;
		foreach(Ship ship in Sim.PlayerInput.SelectedShips) {
			if(ship.Commands.CurDisplayedCommand is not IAttackCommand cmd) continue;
			if(cmd.Target == null) return null;
			if(target != null && cmd.Target != target) return null;
			if(cmd.Target.Sim != Sim) return null;
			if(!cmd.Target.IsWithinSightOfLocalPlayer) return null;
			target = cmd.Target;
		}
		return target;
	}

	/// <summary>
	/// Visible in the main view means the GUI reports no indicator for the ship with these flags
	/// and its bounding circle meets the main view rectangle.
	/// </summary>
	bool CanSeeShipInMainView(Ship ship) {
		return !Game.Gui.HasIndicatorFor(ship, pixel:true, unique:true, completelyOutOfView:false) &&
			Sim.WorldViewRect.IntersectsWith(ship.WorldBoundingCircle);
	}

	void OnActivated(object? sender, EventArgs e) {
		_camNode.SelfActive = true;
	}

	void OnDeactivated(object? sender, EventArgs e) {
		_camNode.SelfActive = false;
	}

	void OnSwitchingSimulation(object? sender, EventArgs e) {
		_camNode.Parent = null;
	}

	void OnSwitchedSimulation(object? sender, EventArgs e) {
		_camNode.Parent = Sim;
	}

	/// <summary>
	/// The interface's mouse location comes from the main simulation, unlike the public
	/// WorldMouseLoc, which maps through the miniview viewport.
	/// </summary>
	Vector2 IViewControllerScene.WorldMouseLoc => Sim.WorldMouseLoc;
	SceneViewport IViewControllerScene.Viewport => _viewport;
	float IViewControllerScene.ZoomSoundVolume => 1;

	void OnBeforeViewportDraw(object? sender, EventArgs e) {
		// The flag is raised for the whole miniview draw, and the overlays below are drawn before
		// it is lowered.
		Sim.Rendering.IsRenderingMiniview = true;
		_viewport.PixelOrthographicFactor = GameApp.Rules.Simulation.Camera.PixelOrthographicFactor
			/ GuiRoot.GlobalUIScale;
	}

	void OnAfterViewportDraw(object? sender, EventArgs e) {
		DrawMiniviewOverlays();
		Sim.Rendering.IsRenderingMiniview = false;
	}

	void DrawMiniviewOverlays() {
		if(IsMouseOver) {
			ISelectionState? selectionState = Game.Gui.GetSelectionState(false);
			// A selection state that disallows standard interaction draws its own overlay instead
			// of the default target highlight.
			if(selectionState is { AllowStandardMiniviewInteraction: false, }) {
				selectionState.DrawMiniviewOverlay();
				return;
			}

			Part? partTarget = GetPartUnderCursor();
			// The part is highlighted only if some selected ship takes local commands, has
			// ship-wide targetable weapons, and is attacking or hostile to the part's ship.
			if(partTarget != null && Sim.PlayerInput.SelectedShips.Any(s =>
				s.Commands.CanExecuteCommandsFromLocalPlayer &&
				s.Weapons.GetShipWideTargetableWeapons(false).Any() &&
				(s.Commands.IsAttackingDisplayed(partTarget.Ship) || s.IsEnemiesWith(partTarget.Ship)))) {
				Rect partRect = Rect.CenteredOn(partTarget.WorldCenter, partTarget.Size);
				GameApp.Rules.Commands.WeaponTarget.TentativeTargetNineSlice.Draw(partRect, partTarget.Ship.Rotation,
					Settings.GetCurrentEnemyColor());
				partTarget.Sim.Overlays.DrawStatusBarsFor(partTarget, false, _viewport);

				// Sets the target cursor and, if part tooltips are on, hands the part and the
				// miniview viewport to the GUI tooltip.
				Game.Cursor = Game.Gui.Rules.TargetCursor;
				if(Settings.PartToolTips) {
					Game.Gui.GameObjectForToolTip = partTarget;
					Game.Gui.ViewportForGameObjectToolTip = _viewport;
				}
			}
		}
	}

	void OnMouseInside(object? sender, EventArgs e) {
		ISelectionState? selectionState = Game.Gui.GetSelectionState(false);
		// As in the overlay, such a selection state takes all miniview input itself.
		if(selectionState is { AllowStandardMiniviewInteraction: false, }) {
			selectionState.InputMiniview();
			return;
		}

		if(Inputs.Game.Command.WasReleased) {
			Part? partTarget = GetPartUnderCursor();
			if(partTarget != null) {
				using TempList<Weapon> relevantWeapons = TempList<Weapon>.Alloc();
				// Weapons come from the selected parts when any are selected, keeping those that
				// accept explicit targets. Otherwise every ship-wide targetable weapon of the
				// selected ships is used, unless its rules suppress targeting this part.
				if(Sim.PlayerInput.SelectedParts.Count > 0) {
					foreach(Part selectedPart in Sim.PlayerInput.SelectedParts)
					foreach(Weapon selectedPartWeapon in Weapon.GetAllOnPart(selectedPart)) {
						if(selectedPartWeapon.Rules.CanBeGivenExplicitTarget)
							relevantWeapons.Add(selectedPartWeapon);
					}
				} else {
					foreach(Ship ship in Sim.PlayerInput.SelectedShips)
					foreach(Weapon weapon in ship.Weapons.GetShipWideTargetableWeapons(false)) {
						if(!weapon.Rules.IsShipWideExplicitTargetingSuppressed(weapon.Ship, partTarget))
							relevantWeapons.Add(weapon);
					}
				}

				if(relevantWeapons.Count > 0) {
					// With append held and every weapon already targeting the part, the click
					// toggles the targets off by their IDs. Otherwise new targets are queued.
					if(Inputs.Game.AppendSelection && relevantWeapons.All(w => w.ExplicitTargets.HasTarget(partTarget))) {
						MPRemoveTargetsInput removeTargetsInput = new MPRemoveTargetsInput();
						foreach(Weapon weapon in relevantWeapons) {
							WeaponTarget weaponTarget = weapon.ExplicitTargets.GetWeaponTarget(partTarget);
							removeTargetsInput.Targets.Add((weapon, weaponTarget.UniqueID));
						}
						// Targeting changes are queued as network inputs, not applied to the
						// weapons here.
						Game.NetManager.EnqueueInput(removeTargetsInput);
					} else {
						MPEnqueueTargetsInput enqueueTargetsInput = new MPEnqueueTargetsInput(Inputs.Game.AppendSelection, true);
						foreach(Weapon weapon in relevantWeapons) {
							// Weapons whose ship neither attacks nor is hostile to the part's ship
							// are left out, so the queued input can carry no targets.
							if(weapon.Ship.Commands.IsAttackingDisplayed(partTarget.Ship) || weapon.Ship.IsEnemiesWith(partTarget.Ship)) {
								WeaponTarget weaponTarget = new WeaponTarget(weapon, partTarget,
									Game.AllocLocalTargetID(), null);
								enqueueTargetsInput.Targets.Add((weapon, weaponTarget));
							}
						}
						Game.NetManager.EnqueueInput(enqueueTargetsInput);
					}
				}
			}
		}
	}

	void OnFocusClicked(object? sender, EventArgs e) {
		if(_trackedShip == null) return;
		ISelectionState? selectionState = Game.Gui.GetSelectionState(false);
		if(selectionState is { DisableMiniviewClickToFocus: true, }) return;
		// Alt-click focuses the main simulation camera, not the miniview, on the tracked ship. It
		// does nothing when no ship is tracked or the selection state disables click-to-focus.
		Sim.Camera.ViewController.FocusOn(_trackedShip, Inputs.Game.AppendSelection, playSound:true,
			false, true, Inputs.View.FocusCursorMode, true, false, true);
	}
}
