using Halfling;
using Halfling.Gui;
using Halfling.Scene2D;
using Halfling.Geometry;
using System;
using Halfling.Threading;
using Garvetix.Input;
using static Halfling.Mathx;
using Halfling.Events;
using Garvetix.Simulation;
using Garvetix.Ships.Parts;
using Garvetix.Ships;

namespace Garvetix.Simulation.Cameras
{
	internal partial class ViewController : BaseViewController
	{
		#region Fields

		private AutoTrackingFrameOfReference _autoFrame;

		private Vector2? _prevFRMouseLoc;

		private IntVector2? _middleClickStartScreenLoc;

		#endregion

		#region Constructors

		public ViewController(IViewControllerScene scene, CameraRules rules) : base(scene, rules)
		{
			// Bucket 1 places this before the screen shake controller (bucket 2), so shake is
			// added after the camera moves.
			InputBucket = 1;
			FrameOfReferenceChanged += OnFrameOfReferenceChanged;
		}

		#endregion

		#region Properties

		public bool DisablePanByMouse { get; set; }

		/// <summary>
		/// While set, zooming heads for the usual point instead of the cursor; the next wheel zoom
		/// clears it. Set when the zoom is put back by the game (leaving a toolbox), so the view
		/// does not drift toward wherever the cursor happens to be.
		/// </summary>
		public bool TempSuppressZoomAtCursor { get; set; }

		#endregion

		#region Events

		/// <summary>
		/// Raised at the start of the camera's input, before the keys and the mouse move it.
		/// </summary>
		public event EventHandler<InputEventArgs>? BeforeInput;

		#endregion

		#region Methods

		protected override void Input(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root)
		{
			BeforeInput?.Invoke(this, new InputEventArgs(worldMouseLoc, viewport, root));

			// Keyboard pan, rotation and zoom are applied before mouse handling in the same frame.
			ApplyPan(GetTotalLocalPan());
			ApplyRotation(GetTotalRotation());
			ApplyZoom(GetTotalZoom());
			
			bool prevInputEnabled = Inputs.WorldMouseInputEnabled;
			// World mouse input is turned on for the middle-drag and indicator cases, then
			// restored below so the change does not leak.
			if (_middleClickStartScreenLoc != null || _scene.Game?.Gui.IsMouseOverIndicator == true)
				Inputs.WorldMouseInputEnabled = true;

			ZoomByMouseWheel();
			// The state from before the override is passed in, so a click starts a focus only when
			// world input was really on.
			FocusWithMiddleMouseButton(prevInputEnabled);
			PanByMouseDrag();

			Inputs.WorldMouseInputEnabled = prevInputEnabled;

			if (Inputs.View.ResetRotation.WasPressed)
			{
				bool hasOpenToolbox = _scene.Game?.Gui.ShipGui.HasOpenToolbox == true;
				// With a toolbox open, only the angle is reset and the frame of rotation is kept.
				if (FRTargetRotation != Direction.Zero || (!hasOpenToolbox && FrameOfRotation != null))
				{
					if (!hasOpenToolbox)
						SetFrameOfRotation(null, true);
					FRTargetRotation = Direction.Zero;
				}
			}

			ApplyAutoTracking();
		}

		protected override void Update(SceneRoot root)
		{
			base.Update(root);

			_autoFrame?.Update();
		}

		private Angle GetTotalRotation()
		{
			if (_scene.Game?.Gui.GetSelectionState()?.DisableCameraRotation == true) return Angle.Zero;

			Angle rot = Angle.Zero;
			if (Inputs.View.RotateRight) rot += App.Clock.DeltaTime;
			if (Inputs.View.RotateLeft) rot -= App.Clock.DeltaTime;
			return rot * Settings.KeyboardRotSpeed;
		}

		private float GetTotalZoom()
		{
			if (_scene.Game?.Gui.GetSelectionState()?.DisableCameraZoom == true) return 0f;

			// Infinity is clamped to MaxScale by ApplyZoom, and 0 to MinScale.
			if (Inputs.View.ZoomMin) return float.PositiveInfinity;
			if (Inputs.View.ZoomMax) return 0f;
			
			float zoom = 0f;
			if (Inputs.View.ZoomOut) zoom += App.Clock.DeltaTime;
			if (Inputs.View.ZoomIn) zoom -= App.Clock.DeltaTime;
			// A factor, not a step: no keys gives 1 and no change; out multiplies by speed² per
			// second of hold.
			return Mathx.Pow(Settings.KeyboardZoomSpeed.Squared(), zoom);
		}

