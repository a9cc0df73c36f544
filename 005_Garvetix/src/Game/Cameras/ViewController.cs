/*
 * Moves, zooms and rotates the camera node from keyboard, window-edge, wheel and middle-button
 * input, and makes it follow a set of focused view targets. Input runs first: keyboard pan clears
 * the focus, keyboard rotation ends rotation tracking, the wheel eases the scale toward a target
 * scale, and a middle click either focuses what is under the cursor or, once dragged, pans. Update
 * then moves the node toward the focused targets' average position and eases its rotation toward
 * DefaultRotation, recording how far that moved it. The _inputing flag marks these self-made
 * transform changes, so only outside changes reset the target scale.
 */
using System;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Gui.Components.DataBinding;
using Halfling.Logging;
using Halfling.Scene2D;
using Halfling.Timing;
using System.Linq;
using System.Collections.Generic;
using Halfling.Gui;
using Halfling.Input;

namespace Garvetix.Game.Cameras
{
	class ViewController : Component
	{
		readonly GameRoot _game;
		/// <summary>
		/// World point under the mouse on the previous drag frame, or null when no drag pan is
		/// under way, so the first drag frame only records it.
		/// </summary>
		Vector2D? _lastWorldMouseLoc;

		/// <summary>
		/// Scale the wheel code eases toward; reset to the node's real scale when the transform
		/// changes outside Input and Update.
		/// </summary>
		float _targetScale;
		bool _inputing;
		SoundInstance _zoomSoundInstance;
		/// <summary>
		/// Screen position where the middle button went down, or null; used to tell a click from a
		/// drag.
		/// </summary>
		IntVector2D? _middleClickStartLoc;

		/// <summary>
		/// How far the last Update's focus tracking and rotation matching moved and turned the
		/// node; read by GetFocusDeltaOfWorldPoint.
		/// </summary>
		Vector2D _locDeltaFromFocusVelocity;
		Angle _rotDeltaFromFocusVelocity;

		IViewTarget _rotTarget;

		public CameraRules Rules
		{
			get { return GameApp.Rules.Game.Camera; }
		}

		public Vector2D FocusTargetOffset
		{
			// Tracking adds this to the targets' average position, which puts them at the GUI
			// rectangle's center if the node's location is the game rectangle's center.
			get { return _game.WorldViewRect.Center - _game.Gui.GetWorldViewRect().Center; }
		}

		/// <summary>
		/// Its range-added and range-removing events attach and detach each target's cancel and
		/// split handlers, so subscriptions follow list membership.
		/// </summary>
		readonly ListDataSource<IViewTarget> _focusedObjects = new ListDataSource<IViewTarget>(false);
		public bool FocusTracksRotation { get; set; }

		public Direction DefaultRotation { get; set; }

		public IViewTarget RotationTarget
		{
			get { return _rotTarget; }
			set
			{
				// Moving the FocusCanceled subscription to the new target lets a canceled target
				// clear itself; assigning the current value does nothing.
				if (value != _rotTarget)
				{
					if (_rotTarget != null)
						_rotTarget.FocusCanceled -= OnRotationTargetCanceled;

					_rotTarget = value;

					if (_rotTarget != null)
						_rotTarget.FocusCanceled += OnRotationTargetCanceled;
				}
			}
		}

		public bool DisablePanByMouse { get; set; }

