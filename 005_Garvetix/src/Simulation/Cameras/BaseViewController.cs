/*
 * Runs a 2D camera as a scene component. It keeps the camera's location and zoom relative to an
 * optional frame of reference, and its rotation relative to a separate optional frame of rotation,
 * and writes each change into its scene node's world transform. Each frame, Update drops frames
 * that are gone or should break, follows the focused targets, and eases rotation and zoom toward
 * their target values. Writes this class makes to the node raise _isSettingNodeTransform so the
 * node-change handlers skip them; changes made to the node from elsewhere are turned back into
 * frame-relative values. When a ship splits, focus and frames may move to the new ship, and a
 * looping zoom click sound follows the zoom rate through UpdateZoomSound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Audio;
using Logging = Halfling.Logging;

namespace Garvetix.Simulation.Cameras
{
    internal partial class BaseViewController
        : SceneComponent
        , IDisposable
    {
        /// <summary>
        /// Raised with empty args whenever the focus set changes: from FocusOn, from ClearFocus
        /// only when something was focused, when targets leave the scene, and when focus moves to a
        /// split-off ship.
        /// </summary>
        public event EventHandler<EventArgs> FocusChanged;
        public event EventHandler<Halfling.Events.ValueChangedEventArgs<IFrameOfReference>> FrameOfReferenceChanged;
        public event EventHandler<Halfling.Events.ValueChangedEventArgs<IFrameOfRotation>> FrameOfRotationChanged;

        /// <summary>
        /// Supplies the world mouse location, the game and its viewport, and the zoom sound volume.
        /// </summary>
        protected readonly IViewControllerScene _scene;
        public CameraRules Rules { get; }
        public IFrameOfReference FrameOfReference { get; private set; }
        /// <summary>
        /// Camera location in frame-of-reference coordinates. The node's world location is that
        /// point taken through the frame, or the point itself when there is no frame.
        /// </summary>
        public Vector2 FRLocation 
        { 
            get => _frLocation;
            set 
            { 
                // Bounding runs before the comparison, so a value that bounds back onto the
                // current location changes nothing and leaves the node alone.
                value = BoundFRLocation(value);
                if (!value.Equals(ref _frLocation))
                {
                    _frLocation = value;

                    // Marks the node write as this class's own, so OnNodeWorldTransformChanged
                    // does not recompute _frLocation from it.
                    _isSettingNodeTransform = true;
                    if (FrameOfReference != null)
                        Node.WorldLocation = FrameOfReference.TransformPointToWorld(_frLocation);
                    else
                        Node.WorldLocation = _frLocation;
                    _isSettingNodeTransform = false;
                }
            } 
        }
        private Vector2 _frLocation;
        /// <summary>
        /// Camera location expressed in the frame's SelectionRectFrameOfReference, reached by
        /// taking FRLocation out to world space and back in. Without either frame it is FRLocation
        /// unchanged.
        /// </summary>
        public Vector2 SelectionRectFRLocation
        {
            get 
            {
                var frLoc = FRLocation;
                var frameOfRef = FrameOfReference;
                if (frameOfRef?.SelectionRectFrameOfReference != null)
                {
                    var worldLoc = frameOfRef.TransformPointToWorld(frLoc);
                    return frameOfRef.SelectionRectFrameOfReference.TransformPointFromWorld(worldLoc);
                }
                return frLoc;
            }
        }
        public Direction FrameOfReferenceRotation => FrameOfReference?.Rotation ?? Direction.Zero;
        public IFrameOfRotation FrameOfRotation { get; private set; }
        /// <summary>
        /// Rotation relative to FrameOfRotation, not FrameOfReference. The two frames are
        /// independent, so the camera can follow a ship's position without turning with it. World
        /// rotation = frame world rotation + FR rotation.
        /// </summary>
        public Direction FRRotation
        {
            get { return _frRotation; }
            set 
            {
                if (!value.Equals(_frRotation))
                {
                    _frRotation = value;

                    _isSettingNodeTransform = true;
                    if (FrameOfRotation != null)
                        Node.WorldRotation = FrameOfRotation.WorldRotation + _frRotation;
                    else
                        Node.WorldRotation = _frRotation;
                    _isSettingNodeTransform = false;
                }
            }
        }
        /// <summary>
        /// Rotation that TrackTargetRotation eases FRRotation toward on every Update.
        /// </summary>
        public Direction FRTargetRotation { get; set; }
        private Direction _frRotation;

        /// <summary>
        /// Zoom relative to the frame of reference. NaN is rejected before it can reach the node's
        /// world scale.
        /// </summary>
        public float FRZoomScale
        {
            get { return _frZoomScale; }
            set
            {
                if (float.IsNaN(value))
                    throw new ArgumentException("Setting FRZoomScale to NaN.");

                if (!value.Equals(_frZoomScale))
                {
                    _frZoomScale = value;

                    _isSettingNodeTransform = true;
                    if (FrameOfReference != null)
                        Node.WorldUniformScale = FrameOfReference.TransformScaleToWorld(_frZoomScale);
                    else
                        Node.WorldUniformScale = _frZoomScale;
                    _isSettingNodeTransform = false;
                }
            }
        }
        /// <summary>
        /// Zoom that TrackTargetZoom eases FRZoomScale toward. It is also reset to the current zoom
        /// when the node's local transform is changed from outside.
        /// </summary>
        public float FRTargetZoomScale
        {
            get { return p_frTargetZoomScale; }
            set
            {
                if (float.IsNaN(value))
                    throw new ArgumentException("Setting FRZoomScale to NaN.");

                p_frTargetZoomScale = value;
            }
        }
        /// <summary>
        /// Both zoom values start at 1, and OnComponentActivated overwrites them from the node.
        /// </summary>
        private float _frZoomScale = 1.0f;
        private float p_frTargetZoomScale = 1.0f;

        /// <summary>
        /// Recomputed from the scene's world mouse location on every read, so it follows the
        /// current frame.
        /// </summary>
        public Vector2 FRMouseLoc => TransformWorldPointToFrame(_scene.WorldMouseLoc);

        /// <summary>
        /// Both the scene and the rules are required; null throws at once.
        /// </summary>
        public BaseViewController(IViewControllerScene scene, CameraRules rules)
        {
            if (scene == null)
                throw new ArgumentNullException(nameof(scene));
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));
            _scene = scene;
            Rules = rules;

            UpdateBucket = 11;
        }

        /// <summary>
        /// Stops the looping zoom sound if one is playing; with none, the null-conditional call
        /// does nothing.
        /// </summary>
        public virtual void Dispose()
        {
            _zoomSoundInstance?.Stop();
            _zoomSoundInstance = null;
        }

        /// <summary>
        /// Moves the WorldTransformChanged subscription, and for ships the ShipSplit subscription,
        /// from the old frame to the new one. It records the new frame's significance for Update's
        /// loss-of-significance check. Passing the current frame does nothing, and
        /// FrameOfReferenceChanged is raised only after all state is updated.
        /// </summary>
        public void SetFrameOfReference(IFrameOfReference frameOfReference, bool keepWorldLocation = true)
        {
            if (frameOfReference != FrameOfReference)
            {
                var oldFrameOfReference = this.FrameOfReference;
                if (FrameOfReference != null)
                {
                    FrameOfReference.WorldTransformChanged -= OnFrameWorldTransformChanged;
                    if (FrameOfReference is Ship oldShip)
                        oldShip.StructureContiguity.ShipSplit -= OnFrameOfReferenceShipSplit;
                }

                FrameOfReference = frameOfReference;

                if (FrameOfReference != null)
                {
                    _frameOfReferenceWasSignificant = FrameOfReference.IsSignificant;
                    FrameOfReference.WorldTransformChanged += OnFrameWorldTransformChanged;
                    if (FrameOfReference is Ship newShip)
                        newShip.StructureContiguity.ShipSplit += OnFrameOfReferenceShipSplit;
                }

                // keepWorldLocation keeps the camera still on screen by re-deriving the
                // frame-relative values. Otherwise the frame-relative values are kept and the node
                // moves: with FR location (10,0) on a ship and a switch to null, the node jumps to
                // world (10,0).
                if (keepWorldLocation)
                {
                    // Writes the fields directly rather than through the properties, so the node
                    // is not rewritten and BoundFRLocation is not applied.
                    _frLocation = TransformWorldPointToFrame(Node.WorldLocation);
                    _frZoomScale = TransformWorldScaleToFrame(Node.WorldUniformScale);
                }
                else
                {
                    _isSettingNodeTransform = true;
                    Node.WorldLocation = TransformFramePointToWorld(_frLocation);
                    Node.WorldUniformScale = TransformFrameScaleToWorld(_frZoomScale);
                    _isSettingNodeTransform = false;
                }

                FrameOfReferenceChanged?.Invoke(this, new Halfling.Events.ValueChangedEventArgs<IFrameOfReference>(oldFrameOfReference, FrameOfReference));
            }
        }
        /// <summary>
        /// Works like SetFrameOfReference for rotation. resetTargetRotation sets the target
        /// rotation to zero instead of carrying it over.
        /// </summary>
        public void SetFrameOfRotation(IFrameOfRotation frameOfRotation, bool keepWorldRotation = true, bool resetTargetRotation = false)
        {
            if (frameOfRotation != FrameOfRotation)
            {
                // The target rotation is captured in world terms before the frame changes so it
                // can be re-expressed in the new frame. With the old frame at 90 and a target of
                // 10, this is 100; against a new frame at 30 it becomes 70.
                var oldTargetRot = TransformFrameDirectionToWorld(FRTargetRotation);
                var oldFrameOfRotation = this.FrameOfRotation;
                if (FrameOfRotation != null)
                {
                    FrameOfRotation.WorldRotationChanged -= OnFrameWorldRotationChanged;
                    if (FrameOfRotation is Ship oldShip)
                        oldShip.StructureContiguity.ShipSplit -= OnFrameOfRotationShipSplit;
                }

                FrameOfRotation = frameOfRotation;

                if (FrameOfRotation != null)
                {
                    _frameOfRotationWasSignificant = FrameOfRotation.IsSignificant;
                    FrameOfRotation.WorldRotationChanged += OnFrameWorldRotationChanged;
                    if (FrameOfRotation is Ship newShip)
                        newShip.StructureContiguity.ShipSplit += OnFrameOfRotationShipSplit;
                }

                if (keepWorldRotation)
                {
                    _frRotation = TransformWorldDirectionToFrame(Node.WorldRotation);
                    FRTargetRotation = resetTargetRotation ? Direction.Zero : TransformWorldDirectionToFrame(oldTargetRot);
                }
                else
                {
                    _isSettingNodeTransform = true;
                    Node.WorldRotation = TransformFrameDirectionToWorld(_frRotation);
                    _isSettingNodeTransform = false;
                    if (resetTargetRotation)
                        FRTargetRotation = Direction.Zero;
                }

                FrameOfRotationChanged?.Invoke(this, new Halfling.Events.ValueChangedEventArgs<IFrameOfRotation>(oldFrameOfRotation, FrameOfRotation));
            }
        }

        /// <summary>
        /// Adds every target that is in the scene and not already focused; ships are also
        /// subscribed for splits. Unlike the single-target overload, it can only clear frames,
        /// never set them, and it always turns off cancel-on-arrival. FocusChanged is raised even
        /// when nothing was added.
        /// </summary>
        public void FocusOn(IEnumerable<IFocusTarget> targets, bool append = false, bool playSound = false, bool clearFrameOfReference = false, bool clearFrameOfRotation = false)
        {
            if (targets == null)
                throw new ArgumentNullException(nameof(targets));

            if (!append)
                ClearFocus(false);

            foreach (var target in targets)
            {
                if (!_focusTargets.ContainsKey(target)
                 && target.ExistsInScene(RootNode))
                {
                    // The value stored is the target's significance at the moment it is added.
                    _focusTargets.Add(target, target.IsSignificant);
                    if (target is Ship newShip)
                        newShip.StructureContiguity.ShipSplit += OnFocusedShipSplit;
                }
            }

            if (clearFrameOfReference)
                SetFrameOfReference(null);
            if (clearFrameOfRotation)
                SetFrameOfRotation(null);

            if (playSound)
                Halfling.App.Audio.Play(GameApp.Rules.Simulation.SimGui.ShipFocusSound, AudioGroups.Interface);

            _cancelOnArrival = false;

            FocusChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Focuses one target. If the target is not in the scene, it returns before touching the
        /// existing focus. With setFrameOfReference or setFrameOfRotation, the target must also
        /// implement that frame interface, or the cast throws.
        /// </summary>
        public void FocusOn(IFocusTarget target, bool append = false, bool playSound = false, 
            bool cancelOnArrival = false, bool setFrameOfReference = false, 
            bool setFrameOfRotation = false, bool zeroFRRotation = false,
            bool clearFrameOfReference = false, bool clearFrameOfRotation = false)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            if (!target.ExistsInScene(RootNode))
                return;

            if (!append)
                ClearFocus(false);

            if (!_focusTargets.ContainsKey(target))
            {
                _focusTargets.Add(target, target.IsSignificant);
                if (target is Ship newShip)
                    newShip.StructureContiguity.ShipSplit += OnFocusedShipSplit;
            }

            if (setFrameOfReference)
            {
                var frameOfRef = (IFrameOfReference)target;
                SetFrameOfReference(frameOfRef);
            }
            else if (clearFrameOfReference)
            {
                SetFrameOfReference(null);
            }

            if (setFrameOfRotation)
            {
                var frameOfRot = (IFrameOfRotation)target;
                // Keeps the on-screen rotation and zeroes the target rotation, so the view does
                // not jump. zeroFRRotation then aims the target at the frame's own FRZeroRotation,
                // and the camera eases there.
                SetFrameOfRotation(frameOfRot, true, true);
                if (zeroFRRotation)
                    FRTargetRotation = frameOfRot.FRZeroRotation;
            }
            else if (clearFrameOfRotation)
            {
                SetFrameOfRotation(null);
            }

            if (playSound)
                Halfling.App.Audio.Play(GameApp.Rules.Simulation.SimGui.ShipFocusSound, AudioGroups.Interface);

            // TrackFocusTargets reads this to end the focus once the camera reaches the target.
            _cancelOnArrival = cancelOnArrival;

            FocusChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Unsubscribes every focused ship from splits before clearing. The optional frame clearing
        /// uses the defaults, which keep the camera's world location and rotation.
        /// </summary>
        public void ClearFocus(bool clearFramesOfReferenceAndRotation = false)
        {
            if (_focusTargets.Count > 0)
            {
                foreach (var target in _focusTargets.Keys)
                {
                    if (target is Ship newShip)
                        newShip.StructureContiguity.ShipSplit -= OnFocusedShipSplit;
                }
                _focusTargets.Clear();
                _cancelOnArrival = false;
                FocusChanged?.Invoke(this, EventArgs.Empty);
            }

            if (clearFramesOfReferenceAndRotation)
            {
                SetFrameOfReference(null);
                SetFrameOfRotation(null);
            }
        }

        /// <summary>
        /// With only, the target must be the sole focus target.
        /// </summary>
        public bool IsFocusedOn(IFocusTarget target, bool only)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            if (only)
                return _focusTargets.Count == 1 && _focusTargets.Keys.Contains(target);
            else
                return _focusTargets.Keys.Contains(target);
        }
        /// <summary>
        /// A target matches if it is the ship itself or a Part whose Ship is that ship. With only,
        /// every focus target must match; otherwise one is enough. No focus gives false either way.
        /// </summary>
        public bool IsFocusedOnShipOrParts(Ship ship, bool only)
        {
            if (_focusTargets.Count == 0)
                return false;

            if (only)
            {
                foreach (var target in _focusTargets.Keys)
                {
                    if (target != ship)
                    {
                        if (!(target is Part part) || part.Ship != ship)
                            return false;
                    }
                }
                return true;
            }
            else
            {
                foreach (var target in _focusTargets.Keys)
                {
                    if (target == ship || (target is Part part && part.Ship == ship))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Checks that every given target is focused. With only, the counts must also be equal. An
        /// empty collection without only gives true.
        /// </summary>
        public bool IsFocusedOn(ICollection<IFocusTarget> targets, bool only)
        {
            if (targets == null)
                throw new ArgumentNullException(nameof(targets));

            if (only && _focusTargets.Count != targets.Count)
                return false;

            foreach (var target in targets)
            {
                if (!_focusTargets.ContainsKey(target))
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Each transform pair goes through FrameOfReference and is the identity when there is no
        /// frame. Points, offsets, shapes and scales use the frame of reference; directions use the
        /// frame of rotation.
        /// </summary>
        public Vector2 TransformWorldPointToFrame(Vector2 point)
        {
            if (FrameOfReference != null)
                return FrameOfReference.TransformPointFromWorld(point);
            return point;
        }
        public Vector2 TransformFramePointToWorld(Vector2 point)
        {
            if (FrameOfReference != null)
                return FrameOfReference.TransformPointToWorld(point);
            return point;
        }
        public Vector2 TransformWorldOffsetToFrame(Vector2 offset)
        {
            if (FrameOfReference != null)
                return FrameOfReference.TransformOffsetFromWorld(offset);
            return offset;
        }
        public Vector2 TransformFrameOffsetToWorld(Vector2 offset)
        {
            if (FrameOfReference != null)
                return FrameOfReference.TransformOffsetToWorld(offset);
            return offset;
        }
        public T TransformWorldShapeToFrame<T>(T shape) where T : struct, IShape
        {
            if (FrameOfReference != null)
                return FrameOfReference.TransformShapeFromWorld<T>(shape);
            return shape;
        }
        public IShape TransformWorldShapeToFrame(IShape shape)
        {
            if (FrameOfReference != null)
                return FrameOfReference.TransformShapeFromWorld(shape);
            return shape;
        }
        public T TransformFrameShapeToWorld<T>(T shape) where T : struct, IShape
        {
            if (FrameOfReference != null)
                return FrameOfReference.TransformShapeToWorld<T>(shape);
            return shape;
        }
        public IShape TransformFrameShapeToWorld(IShape shape)
        {
            if (FrameOfReference != null)
                return FrameOfReference.TransformShapeToWorld(shape);
            return shape;
        }
        /// <summary>
        /// Inverse of TransformFrameDirectionToWorld: with the frame at 30, world 100 gives 70.
        /// </summary>
        public Direction TransformWorldDirectionToFrame(Direction d)
        {
            if (FrameOfRotation != null)
                return (d - (Angle) FrameOfRotation.WorldRotation);
            return d;
        }
        public Direction TransformFrameDirectionToWorld(Direction d)
        {
            if (FrameOfRotation != null)
                return FrameOfRotation.WorldRotation + d;
            return d;
        }
        public float TransformWorldScaleToFrame(float zoomScale)
        {
            if (FrameOfReference != null)
                return FrameOfReference.TransformScaleFromWorld(zoomScale);
            return zoomScale;
        }
        public float TransformFrameScaleToWorld(float zoomScale)
        {
            if (FrameOfReference != null)
                return FrameOfReference.TransformScaleToWorld(zoomScale);
            return zoomScale;
        }

        /// <summary>
        /// Nothing happens unless the looping sound is playing. While the director's top state is
        /// not the game scene, the sound is silenced by zeroing its speed and volume.
        /// </summary>
        public void UpdateZoomSound()
        {
            if (_zoomSoundInstance == null || _zoomSoundInstance.IsStopped)
                return;
            
            var peekState = Halfling.App.Director.PeekState();
            var scene = _scene.Game;
            if (peekState != scene)
            {
                _zoomSoundInstance.Speed = 0;
                _zoomSoundInstance.Volume = 0;
            }
            else
            {
                var curZoom = FRZoomScale;
                // Square root of the zoom change since the last call: a change from 1.00 to 1.04
                // gives 0.2.
                var zoomDelta = Mathx.Sqrt(Mathx.Abs(curZoom - _prevZoomForZoomSound));
                
                // Pitch rises slowly with zoom: at zoom 1 the speed is the rules' maximum, because
                // 1 to the power 0.1 is 1.
                _zoomSoundInstance.Speed = Rules.ZoomClickSound.SpeedRange.Max * Mathx.Pow(curZoom, 0.1f);              
                try
                {
                    // Volume scales with zoom change per second against the squared wheel zoom
                    // speed. It is divided by the sound speed, clamped to 0..1, then scaled by the
                    // scene's zoom volume. If anything throws, the inputs are logged and the
                    // exception is rethrown.
                    _zoomSoundInstance.Volume = _scene.ZoomSoundVolume * Mathx.Clamp01(Rules.ZoomClickSound.VolumeRange.Max * (zoomDelta / App.Clock.DeltaTime / Rules.MouseWheelZoomSpeed.Squared()) / _zoomSoundInstance.Speed);
                }
                catch
                {
                    Logging.Logger.Log($"_scene.ZoomSoundVolume: {_scene.ZoomSoundVolume}");
                    Logging.Logger.Log($"zoomDelta: {zoomDelta}");
                    Logging.Logger.Log($"curZoom: {curZoom}");
                    Logging.Logger.Log($"_prevZoomForZoomSound: {_prevZoomForZoomSound}");
                    Logging.Logger.Log($"DeltaTime: {App.Clock.DeltaTime}");
                    Logging.Logger.Log($"Speed: {_zoomSoundInstance.Speed}");
                    throw;
                }
            }

            // Updated in both branches, so zoom changes made while another state is on top do not
            // build up into a burst of sound on return.
            _prevZoomForZoomSound = FRZoomScale;
        }

        /// <returns>If zoom is allowed</returns>
        public bool ZoomOutToFit(Vector2 size, bool instant = false)
        {
            // Divides the view size by the node scale to get the view size at scale 1. Each axis
            // ratio is the scale that fits size on that axis; the larger one fits both. For a
            // 200x100 view at scale 2 and a size of 300x100, the ratios are X 3 and Y 2, giving 3.
            var worldView = _scene.Game.Gui.GetWorldViewRect(_scene.Viewport);
            var worldScale = Mathx.Max(size.Y / (worldView.Size.Y / Node.WorldUniformScale), size.X / (worldView.Size.X / Node.WorldUniformScale));
            var frScale = TransformWorldScaleToFrame(worldScale);
            // Only raises the target zoom scale; the result is clamped to the rules' range. true
            // means the target was changed, even if clamping left it where it was. instant skips
            // the easing.
            if (frScale > FRTargetZoomScale)
            {
                FRTargetZoomScale = Mathx.Clamp(frScale, Rules.MinScale, Rules.MaxScale);
                if (instant)
                    FRZoomScale = FRTargetZoomScale;
                return true;
            }
            return false;
        }
        /// <returns>If zoom is allowed</returns>
        public bool ZoomInToFit(Vector2 size, bool instant = false)
        {
            var worldView = _scene.Game.Gui.GetWorldViewRect(_scene.Viewport);
            var worldScale = Mathx.Max(size.Y / (worldView.Size.Y / Node.WorldUniformScale), size.X / (worldView.Size.X / Node.WorldUniformScale));
            var frScale = TransformWorldScaleToFrame(worldScale);
            // Only lowers the target zoom scale, with the same clamping and instant handling as
            // ZoomOutToFit.
            if (frScale < FRTargetZoomScale)
            {
                FRTargetZoomScale = Mathx.Clamp(frScale, Rules.MinScale, Rules.MaxScale);
                if (instant)
                    FRZoomScale = FRTargetZoomScale;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Always sets the clamped fitting scale as the target, whether that is higher or lower.
        /// </summary>
        public void ZoomToFit(Vector2 size, bool instant = false)
        {
            var worldView = _scene.Game.Gui.GetWorldViewRect(_scene.Viewport);
            var worldScale = Mathx.Max(size.Y / (worldView.Size.Y / Node.WorldUniformScale), size.X / (worldView.Size.X / Node.WorldUniformScale));
            var frScale = TransformWorldScaleToFrame(worldScale);
            FRTargetZoomScale = Mathx.Clamp(frScale, Rules.MinScale, Rules.MaxScale);
            if (instant)
                FRZoomScale = FRTargetZoomScale;
        }

        /// <summary>
        /// Frames are checked first, so focus tracking and zoom in the same update work in the
        /// frame that survives. A frame that leaves the scene is always dropped. A subclass may
        /// forbid the other breaks, which apply when the frame was significant when set and no
        /// longer is, or when the frame asks to cancel. Dropping keeps the world transform, so the
        /// view does not jump.
        /// </summary>
        protected override void Update(SceneRoot root)
        {
            if (FrameOfReference != null)
            {
                if (!FrameOfReference.ExistsInScene(RootNode))
                {
                    SetFrameOfReference(null);
                }
                else if (AllowBreakFrameOfReference())
                {
                    if (_frameOfReferenceWasSignificant && !FrameOfReference.IsSignificant)
                        SetFrameOfReference(null);
                    else if (FrameOfReference.ShouldCancel(this))
                        SetFrameOfReference(null);
                }
            }

            if (FrameOfRotation != null)
            {
                if (!FrameOfRotation.ExistsInScene(RootNode))
                {
                    SetFrameOfRotation(null);
                }
                else if (AllowBreakFrameOfRotation())
                {
                    if (_frameOfRotationWasSignificant && !FrameOfRotation.IsSignificant)
                        SetFrameOfRotation(null);
                    else if (FrameOfRotation.ShouldCancel(this))
                        SetFrameOfRotation(null);
                }
            }

            TrackFocusTargets();

            TrackTargetRotation();
            TrackTargetZoom();
        }

        /// <summary>
        /// Moves the camera toward the middle of the focus targets (plus
        /// <see cref="GetFocusTargetWorldOffset"/>): first by as much as the targets moved this
        /// frame relative to the frame of reference, so a moving target does not pull away, then
        /// over part of the rest, eased by the rules' follow factor. Targets that left the scene
        /// are dropped; a focus made to cancel on arrival ends once the camera is there.
        /// </summary>
        private void TrackFocusTargets()
        {
            if (_focusTargets.Count == 0)
                return;

            // Copied to a list first, because removing from the dictionary while enumerating its
            // keys would throw.
            var gone = _focusTargets.Keys.Where(t => !t.ExistsInScene(RootNode)).ToList();
            foreach (var target in gone)
            {
                _focusTargets.Remove(target);
                if (target is Ship ship)
                    ship.StructureContiguity.ShipSplit -= OnFocusedShipSplit;
            }
            if (gone.Count > 0)
                FocusChanged?.Invoke(this, EventArgs.Empty);
            if (_focusTargets.Count == 0)
                return;

            Vector2 posSum = Vector2.Zero;
            Vector2 velSum = Vector2.Zero;
            foreach (var target in _focusTargets.Keys)
            {
                posSum += target.WorldCenter;
                velSum += target.WorldVelocity;
            }
            // Averages position and velocity over the focus targets, then adds the subclass offset
            // to the averaged position.
            Vector2 worldTarget = posSum / _focusTargets.Count + GetFocusTargetWorldOffset();
            Vector2 worldVelocity = velSum / _focusTargets.Count;
            // Only motion relative to the frame counts, since the frame already carries the camera
            // along.
            if (FrameOfReference != null)
                worldVelocity -= FrameOfReference.GetVelocityAtWorldPoint(worldTarget);

            Vector2 frTarget = TransformWorldPointToFrame(worldTarget);
            Vector2 frStep = TransformWorldOffsetToFrame(worldVelocity) * (float)RootNode.Clock.DeltaTime;
            Vector2 loc = FRLocation;
            loc = new Vector2(
                Mathx.ReconcileToward(loc.X, frTarget.X, frStep.X),
                Mathx.ReconcileToward(loc.Y, frTarget.Y, frStep.Y));

            float followFac = Mathx.SmoothDamp(App.Clock.DeltaTime, Rules.FollowFactor);
            float distance = loc.DistanceTo(frTarget);
            if (distance > 0)
                loc = loc.TranslateToward(frTarget, distance * followFac);
            // Goes through the property, so BoundFRLocation is applied and the node is moved.
            FRLocation = loc;

            // Arrived once the rest is under one unit of the frame at the current zoom.
            if (_cancelOnArrival && FRLocation.DistanceTo(frTarget) <= FRZoomScale)
                ClearFocus();
        }

        /// <summary>
        /// Eases <see cref="FRZoomScale"/> toward <see cref="FRTargetZoomScale"/> by the rules'
        /// follow factor, moving the camera so that the world point at
        /// <see cref="GetWorldZoomLocation"/> stays where it is on screen.
        /// </summary>
        private void TrackTargetZoom()
        {
            float cur = FRZoomScale;
            float target = FRTargetZoomScale;
            // Nothing to do once the zoom has reached its target exactly; the snap below makes
            // sure this is eventually true.
            if (cur.Equals(target))
                return;

            // Taken before the zoom changes, so the point is measured in the old view.
            Vector2 frOrigin = TransformWorldPointToFrame(GetWorldZoomLocation());
            float followFac = Mathx.SmoothDamp(App.Clock.DeltaTime, Rules.FollowFactor);
            float next = cur + (target - cur) * followFac;
            // Close enough counts as there, so the easing ends.
            if (MathF.Abs(next - target) <= MathF.Abs(target) * 1e-4f)
                next = target;

            FRZoomScale = next;
            // Scales the camera's offset from the origin by the zoom ratio. With the origin at
            // (0,0), location (10,0) and zoom going from 1 to 2, the location becomes (20,0). With
            // the default origin the offset is zero, so the camera stays put.
            FRLocation = frOrigin + (FRLocation - frOrigin) * (next / cur);
        }

        /// <summary>
        /// The world point a zoom keeps in place on screen: the middle of the view by default.
        /// </summary>
        protected virtual Vector2 GetWorldZoomLocation()
        {
            return Node.WorldLocation;
        }

        /// <summary>
        /// Subclasses return false to keep a frame that lost significance or asked to cancel. A
        /// frame that left the scene is dropped regardless.
        /// </summary>
        protected virtual bool AllowBreakFrameOfReference()
        {
            return true;
        }
        protected virtual bool AllowBreakFrameOfRotation()
        {
            return true;
        }
        /// <summary>
        /// Each update turns by fraction t of the remaining angle toward the target. The FRRotation
        /// setter skips the node write once nothing changes.
        /// </summary>
        private void TrackTargetRotation()
        {
            float t = Mathx.SmoothDamp(App.Clock.DeltaTime, Rules.FollowFactor);            
            Angle da = FRRotation.AngularDistanceTo(FRTargetRotation) * t;
            FRRotation = FRRotation.RotateToward(FRTargetRotation, da);  
        }

        protected override void OnComponentActivated()
        {
            // Reads the node's local uniform scale and starts the target zoom equal to it, so no
            // zoom easing runs on activation.
            this._frZoomScale = TransformWorldScaleToFrame(Node.UniformScale);
            this.FRTargetZoomScale = _frZoomScale;

            // The zoom sound exists only when a game is present; deactivation checks the same
            // condition before stopping it.
            if (_scene.Game != null)
            {
                _zoomSoundInstance = App.Audio.Play(Rules.ZoomClickSound.Sound, AudioGroups.Interface,
                    0, Rules.ZoomClickSound.SpeedRange.Max, true);
                _prevZoomForZoomSound = _frZoomScale;
            }

            Node.LocalTransformChanged += OnNodeLocalTransformChanged;
            Node.WorldTransformChanged += OnNodeWorldTransformChanged;

            // Synchronises the frame-relative fields with the node's current world transform.
            OnNodeWorldTransformChanged(null, null);
        }
        protected override void OnComponentDeactivated()
        {
            if (_scene.Game != null)
            {
                _zoomSoundInstance.Stop();
                _zoomSoundInstance = null;
            }

            Node.LocalTransformChanged -= OnNodeLocalTransformChanged;
            Node.WorldTransformChanged -= OnNodeWorldTransformChanged;
        }
        /// <summary>
        /// A local transform change from outside sets the target zoom to the current zoom, so
        /// easing does not pull the zoom back.
        /// </summary>
        private void OnNodeLocalTransformChanged(object sender, EventArgs e)
        {
            if (!_isSettingNodeTransform)
                this.FRTargetZoomScale = this.FRZoomScale;
        }
        /// <summary>
        /// A world transform change from outside is converted back into frame-relative location,
        /// rotation and zoom, which keeps the fields and the node in agreement.
        /// </summary>
        private void OnNodeWorldTransformChanged(object sender, EventArgs e)
        {
            if (!_isSettingNodeTransform)
            {
                _frLocation = TransformWorldPointToFrame(Node.WorldLocation);
                _frRotation = TransformWorldDirectionToFrame(Node.WorldRotation);
                _frZoomScale = TransformWorldScaleToFrame(Node.WorldUniformScale);
            }
        }
        /// <summary>
        /// The frame moved, so the node is placed at the same frame-relative location and scale;
        /// this carries the camera along with the frame. On failure the frame's transform is logged
        /// and the exception is rethrown.
        /// </summary>
        private void OnFrameWorldTransformChanged(object sender, EventArgs e)
        {
            _isSettingNodeTransform = true;
            try
            {
                Node.WorldLocation = TransformFramePointToWorld(_frLocation);
                Node.WorldUniformScale = TransformFrameScaleToWorld(_frZoomScale);
            }
            catch
            {
                Logging.Logger.Log("_frLocation: " + _frLocation.ToString());
                Logging.Logger.Log("_frZoomScale: " + _frZoomScale.ToString());
                Logging.Logger.Log("FrameOfReference: " + FrameOfReference?.ToString());
                Logging.Logger.Log("FrameOfReference Type: " + FrameOfReference?.GetType());
                if (FrameOfReference is SceneNode frameOfRefSceneNode)
                {
                    Logging.Logger.Log("FrameOfReference.Location: " + frameOfRefSceneNode.Location.ToString());
                    Logging.Logger.Log("FrameOfReference.WorldLocation: " + frameOfRefSceneNode.WorldLocation.ToString());
                    Logging.Logger.Log("FrameOfReference.Rotation: " + frameOfRefSceneNode.Rotation.ToString());
                    Logging.Logger.Log("FrameOfReference.WorldRotation: " + frameOfRefSceneNode.WorldRotation.ToString());
                    Logging.Logger.Log("FrameOfReference.Scale: " + frameOfRefSceneNode.Scale.ToString());
                    Logging.Logger.Log("FrameOfReference.WorldScale: " + frameOfRefSceneNode.WorldScale.ToString());
                }
                throw;
            }

            _isSettingNodeTransform = false;
        }
        /// <summary>
        /// Same as above for rotation: the node turns with the frame of rotation.
        /// </summary>
        private void OnFrameWorldRotationChanged(object sender, EventArgs e)
        {
            _isSettingNodeTransform = true;
            Node.WorldRotation = TransformFrameDirectionToWorld(_frRotation);
            _isSettingNodeTransform = false;
        }
        /// <summary>
        /// The frame moves to the split-off ship only under ShouldTransferFocus.
        /// </summary>
        private void OnFrameOfReferenceShipSplit(Ship oldShip, Ship newShip)
        {
            if (ShouldTransferFocus(oldShip, newShip))
                SetFrameOfReference(newShip);
        }
        private void OnFrameOfRotationShipSplit(Ship oldShip, Ship newShip)
        {
            if (ShouldTransferFocus(oldShip, newShip))
                SetFrameOfRotation(newShip);
        }
        /// <summary>
        /// Swaps the old ship for the new one in the focus set, moves the split subscription
        /// across, and announces the change.
        /// </summary>
        private void OnFocusedShipSplit(Ship oldShip, Ship newShip)
        {
            if (ShouldTransferFocus(oldShip, newShip))
            {
                _focusTargets.Remove(oldShip);
                oldShip.StructureContiguity.ShipSplit -= OnFocusedShipSplit;
                _focusTargets.Add(newShip, newShip.IsSignificant);
                newShip.StructureContiguity.ShipSplit += OnFocusedShipSplit;

                FocusChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Focus moves only when the old ship is no longer significant, and then only if the new
        /// ship is significant or heavier. With old mass 50 and new mass 80 it moves; with new mass
        /// 30 it stays.
        /// </summary>
        private static bool ShouldTransferFocus(Ship oldShip, Ship newShip)
        {
            return !oldShip.IsSignificant
                && (newShip.IsSignificant || newShip.Parts.Mass > oldShip.Parts.Mass);
        }
        /// <summary>
        /// Subclass hook: a world offset added to the averaged target position in
        /// TrackFocusTargets.
        /// </summary>
        protected virtual Vector2 GetFocusTargetWorldOffset()
        {
            return Vector2.Zero;
        }
        /// <summary>
        /// Subclass hook: applied only in the FRLocation setter, not where _frLocation is written
        /// directly.
        /// </summary>
        protected virtual Vector2 BoundFRLocation(Vector2 frLoc)
        {
            return frLoc;
        }

        /// <summary>
        /// A live view of the focus keys; it changes as the focus changes.
        /// </summary>
        public Dictionary<IFocusTarget, bool>.KeyCollection FocusTargets => _focusTargets.Keys;
        private readonly Dictionary<IFocusTarget, bool> _focusTargets = new Dictionary<IFocusTarget, bool>();

        /// <summary>
        /// Significance of each frame when it was set, compared in Update to detect loss of
        /// significance.
        /// </summary>
        private bool _frameOfReferenceWasSignificant;
        private bool _frameOfRotationWasSignificant;
        private bool _cancelOnArrival;
        private SoundInstance _zoomSoundInstance;
        /// <summary>
        /// FR zoom at the last UpdateZoomSound call, from which the zoom rate is taken.
        /// </summary>
        private float _prevZoomForZoomSound;
        /// <summary>
        /// True only while this class writes the node transform, so the node-change handlers skip
        /// their own echo.
        /// </summary>
        private bool _isSettingNodeTransform;
       
    }
}