		private void ApplyAutoTracking()
		{
			if (_scene.Game?.Sim != null)
			{
				// The tracking frame is made once per sim and dropped when the sim goes away.
				if (_autoFrame == null)
				{
					_autoFrame = new AutoTrackingFrameOfReference(_scene.Game.Sim);
					_autoFrame.Parent = _scene.Game.Sim;
				}

				// Falls back to auto tracking whenever nothing else is followed.
				if (FrameOfReference == null)
					SetFrameOfReference(_autoFrame, true);
			}
			else if (_autoFrame != null)
			{
				_autoFrame.Parent = null;
				_autoFrame = null;
			}
		}

		/// <summary>
		/// This frame's keyboard pan, and the pan of the mouse on the edge of the window (as the
		/// settings' edge pan mode says), in the camera's own space: x right, y down the screen.
		/// </summary>
		private Vector2 GetTotalLocalPan()
		{
			if (_scene.Game?.Gui.GetSelectionState()?.DisableCameraPan == true) return Vector2.Zero;

			Vector2 pan = Vector2.Zero;
			float keyStep = Settings.KeyboardPanSpeed * App.Clock.DeltaTime;
			if (Inputs.View.PanLeft) pan.X -= keyStep;
			if (Inputs.View.PanRight) pan.X += keyStep;
			if (Inputs.View.PanUp) pan.Y -= keyStep;
			if (Inputs.View.PanDown) pan.Y += keyStep;

			// Only while the window has the focus: a window that regains it may report the cursor
			// on an edge for a while.
			if (App.Window.IsFocused && !DisablePanByMouse)
			{
				float edgeStep = Settings.EdgePanSpeed * App.Clock.DeltaTime;
				Vector2 mouse = App.Mouse.Location;
				IntVector2 size = App.Window.Size;
				if (Settings.EdgePanMode == EdgePanMode.EightWay)
				{
					if (mouse.X < Rules.MousePanBorderThickness) pan.X -= edgeStep;
					if (mouse.X >= size.X - Rules.MousePanBorderThickness) pan.X += edgeStep;
					if (mouse.Y < Rules.MousePanBorderThickness) pan.Y -= edgeStep;
					if (mouse.Y >= size.Y - Rules.MousePanBorderThickness) pan.Y += edgeStep;
				}
				else if (Settings.EdgePanMode == EdgePanMode.Analog)
				{
					var inner = new IntRect(IntVector2.Zero, size);
					// Pans within one pixel of the window edge, away from the window's middle.
					if (!inner.Inflate(-1, -1).Contains(App.Mouse.Location))
						pan += Vector2.FromAngle(((Vector2)size / 2).DirectionTo(mouse)) * edgeStep;
				}
			}

			return pan;
		}

		/// <summary>
		/// Moves the camera by <paramref name="localPan"/>, given in its own turned and zoomed
		/// space so that screen directions hold at any rotation; a pan ends the focus, unless the
		/// player's focus is sticky.
		/// </summary>
		private void ApplyPan(Vector2 localPan)
		{
			if (localPan == Vector2.Zero)
				return;

			if (!Settings.StickyFocus)
				ClearFocus();
			FRLocation += localPan.RotateAroundOrigin(FRRotation) * FRZoomScale;
		}

		/// <summary>
		/// While the focus button is held and has been dragged, keeps the point of the frame
		/// grabbed under the cursor: the camera moves against the mouse. A drag ends the focus,
		/// unless the player's focus is sticky.
		/// </summary>
		private void PanByMouseDrag()
		{
			if (Inputs.View.DragFocus && HasMiddleDragged() && _scene.Game?.Gui.GetSelectionState()?.DisableCameraPan != true)
			{
				Vector2 frMouseLoc = FRMouseLoc;
				if (_prevFRMouseLoc.HasValue)
				{
					if (!Settings.StickyFocus)
						ClearFocus();
					FRLocation -= frMouseLoc - _prevFRMouseLoc.Value;
				}
				// Read again: the move above changed where the cursor points in the frame.
				_prevFRMouseLoc = FRMouseLoc;
			}
			else
			{
				_prevFRMouseLoc = null;
			}
		}

		/// <summary>
		/// Whether the mouse moved more than four UI-scaled pixels since the focus button was
		/// pressed; a smaller wobble still counts as a click.
		/// </summary>
		private bool HasMiddleDragged()
		{
			if (!_middleClickStartScreenLoc.HasValue)
				return false;

			Vector2 start = _middleClickStartScreenLoc.Value;
			float distSquared = start.DistanceSquaredTo(App.Mouse.Location);
			return distSquared > (4 * GuiRoot.GlobalUIScale).Squared();
		}

		private void ApplyRotation(Angle rot)
		{
			if (rot != Angle.Zero)
			{
				FRRotation += rot;
				FRTargetRotation = FRRotation;
			}
		}