		public ViewController(GameRoot game)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));

			InputBucket = 1;
			UpdateBucket = 30;
			_game = game;
			_focusedObjects.DataRangeAdded += OnFocusedShipsAdded;
			_focusedObjects.DataRangeRemoving += OnFocusedRangeRemoving;
		}

		public void FocusOn(IEnumerable<IViewTarget> targets, bool append = false, bool playSound = false, bool trackRotation = false)
		{
			if (targets == null)
				throw new ArgumentNullException(nameof(targets));

			if (!append)
				_focusedObjects.Clear();

			// Targets already focused are skipped. Rotation tracking turns on only when asked for
			// and every focused target shares one FocusLinkKey, and asking for it drops any
			// separate RotationTarget.
			_focusedObjects.AddRange(targets.Where(t => !_focusedObjects.Contains(t)));
			FocusTracksRotation = trackRotation && AreLinkKeysIdentical(_focusedObjects);
			if (trackRotation)
				RotationTarget = null;

			if (playSound)
				App.Audio.Play(GameApp.Rules.Game.GameGui.ShipFocusSound, AudioGroups.Interface);
		}

		public void FocusOn(IViewTarget target, bool append = false, bool playSound = false, bool trackRotation = false)
		{
			if (target == null)
				throw new ArgumentNullException(nameof(target));

			if (!append)
				_focusedObjects.Clear();

			// Same rules as the list overload, for one target.
			if (!_focusedObjects.Contains(target))
				_focusedObjects.Add(target);

			FocusTracksRotation = trackRotation && AreLinkKeysIdentical(_focusedObjects);
			if (trackRotation)
				RotationTarget = null;

			if (playSound)
				App.Audio.Play(GameApp.Rules.Game.GameGui.ShipFocusSound, AudioGroups.Interface);
		}

		public void ZoomOutToFit(Vector2D size)
		{
			if (Single.IsNaN(size.X) || Single.IsNaN(size.Y))
				throw new ArgumentException("Size is NaN.", nameof(size));

			RotRect worldViewRect = _game.Gui.GetWorldViewRect();
			// Required scale is the larger per-axis ratio of the size to the view extent at scale
			// 1. Example: an 800×600 view at scale 2 gives 400×300, and a size of 1000×300 gives
			// max(1, 2.5) = 2.5.
			float computedScale = Math.Max(
				size.Y / (worldViewRect.Size.Y / Node.UniformScale),
				size.X / (worldViewRect.Size.X / Node.UniformScale));

			// This check looks at the target from before this call, since the computed value is
			// merged only afterwards.
			if (Single.IsNaN(_targetScale) || _targetScale <= 0)
			{
				Logger.Log("size = " + size);
				Logger.Log("worldViewRect = " + worldViewRect);
				Logger.Log("Node.UniformScale = " + Node.UniformScale);
				throw new Exception($"_targetScale is {_targetScale}");
			}

			// Only raises the target. The node scale itself is eased there by ZoomByMouseWheel on
			// later Input calls, which also clamps it to MinScale and MaxScale.
			_targetScale = Math.Max(_targetScale, computedScale);
		}

		public void ZoomInToFit(Vector2D size)
		{
			if (Single.IsNaN(size.X) || Single.IsNaN(size.Y))
				throw new ArgumentException("Size is NaN.", nameof(size));

			RotRect worldViewRect = _game.Gui.GetWorldViewRect();
			float computedScale = Math.Max(
				size.Y / (worldViewRect.Size.Y / Node.UniformScale),
				size.X / (worldViewRect.Size.X / Node.UniformScale));

			if (Single.IsNaN(_targetScale) || _targetScale <= 0)
			{
				Logger.Log("size = " + size);
				Logger.Log("worldViewRect = " + worldViewRect);
				Logger.Log("Node.UniformScale = " + Node.UniformScale);
				throw new Exception($"_targetScale is {_targetScale}");
			}

			// Only lowers the target, so this never zooms out.
			_targetScale = Math.Min(_targetScale, computedScale);
		}

		public void ZoomToFit(Vector2D size)
		{
			if (Single.IsNaN(size.X) || Single.IsNaN(size.Y))
				throw new ArgumentException("Size is NaN.", nameof(size));

			RotRect worldViewRect = _game.Gui.GetWorldViewRect();
			_targetScale = Math.Max(
				size.Y / (worldViewRect.Size.Y / Node.UniformScale),
				size.X / (worldViewRect.Size.X / Node.UniformScale));

			if (Single.IsNaN(_targetScale) || _targetScale <= 0)
			{
				Logger.Log("size = " + size);
				Logger.Log("worldViewRect = " + worldViewRect);
				Logger.Log("Node.UniformScale = " + Node.UniformScale);
				throw new Exception($"_targetScale is {_targetScale}");
			}
		}

		public void ClearFocus()
		{
			_focusedObjects.Clear();
			FocusTracksRotation = false;
		}

		public bool IsFocusedOnLinkKey(object focusLinkKey, bool exclusive)
		{
			if (_focusedObjects.Count == 0)
				return false;

			// Keys are compared by reference. Exclusive needs every target to share the key;
			// otherwise one match is enough.
			if (exclusive)
				return _focusedObjects.All(vt => vt.FocusLinkKey == focusLinkKey);
			return _focusedObjects.Any(vt => vt.FocusLinkKey == focusLinkKey);
		}

		/// <summary>
		/// Returns the change in the given world point caused by the camera's last focus-driven movement and rotation.
		/// </summary>
		public Vector2D GetFocusDeltaOfWorldPoint(Vector2D worldPoint)
		{
			// Rebuilds the pre-update camera position and turns the point around it by the
			// update's rotation change. Example: a camera moved from (0,0) to (5,0) without
			// turning gives (5,0) for any point.
			Vector2D oldCameraPos = Node.Location - _locDeltaFromFocusVelocity;
			Vector2D worldPointDelta = worldPoint.RotateAround(oldCameraPos, _rotDeltaFromFocusVelocity) - worldPoint;
			return worldPointDelta + _locDeltaFromFocusVelocity;
		}

		protected override void OnComponentActivated()
		{
			Node.LocalTransformChanged += OnTransformChanged;
			_targetScale = Node.UniformScale;
			// The zoom sound plays for the component's whole active life. Input sets its speed and
			// volume each frame, so it is loud only while the scale changes.
			_zoomSoundInstance = App.Audio.Play(Rules.ZoomClickSound.Sound, AudioGroups.Interface, 0, Rules.ZoomClickSound.SpeedRange.Max, true);
		}

		protected override void OnComponentDeactivated()
		{
			Node.LocalTransformChanged -= OnTransformChanged;
			_zoomSoundInstance.Stop();
			_zoomSoundInstance = null;
		}

		void OnTransformChanged(object sender, EventArgs e)
		{
			// Transform changes made outside Input and Update reset the target, so wheel easing
			// does not undo them.
			if (!_inputing)
				_targetScale = Node.UniformScale;
		}

		protected override void Input(Vector2D worldMouseLoc, Viewport viewport, SceneRoot root)
		{
			float cameraZoomBefore = Node.UniformScale;

			_inputing = true;
			// Keyboard pan, zoom and rotation apply before the mouse handlers, which then see the
			// updated transform.
			ApplyPan(GetTotalPan());
			ApplyZoom(GetTotalZoom());
			ApplyRotation(GetTotalRotation());

			ZoomByMouseWheel();
			FocusWithMiddleMouseButton();
			PanByMouseDrag();

			_inputing = false;

			float cameraZoomAfter = Node.UniformScale;
			// Volume follows the square root of the scale change per second, divided by
			// MouseWheelZoomSpeed squared and by the playback speed, and is clamped to 0–1. Speed
			// grows as scale to the 0.1 power; at scale 2 that is about 1.07 times the maximum.
			float cameraZoomChange = (float)Math.Sqrt(Math.Abs(cameraZoomAfter - cameraZoomBefore));
			_zoomSoundInstance.Speed = Rules.ZoomClickSound.SpeedRange.Max * (float)Math.Pow(cameraZoomAfter, 0.1);
			_zoomSoundInstance.Volume = Mathx.Clamp01(Rules.ZoomClickSound.VolumeRange.Max * (cameraZoomChange / App.Clock.DeltaTime / Rules.MouseWheelZoomSpeed.Squared()) / _zoomSoundInstance.Speed);
		}

		protected override void Update(SceneRoot root)
		{
			_inputing = true;
			Vector2D locBefore = Node.Location;
			Direction rotBefore = Node.Rotation;

			TrackFocusedObjects();
			MatchTargetRotation();

			// Both deltas cover only focus tracking and rotation matching, not player input.
			_locDeltaFromFocusVelocity = Node.Location - locBefore;
			_rotDeltaFromFocusVelocity = rotBefore.AngleTo(Node.Rotation);
			_inputing = false;
		}

		Vector2D GetTotalPan()
		{
			Vector2D pan = Vector2D.Zero;

			// Pan due to the arrow keys
			if (Inputs.View.PanLeft)
				pan.X -= Settings.KeyboardPanSpeed * App.Clock.DeltaTime;
			if (Inputs.View.PanRight)
				pan.X += Settings.KeyboardPanSpeed * App.Clock.DeltaTime;
			if (Inputs.View.PanUp)
				pan.Y -= Settings.KeyboardPanSpeed * App.Clock.DeltaTime;
			if (Inputs.View.PanDown)
				pan.Y += Settings.KeyboardPanSpeed * App.Clock.DeltaTime;

			// Pan due to the mouse on the edge of the window
			/* We only do this if the app is focused, because some computers get bugged when alt-tabbing and the cursor is on an edge.
			 * Windows sends a stupid WM_MOUSEMOVE message on refocus and for some reason it's enough to mess up the camera for a while... */
			if (App.Window.IsFocused && !DisablePanByMouse)
			{
				// Each border within MousePanBorderThickness pixels adds a fixed step on its axis,
				// so a corner pans diagonally at full speed on both axes.
				if (Settings.EdgePanMode == EdgePanMode.EightWay)
				{
					if (App.Mouse.Location.X < Rules.MousePanBorderThickness)
						pan.X -= Settings.EdgePanSpeed * App.Clock.DeltaTime;
					if (App.Mouse.Location.X >= App.Window.Size.X - Rules.MousePanBorderThickness)
						pan.X += Settings.EdgePanSpeed * App.Clock.DeltaTime;
					if (App.Mouse.Location.Y < Rules.MousePanBorderThickness)
						pan.Y -= Settings.EdgePanSpeed * App.Clock.DeltaTime;
					if (App.Mouse.Location.Y >= App.Window.Size.Y - Rules.MousePanBorderThickness)
						pan.Y += Settings.EdgePanSpeed * App.Clock.DeltaTime;
				}
				else if (Settings.EdgePanMode == EdgePanMode.Analog)
				{
					IntRect inner = new IntRect(IntVector2D.Zero, App.Window.Size);
					// Only the outermost pixel ring triggers this pan, and it points from the
					// window center to the cursor at constant speed.
					if (!inner.Inflate(-1, -1).Contains(App.Mouse.Location))
					{
						Direction panDir = inner.IntCenter.DirectionTo(App.Mouse.Location);
						pan += Vector2D.FromAngle(panDir) * Settings.EdgePanSpeed * App.Clock.DeltaTime;
					}
				}
			}

			return pan;
		}

		static float GetTotalZoom()
		{
			float zoom = 0;

			if (Inputs.View.ZoomOut)
				zoom += App.Clock.DeltaTime;
			if (Inputs.View.ZoomIn)
				zoom -= App.Clock.DeltaTime;

			// Returns a multiplier of KeyboardZoomSpeed squared, raised to the seconds held.
			// Example: speed 2 and dt 0.5 zooming out gives 4^0.5 = 2, and both keys together give
			// 1.
			return (float)Math.Pow(Settings.KeyboardZoomSpeed.Squared(), zoom);
		}

		static Angle GetTotalRotation()
		{
			Angle rot = Angle.Zero;

			if (Inputs.View.RotateRight)
				rot += App.Clock.DeltaTime;
			if (Inputs.View.RotateLeft)
				rot -= App.Clock.DeltaTime;

			return rot * Settings.KeyboardRotSpeed;
		}

		void ApplyPan(Vector2D pan)
		{
			if (pan != Vector2D.Zero)
			{
				// Unfocus
				ClearFocus();

				// The pan is in the node's own frame, so converting it to the parent's frame makes
				// its direction follow the camera's rotation and its length follow the scale.
				pan = ParentNode.TransformVectorFrom(pan, Node);
				Node.Location += pan;
			}
		}

		void ApplyZoom(float zoom)
		{
			if (zoom != 1)
			{
				float target = Node.UniformScale;
				target *= zoom;
				target = target.Clamp(Rules.MinScale, Rules.MaxScale);
				Node.UniformScale = target;
				// Setting the target too stops the wheel easing from pulling the scale back.
				_targetScale = target;
			}
		}

		void ApplyRotation(Angle rot)
		{
			if (rot != Angle.Zero)
			{
				// Unfocus
				FocusTracksRotation = false;
				RotationTarget = null;

				Node.Rotation += rot;
				// The manual angle becomes the default, so MatchTargetRotation holds it instead of
				// easing back.
				DefaultRotation = Node.Rotation;
			}

			// reset rotation?
			if (Inputs.View.ResetRotation.WasPressed)
			{
				FocusTracksRotation = false;
				RotationTarget = null;
				// Only the default changes; MatchTargetRotation then turns the node back over the
				// following frames.
				DefaultRotation = Direction.Zero;
			}
		}

		void ZoomByMouseWheel()
		{
			float mouseWheel = (float)Inputs.View.WheelZoom;
			if (_targetScale != Node.UniformScale || mouseWheel != 0)
			{
				// Zooming at the cursor happens only when nothing is focused; otherwise the anchor
				// is the focus point under the offset.
				bool shouldZoomAtCursor = Inputs.WorldMouseInputEnabled && _focusedObjects.Count == 0 && Settings.MouseWheelZoomAtCursor;
				Vector2D origin = shouldZoomAtCursor ? _game.Viewport.TransformScreenPointToWorld(App.Mouse.Location) : Node.WorldLocation - FocusTargetOffset;

				// Only the wheel's sign is used, so one event of any size multiplies or divides
				// the target by MouseWheelZoomSpeed squared.
				_targetScale *= (float)Math.Pow(Settings.MouseWheelZoomSpeed.Squared(), -Math.Sign(mouseWheel));
				_targetScale = _targetScale.Clamp(Rules.MinScale, Rules.MaxScale);

				float curScale = Node.UniformScale;
				if (Single.IsNaN(curScale))
					throw new Exception("curScale is NaN.");
				// Each frame covers a fraction of the gap proportional to dt. Example: a factor
				// product of 2, dt 0.1 and a gap of 1 moves 0.2.
				Node.UniformScale = curScale.MoveToward(_targetScale, Rules.MouseWheelZoomSpeed * Settings.MouseWheelZoomSpeed.Squared() * App.Clock.DeltaTime * Math.Abs(curScale - _targetScale));

				Vector2D newOrigin = shouldZoomAtCursor ? _game.Viewport.TransformScreenPointToWorld(App.Mouse.Location) : Node.WorldLocation - FocusTargetOffset;

				// Shifting the node by how far the anchor's world point moved keeps that point
				// fixed on screen.
				Node.Location += origin - newOrigin;
			}
		}

		void FocusWithMiddleMouseButton()
		{
			if (Inputs.View.DragFocus.WasPressed)
			{
				_middleClickStartLoc = App.Mouse.Location;
			}
			else if (Inputs.View.DragFocus.WasReleased && !HasMiddleDragged())
			{
				// just focus
				// prefer focusing on ship!
				Ship shipUnderCursor = _game.PlayerInput.GetShipUnderCursor(null);
				if (shipUnderCursor != null)
				{
					Part partUnderCursor = shipUnderCursor.Parts.GetPartUnderWorldPoint(_game.WorldMouseLoc);
					// A click on a ship that is already focused exclusively narrows the focus to
					// the part under the cursor.
					if (partUnderCursor != null && IsFocusedOnLinkKey(shipUnderCursor, true))
						FocusOn(partUnderCursor, Inputs.Game.AppendSelection, true, Inputs.View.FocusCursorMode);
					else
						FocusOn(shipUnderCursor, Inputs.Game.AppendSelection, true, Inputs.View.FocusCursorMode);
				}
				else
				{
					// Empty space focuses a fixed world point, always replacing the focus.
					FocusOn(new FixedPointViewTarget(_game.Camera, _game.WorldMouseLoc, Direction.Zero), false, true);
				}

				_middleClickStartLoc = null;
			}
			else if (!Inputs.View.DragFocus)
			{
				_middleClickStartLoc = null;
			}
		}

		void PanByMouseDrag()
		{
			if (Inputs.View.DragFocus && HasMiddleDragged())
			{
				if (_lastWorldMouseLoc.HasValue)
				{
					ClearFocus();

					Vector2D curWorldMouseLoc = _game.Viewport.TransformScreenPointToWorld(App.Mouse.Location);
					Vector2D moveAmount = curWorldMouseLoc - _lastWorldMouseLoc.Value;
					// Moving opposite to the pointer's world motion keeps the grabbed point under
					// the cursor; the point is then re-read in the new transform.
					Node.Location -= moveAmount;
				}

				_lastWorldMouseLoc = _game.Viewport.TransformScreenPointToWorld(App.Mouse.Location);
			}
			else
			{
				_lastWorldMouseLoc = null;
			}
		}

		bool HasMiddleDragged()
		{
			if (!_middleClickStartLoc.HasValue)
				return false;

			float distSquared = _middleClickStartLoc.Value.DistanceSquaredTo(App.Mouse.Location);
			// The threshold is 4 UI-scaled pixels, compared squared; at UI scale 1.5 the mouse
			// must move more than 6 pixels.
			return distSquared > (4 * GuiRoot.GlobalUIScale).Squared();
		}

		void TrackFocusedObjects()
		{
			// Targets that no longer exist are dropped first, so the averages never include them.
			_focusedObjects.RemoveAll(s => !s.Exists);

			if (_focusedObjects.Count == 0)
				return;

			Vector2D posSum = Vector2D.Zero;
			Vector2D velSum = Vector2D.Zero;
			foreach (IViewTarget ship in _focusedObjects)
			{
				posSum += ship.WorldCenter;
				velSum += ship.LinearVelocity;
			}

			Vector2D posAvg = posSum / _focusedObjects.Count;
			Vector2D velAvg = velSum / _focusedObjects.Count;

			// Try to focus above the focused ships instead of on them
			posAvg += FocusTargetOffset;

			// Directly reconcile the X and Y positions with least overshoot
			Node.Location = new Vector2D(
				X: Node.Location.X.ReconcileToward(posAvg.X, velAvg.X * RootNode.Clock.DeltaTime),
				Y: Node.Location.Y.ReconcileToward(posAvg.Y, velAvg.Y * RootNode.Clock.DeltaTime));

			// Move toward the correct position (except for the overshooting part)
			float followFac = Mathx.SmoothDamp(App.Clock.DeltaTime, Rules.FollowFactor);
			// SmoothDamp then gives the fraction of the remaining distance to cover.
			float distanceToTravel = (posAvg - Node.Location).Magnitude * followFac;
			Node.Location = Node.Location.TranslateToward(posAvg, distanceToTravel);

			// Tracking needs no separate RotationTarget and a single shared key; otherwise it
			// stays off until a new focus request.
			if (FocusTracksRotation && RotationTarget == null && AreLinkKeysIdentical(_focusedObjects))
			{
				// Directly reconcile the rotation with least overshoot
				IViewTarget target = _focusedObjects[0];
				DefaultRotation = target.WorldRotation;
				Node.Rotation = Node.Rotation.ReconcileToward(DefaultRotation, target.AngularVelocity * RootNode.Clock.DeltaTime);
			}
			else
			{
				FocusTracksRotation = false;
			}
		}

		void MatchTargetRotation()
		{
			if (RotationTarget != null)
			{
				if (RotationTarget.Exists)
				{
					DefaultRotation = RotationTarget.WorldRotation;
					Node.Rotation = Node.Rotation.ReconcileToward(DefaultRotation, RotationTarget.AngularVelocity * RootNode.Clock.DeltaTime);
				}
				else
				{
					// A vanished target is released, and easing continues toward the last default.
					RotationTarget = null;
				}
			}

			float followFac = Mathx.SmoothDamp(App.Clock.DeltaTime, Rules.FollowFactor);

			// move toward follow target
			Angle distanceToTravel = Node.Rotation.AngularDistanceTo(DefaultRotation) * followFac;
			Node.Rotation = Node.Rotation.RotateToward(DefaultRotation, distanceToTravel);
		}

		void OnFocusedShipsAdded(object sender, DataRangeEventArgs e)
		{
			for (int i = 0; i < e.Count; i++)
			{
				// The added items sit at StartIndex onward.
				IViewTarget newlyAdded = _focusedObjects[i + e.StartIndex];
				newlyAdded.FocusCanceled += OnFocusTargetCanceled;

				Ship newlyAddedShip = newlyAdded as Ship;
				if (newlyAddedShip != null)
					newlyAddedShip.StructureContiguity.ShipSplit += OnFocusedShipSplit;
			}
		}

		void OnFocusedRangeRemoving(object sender, DataRangeEventArgs e)
		{
			for (int i = 0; i < e.Count; i++)
			{
				// This event fires before removal, so the leaving items can still be read here and
				// detached.
				IViewTarget newlyAdded = _focusedObjects[i + e.StartIndex];
				newlyAdded.FocusCanceled -= OnFocusTargetCanceled;

				Ship newlyAddedShip = newlyAdded as Ship;
				if (newlyAddedShip != null)
					newlyAddedShip.StructureContiguity.ShipSplit -= OnFocusedShipSplit;
			}
		}

		void OnFocusTargetCanceled(IViewTarget target)
		{
			_focusedObjects.Remove(target);
			FocusTracksRotation = false;
		}

		void OnRotationTargetCanceled(IViewTarget target)
		{
			RotationTarget = null;
		}

		void OnFocusedShipSplit(Ship originalShip, Ship newShip)
		{
			if (!originalShip.IsSignificant)
			{
				// Focus moves only when the original ship is insignificant and the new piece is
				// significant or heavier. Remove and Add fire the list events, so the handlers
				// move with it.
				if (newShip.IsSignificant || newShip.Parts.Mass > originalShip.Parts.Mass)
				{
					_focusedObjects.Remove(originalShip);
					_focusedObjects.Add(newShip);
				}
			}
		}

		static bool AreLinkKeysIdentical(IList<IViewTarget> viewTargets)
		{
			// An empty list gives false, so rotation tracking needs at least one target.
			if (viewTargets.Count == 0)
				return false;

			object firstLinkKey = viewTargets[0].FocusLinkKey;
			for (int i = 1; i < viewTargets.Count; i++)
			{
				if (viewTargets[i].FocusLinkKey != firstLinkKey)
					return false;
			}
			return true;
		}
	}
}