		private void ApplyZoom(float zoom)
		{
			// A factor of exactly 1 means no keyboard zoom, so the eased target is left alone.
			if (!zoom.Equals(1f))
			{
				float desiredScale = FRZoomScale;
				desiredScale *= zoom;
				desiredScale = Clamp(desiredScale, Rules.MinScale, Rules.MaxScale);
				FRZoomScale = desiredScale;
				FRTargetZoomScale = desiredScale;
			}
		}

		private void ZoomByMouseWheel()
		{
			if (!Settings.EnableMouseWheelZoom) return;

			if (_scene.Game?.Gui.GetSelectionState()?.DisableCameraZoom == true) return;

			// Wheel input is ignored while the cursor is outside the window.
			if (!new IntRect(IntVector2.Zero, App.Window.Size).Contains(App.Mouse.Location)) return;

			float zoom = _scene.Game?.Gui.GlobalGui.Minimap.IsMouseOver == true
				? Inputs.View.UIWheelZoom : Inputs.View.WheelZoom;

			if (!zoom.Equals(0f))
			{
				TempSuppressZoomAtCursor = false;
				// Each notch multiplies the target by speed² or its inverse, whatever the wheel
				// delta; the current zoom then eases toward it.
				FRTargetZoomScale *= Mathx.Pow(Settings.MouseWheelZoomSpeed.Squared(), -Mathx.Sign(zoom));
				FRTargetZoomScale = Clamp(FRTargetZoomScale, Rules.MinScale, Rules.MaxScale);
			}
		}

		private void FocusWithMiddleMouseButton(bool allowFocus)
		{
			if (_scene.Game?.Gui.GetSelectionState()?.DisableCameraPan == true) return;

			// Press stores the screen point; a release without a drag counts as a click.
			if (Inputs.View.DragFocus.WasPressed)
				_middleClickStartScreenLoc = (IntVector2)App.Mouse.Location;
			else if (allowFocus && Inputs.View.DragFocus.WasReleased && !HasMiddleDragged())
			{
				Ship shipUnderCursor = (_scene as SimRoot)?.PlayerInput.GetShipUnderCursor();
				if (shipUnderCursor != null)
				{
					// A click on the followed ship only picks a part when the camera is inside its
					// bounding circle.
					if (FrameOfReference != shipUnderCursor ||
						shipUnderCursor.WorldBoundingCircle.Contains(Node.WorldLocation))
					{
						Part partUnderCursor = shipUnderCursor.Sim.PlayerInput.GetPartUnderCursor(shipUnderCursor);
						if (partUnderCursor != null)
						{
							FocusOn(partUnderCursor, Inputs.Game.AppendSelection, true);
							SetFrameOfReference(shipUnderCursor, true);
							if (Inputs.View.FocusCursorMode)
								SetFrameOfRotation(shipUnderCursor, true, true);
							return;
						}
					}
					FocusOn(shipUnderCursor, Inputs.Game.AppendSelection, true, setFrameOfReference: true,
						setFrameOfRotation: Inputs.View.FocusCursorMode);
				}
				else
				{
					// Empty space becomes a fixed point in the current frame that follows frame
					// changes.
					FixedPointFocusTarget focusTarget = new FixedPointFocusTarget(FRMouseLoc, FrameOfReference, this);
					FocusOn(focusTarget);
				}
				_middleClickStartScreenLoc = null;
			}
			else if (!Inputs.View.DragFocus)
				_middleClickStartScreenLoc = null;
		}

		private void OnFrameOfReferenceChanged(object sender, ValueChangedEventArgs<IFrameOfReference> e)
		{
			// Moves the stored mouse point into the new frame so drag panning does not jump.
			if (_prevFRMouseLoc != null)
			{
				Vector2 oldWorldLoc = e.OldValue?.TransformPointToWorld((Vector2)_prevFRMouseLoc) ??
					(Vector2)_prevFRMouseLoc;

				_prevFRMouseLoc = e.NewValue?.TransformPointFromWorld(oldWorldLoc) ?? oldWorldLoc;
			}
		}

		protected override Vector2 GetWorldZoomLocation()
		{
			// Zooms at the cursor only when not suppressed, with world mouse input on, no focus targets, the setting
			// on, the cursor off the minimap, and panning allowed.
			if (!TempSuppressZoomAtCursor && Inputs.WorldMouseInputEnabled && FocusTargets.Count == 0 && Settings.MouseWheelZoomAtCursor &&
				_scene.Game?.Gui.GlobalGui.Minimap.IsMouseOver != true &&
				(FrameOfReference == null || FrameOfReference.AllowZoomAtCursor) &&
				_scene.Game?.Gui.GetSelectionState()?.DisableCameraPan != true)
			{
				return _scene.Viewport.TransformScreenPointToWorld(App.Mouse.Location);
			}

			return base.GetWorldZoomLocation();
		}

		#endregion
	}
}
