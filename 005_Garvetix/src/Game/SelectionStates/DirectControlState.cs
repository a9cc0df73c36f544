/*
 * Drives the player's single selected ship from held keys and the mouse while this selection state
 * is active. Selecting hooks four handlers. On each fixed tick OnFixedUpdate builds a
 * DirectControlCommand from the movement flags, desired rotation, cursor aim, fire buttons,
 * selected weapon parts and a ship target, and queues it through the net manager only when it
 * differs from the standing one. Before camera input, OnUpdateCamera moves a FocusNode that leads
 * the ship toward the smoothed cursor. Input locks or releases a hard target, which overrides the
 * soft target nearest the cursor until culled. Deselecting unhooks the handlers, clears this
 * state's fields, refocuses on the ship and asks to clear the local player's direct control
 * commands.
 */
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Scene2D;
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Multiplayer.MPInputs;
using Halfling.Network;
using Halfling.Pooling;

namespace Garvetix.Game.SelectionStates {
    partial class DirectControlState : BaseSelectionState {
        
        /// <summary>
        /// Scene node the camera follows instead of the ship itself, so the view can sit ahead of
        /// it; OnUpdateCamera sets its location and rotation. Every significance and existence
        /// query answers from whether the owning state is selected, so the camera lets go of it
        /// once the state is deselected. Transform members forward to the node's own SceneNode
        /// transforms. Velocity is the ship body's linear velocity, or zero when the body is null.
        /// </summary>
        private class FocusNode : SceneNode, IFocusTarget, IFrameOfReference {
            private readonly DirectControlState _dcs;

            public FocusNode(DirectControlState dcs, Ship ship)
                : base("unnamed node") {
                if(dcs == null) throw new ArgumentNullException(nameof(dcs));
                if(ship == null) throw new ArgumentNullException(nameof(ship));
                _dcs = dcs;
                Ship = ship;
            }

            public Ship Ship { get; }
            Vector2 IFocusTarget.WorldCenter { get => WorldLocation; }
            Vector2 IFocusTarget.WorldVelocity { get => Ship.Physics.Body?.LinearVelocity ?? Vector2.Zero; }
            bool IFocusTarget.IsSignificant { get => _dcs.IsSelected; }
            bool IFrameOfReference.IsSignificant { get => _dcs.IsSelected; }
            bool IFrameOfReference.AllowZoomAtCursor { get => false; }
            /// <summary>
            /// Selection rectangles use the ship's frame, not this offset node.
            /// </summary>
            IFrameOfReference IFrameOfReference.SelectionRectFrameOfReference { get => Ship; }

            bool IFocusTarget.ExistsInScene(SceneRoot scene) {
                return _dcs.IsSelected;
            }

            bool IFrameOfReference.ExistsInScene(SceneRoot scene) {
                return _dcs.IsSelected;
            }

            bool IFrameOfReference.ShouldCancel(BaseViewController viewController) {
                return !_dcs.IsSelected;
            }

            Vector2 IFrameOfReference.GetVelocityAtWorldPoint(Vector2 point) {
                return Ship.Physics.Body?.LinearVelocity ?? Vector2.Zero;
            }

            event EventHandler<EventArgs> IFrameOfReference.WorldTransformChanged {
                add { WorldTransformChanged += value; }
                remove { WorldTransformChanged -= value; }
            }

            Direction IFrameOfReference.Rotation { get => Rotation; }
            Vector2 IFrameOfReference.TransformPointToWorld(Vector2 point) => TransformPointToWorld(point);
            Vector2 IFrameOfReference.TransformPointFromWorld(Vector2 point) => TransformPointFromWorld(point);
            Vector2 IFrameOfReference.TransformOffsetToWorld(Vector2 offset) => TransformOffsetToWorld(offset);
            Vector2 IFrameOfReference.TransformOffsetFromWorld(Vector2 offset) => TransformOffsetFromWorld(offset);
            T IFrameOfReference.TransformShapeToWorld<T>(T shape) => TransformShapeToWorld(shape);
            IShape IFrameOfReference.TransformShapeToWorld(IShape shape) => TransformShapeToWorld(shape);
            T IFrameOfReference.TransformShapeFromWorld<T>(T shape) => TransformShapeFromWorld(shape);
            IShape IFrameOfReference.TransformShapeFromWorld(IShape shape) => TransformShapeFromWorld(shape);
            float IFrameOfReference.TransformScaleToWorld(float scale) => TransformScaleToWorld(scale);
            float IFrameOfReference.TransformScaleFromWorld(float scale) => TransformScaleFromWorld(scale);
        }

        /// <summary>
        /// Built for _prevShip and rebuilt whenever the selected ship changes.
        /// </summary>
        private FocusNode _focus;
        private Ship _prevShip;
        /// <summary>
        /// Angle between the cursor direction and the ship's rotation, captured after a manual
        /// rotate and used by GetDesiredRotation; only valid for the ship whose ID is in
        /// _rotOffsetShipID.
        /// </summary>
        private Direction? _rotOffset;
        private ObjectID _rotOffsetShipID;
        /// <summary>
        /// Null until both rotate keys have been seen released, false when idle, true when a rotate
        /// key asks for a new offset capture.
        /// </summary>
        private bool? _setRotOffset;
        /// <summary>
        /// Screen cursor location eased toward the real mouse each camera update.
        /// </summary>
        private Vector2 _smoothedScreenMouseLoc;
        /// <summary>
        /// Ship locked with the lock-target key; it wins over the soft target until CullHardTarget
        /// drops it.
        /// </summary>
        private Ship _hardTarget;

        /// <summary>
        /// Panning is blocked unless both the part-select input and DragFocus are held.
        /// </summary>
        public override bool DisableCameraPan {
            get { return !IsTempDisabled || !Inputs.View.DragFocus; }
        }

        /// <summary>
        /// Rotation is only blocked while a direct control movement key is held, with the same
        /// part-select plus DragFocus exception as panning.
        /// </summary>
        public override bool DisableCameraRotation {
            get {
                return (!IsTempDisabled || !Inputs.View.DragFocus)
                       && (Inputs.Game.DirectControlForward
                           || Inputs.Game.DirectControlReverse
                           || Inputs.Game.DirectControlRotateLeft
                           || Inputs.Game.DirectControlRotateRight
                           || Inputs.Game.DirectControlStrafeLeft
                           || Inputs.Game.DirectControlStrafeRight);
            }
        }

        public override bool DisableSplitShipSelection {
            get { return true; }
        }

        public override bool AllowShipSelectionHotkeys {
            get { return true; }
        }

        public override bool AllowPartSelectionHotkeys {
            get { return true; }
        }

        public override bool AllowStandardMiniviewInteraction {
            get { return true; }
        }

        /// <summary>
        /// Holding the part-select input marks the state as temporarily disabled, which frees
        /// camera pan and rotation under DragFocus.
        /// </summary>
        public override bool IsTempDisabled {
            get { return Inputs.Game.SelectParts; }
        }

        public DirectControlState(GameRoot game)
            : base(game) { }

        /// <summary>
        /// Subscriptions are removed one for one in OnDeselected.
        /// </summary>
        public override void OnSelected() {
            Sim.BeforeFixedUpdate += OnFixedUpdate;
            Sim.Camera.ViewController.BeforeInput += OnUpdateCamera;
            Sim.Camera.ViewController.FocusChanged += OnCameraFocusChanged;
            Sim.BeforeInput += OnHandleHotkeys;
            // Starting the smoothed cursor at the real mouse keeps the view from sweeping in from
            // a stale location.
            _smoothedScreenMouseLoc = (Vector2)App.Mouse.Location;
            // Sends a command at once instead of waiting for the next tick; OnFixedUpdate ignores
            // its arguments.
            OnFixedUpdate(null, null);
        }

        public override void OnDeselected() {
            Sim.BeforeFixedUpdate -= OnFixedUpdate;
            Sim.Camera.ViewController.BeforeInput -= OnUpdateCamera;
            Sim.Camera.ViewController.FocusChanged -= OnCameraFocusChanged;
            Sim.BeforeInput -= OnHandleHotkeys;
            // Reset so the next selection starts with no rotation offset and no locked target.
            _rotOffset = null;
            _rotOffsetShipID = default;
            _setRotOffset = null;
            _hardTarget = null;
            Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            if(ship != null)
                Sim.Camera.ViewController.FocusOn(ship, false, false, false, true, false, false, false, false);
            // The view stops turning with the ship, and turns with it again on the next control.
            if(Settings.DirectControlAutoRotateView)
                Sim.Camera.ViewController.SetFrameOfRotation(null);
            // Forces OnUpdateCamera to build a new focus node and reapply the frame of rotation
            // next time.
            _prevShip = null;
            CancelAllDirectControlCommands();
        }

        /// <summary>
        /// Sets the aim cursor and handles the lock-target key for the selected ship.
        /// </summary>
        public override void Input() {
            Ship ourShip = Sim.PlayerInput.GetSingleSelectedShip(true);
            if(ourShip == null) return;

            if(Settings.DirectControlEnableWeapons)
                Game.Cursor = Game.Gui.Rules.DirectControlAimCursor;
            else
                Game.Cursor = Game.Gui.Rules.DirectControlAimDisabledCursor;

            // With weapons off, the mouse falls back to ordinary weapon targeting of parts.
            if(!Settings.DirectControlEnableWeapons)
                Sim.PlayerInput.InputWeaponTargets(Inputs.Game.AppendSelection, PartInputMode.On);

            // Culling first means a press while the locked ship is gone or hidden picks a new
            // target instead of only releasing the old one.
            CullHardTarget();
            if(Inputs.Game.DirectControlLockTarget.WasPressed) {
                if(_hardTarget != null) {
                    _hardTarget = null;
                    App.Audio.Play(Game.Rules.GameGui.DirectControlHardTargetSound, AudioGroups.Interface);
                } else {
                    _hardTarget = GetClosestPotentialShipTarget(ourShip, Sim.WorldMouseLoc);
                    if(_hardTarget != null) {
                        App.Audio.Play(Game.Rules.GameGui.DirectControlHardTargetSound, AudioGroups.Interface);
                    }
                }
                // Rebuilds the command right away so the target change goes out without waiting a
                // tick.
                OnFixedUpdate(null, null);
            }
        }

        /// <summary>
        /// Draws a circle around the locked target, or else around the ship that would be soft
        /// targeted under the cursor.
        /// </summary>
        public override void DrawUnderlay() {
            Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            if(ship == null) return;

            if(Settings.DirectControlShowWeaponCoverage) {
                (ship.Commands.CurDisplayedCommand as DirectControlCommand)?.DrawWeaponCoverage();
            }

            if(_hardTarget != null) {
                // The circle style is shared rules data, so its thickness is scaled by the camera
                // for this draw and then put back; the inner radius is set fresh on each draw from
                // the bounding radius plus 1.
                float prevHardThickness = Game.Rules.GameGui.DirectControlHardTargetCircle.Thickness;
                Game.Rules.GameGui.DirectControlHardTargetCircle.InnerRadius = _hardTarget.Parts.BoundingRadius + 1.0f;
                Game.Rules.GameGui.DirectControlHardTargetCircle.Thickness *= Sim.Camera.UniformScale;
                Game.Rules.GameGui.DirectControlHardTargetCircle.Draw(App.Graphics, _hardTarget.WorldCenter, Settings.GetCurrentEnemyColor());
                Game.Rules.GameGui.DirectControlHardTargetCircle.Thickness = prevHardThickness;
            } else {
                Ship targetShip = GetClosestPotentialShipTarget(ship, Sim.WorldMouseLoc);
                if(targetShip != null) {
                    // Enemy colour if our ship can damage it, neutral otherwise; GetShipTarget
                    // rejects the neutral case.
                    Color color = targetShip.CanBeDamagedBy(ship, target: targetShip)
                                      ? Settings.GetCurrentEnemyColor()
                                      : Settings.GetCurrentNeutralColor();
                    float prevSoftThickness = Game.Rules.GameGui.DirectControlSoftTargetCircle.Thickness;
                    Game.Rules.GameGui.DirectControlSoftTargetCircle.InnerRadius = targetShip.Parts.BoundingRadius + 1.0f;
                    Game.Rules.GameGui.DirectControlSoftTargetCircle.Thickness *= Sim.Camera.UniformScale;
                    Game.Rules.GameGui.DirectControlSoftTargetCircle.Draw(App.Graphics, targetShip.WorldCenter, color);
                    Game.Rules.GameGui.DirectControlSoftTargetCircle.Thickness = prevSoftThickness;
                }
            }
        }

        /// <summary>
        /// With weapons off, shows part target overlays; otherwise shows status bars and an
        /// optional tooltip for the part under the cursor.
        /// </summary>
        public override void DrawOverlay() {
            if(!Settings.DirectControlEnableWeapons) {
                Sim.Overlays.DrawPartTargetOverlays(Sim.Camera.WorldUniformScale, true, Inputs.Game.AppendSelection, false, PartInputMode.On);
                return;
            }

            Part partUnderCursor = Sim.PlayerInput.GetPartUnderCursor();
            if(partUnderCursor != null) {
                Sim.Overlays.DrawStatusBarsFor(partUnderCursor, false, null);
                if(Settings.PartToolTips) {
                    Game.Gui.GameObjectForToolTip = partUnderCursor;
                }
            }
        }

        /// <summary>
        /// If anything else changes the camera focus while focus targets remain, the view is pulled
        /// back onto the focus node; an emptied focus list is left alone.
        /// </summary>
        private void OnCameraFocusChanged(object sender, EventArgs e) {
            if(_focus != null && Sim.Camera.ViewController.FocusTargets.Count > 0) {
                if(!Sim.Camera.ViewController.IsFocusedOn(_focus, true)) {
                    Sim.Camera.ViewController.FocusOn(_focus, false, false, false, true, false, false, false, false);
                }
            }
        }

        /// <summary>
        /// Candidates exclude our own ship and need DefaultToAttack and sight of the local player.
        /// The returned factor must not exceed the maximum target distance times the camera's
        /// UniformScale: with a maximum of 40 and a scale of 2, factors up to 80 are accepted.
        /// </summary>
        private Ship GetClosestPotentialShipTarget(Ship ourShip, Vector2 worldMouseLoc) {
            (Ship enemyShip, float closestFactor) = Sim.Ships.GetClosest(worldMouseLoc, s => s != ourShip && s.DefaultToAttack && s.IsWithinSightOfLocalPlayer);
            if(closestFactor <= Game.Rules.GameGui.DirectControlMaxTargetDistance * Sim.Camera.UniformScale) {
                return enemyShip;
            }
            return null;
        }

        /// <summary>
        /// A valid hard target is returned without the junk and damage checks; a soft target must
        /// be non-junk and damageable by our ship.
        /// </summary>
        private Ship GetShipTarget(Ship ourShip, Vector2 worldMouseLoc) { 
            CullHardTarget();
            if(_hardTarget != null) {
                return _hardTarget;
            }
            Ship target = GetClosestPotentialShipTarget(ourShip, worldMouseLoc);
            if(target != null && !target.IsJunk) {
                if(target.CanBeDamagedBy(ourShip, target: target)) {
                    return target;
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the target's visible part closest to the cursor; null when weapons or aim assist
        /// are off or there is no ship target.
        /// </summary>
        private static Part GetAimAssistTarget(Ship shipTarget, Vector2 worldMouseLoc) { 
            if(!Settings.DirectControlEnableWeapons || !Settings.DirectControlAimAssist || shipTarget == null)
                return null;
            Part target = shipTarget.Parts.FindClosestToWorldPoint(worldMouseLoc, p => p.IsWithinSightOfLocalPlayer);
            
            return target;
        }

        /// <summary>
        /// Drops the hard target once it leaves the sim, can no longer be attacked by the local
        /// player or goes out of sight.
        /// </summary>
        private void CullHardTarget() {
            if(_hardTarget != null) {
                if(!_hardTarget.ExistsInSim(Sim)
                   || !_hardTarget.CanBeAttackedByLocalPlayer
                   || !_hardTarget.IsWithinSightOfLocalPlayer) {
                    _hardTarget = null;
                }
            }
        }
    
        /// <summary>
        /// Packs held movement keys into flags. The brake input inverts the auto-brake setting:
        /// with the setting on, AutoBreak is set unless brake is held; with it off, it is set only
        /// while brake is held.
        /// </summary>
        private static DirectControlFlags GetFlags() {
            DirectControlFlags flags = 0;
            if(Inputs.Game.DirectControlForward)
                flags |= DirectControlFlags.Forward;
            if(Inputs.Game.DirectControlReverse)
                flags |= DirectControlFlags.Reverse;
            if(Inputs.Game.DirectControlStrafeLeft)
                flags |= DirectControlFlags.StrafeLeft;
            if(Inputs.Game.DirectControlStrafeRight)
                flags |= DirectControlFlags.StrafeRight;
            if(Inputs.Game.DirectControlRotateLeft)
                flags |= DirectControlFlags.RotateLeft;
            if(Inputs.Game.DirectControlRotateRight)
                flags |= DirectControlFlags.RotateRight;
            if(Settings.DirectControlAutoBrake != (bool) Inputs.Game.DirectControlBrake)
                flags |= DirectControlFlags.AutoBreak;
            return flags;
        }

        /// <summary>
        /// Null when auto-face is off, which asks for no rotation. A changed ship resets the offset
        /// state. Capture waits until the rotate keys have first been released, so keys already
        /// held do not trigger it. A rotate key then requests a capture, taken once angular
        /// velocity is under 10 degrees. Example: cursor at 90°, ship at 60° gives an offset of
        /// 30°; with the cursor at 120° the result is 90°, keeping the ship 30° off the cursor.
        /// Without an offset, FlightDirection serves as the offset.
        /// </summary>
        private Direction? GetDesiredRotation(Ship ship, Vector2 worldMouseLoc) { 
            if(ship.UniqueID != _rotOffsetShipID || !Settings.DirectControlAutoFaceCursor) {
                _rotOffset = null;
                _rotOffsetShipID = ship.UniqueID;
                _setRotOffset = null;
                if(!Settings.DirectControlAutoFaceCursor)
                    return null;
            }
            if(_setRotOffset == null) {
                if(!Inputs.Game.DirectControlRotateLeft && !Inputs.Game.DirectControlRotateRight)
                    _setRotOffset = false;
            } else if(Inputs.Game.DirectControlRotateLeft || Inputs.Game.DirectControlRotateRight)
                _setRotOffset = true;

            Direction worldDir = ship.WorldCenter.DirectionTo(worldMouseLoc);
            if(_setRotOffset == true && Mathx.Abs(ship.Physics.Body.AngularVelocity) < Halfling.Geometry.Angle.FromDegrees(10)) {
                _rotOffset = worldDir - ship.Rotation;
                _setRotOffset = false;
            }

            Direction offset = _rotOffset ?? ship.FlightDirection;
            return worldDir - offset;
        }

        /// <summary>
        /// Bit i is set for each held fire button i: buttons 0 and 2 give 0b101, which is 5. Zero
        /// when the GUI reacted to input or weapons are off.
        /// </summary>
        private int GetFireWeaponsFlags() {
            if(Game.Gui.Reacted || !Settings.DirectControlEnableWeapons) return 0;
            int flags = 0;
            for(int i = 0; i < Inputs.Game.DirectControlFireWeapons.Length; ++i) {
                if(Inputs.Game.DirectControlFireWeapons[i])
                    flags |= 1 << i;
            }
            return flags;
        }

        /// <summary>
        /// Null when no parts are selected; otherwise the locations of selected weapon parts on
        /// this ship, which may be empty. An equal set from the standing command is returned in its
        /// place, and the new pooled set is disposed, so OnFixedUpdate can compare by reference.
        /// </summary>
        private HashSet<IntVector2> GetFireOnlyWeapons(Ship ship) { 
            if(Sim.PlayerInput.SelectedParts.Count == 0)
                return null;
            TempHashSet<IntVector2> result = TempHashSet<IntVector2>.Alloc(); 
            foreach (Part p in Sim.PlayerInput.SelectedParts) {
                if(p.Ship == ship && Weapon.HasOnPart(p))
                    result.Add(p.Location);
            }

            DirectControlCommand prevDirectControlCommand = ship.Commands.CurDisplayedCommand as DirectControlCommand;

            if(prevDirectControlCommand != null && prevDirectControlCommand.FireOnlyWeapons != null && result.SetEquals(prevDirectControlCommand.FireOnlyWeapons)) {
                result.Dispose();
                return (HashSet<IntVector2>)prevDirectControlCommand.FireOnlyWeapons;
            }
            return result;
        }

        /// <summary>
        /// Gathers clear-command inputs for each local ship showing a direct control command issued
        /// by this player into one multi-input, which is enqueued even when empty.
        /// </summary>
        private void CancelAllDirectControlCommands() { 
            MPMultiInput mpInput = new MPMultiInput();
            foreach(Ship s in Sim.Ships.LocalPlayerShips.Where(s => s.Commands.CanExecuteCommandsFromLocalPlayer)) {
                if(s.Commands.CurDisplayedCommand is DirectControlCommand dcc) {
                    if(dcc.UniqueID.PlayerID == Game.NetManager.LocalPlayerID)
                        mpInput.SubInputs.Add(MPRemoveCommandInput.ClearCommands(s));
                }
            }
            Game.NetManager.EnqueueInput(mpInput);
        }

        /// <summary>
        /// Each tick, sends the selected ship a direct control order from the held keys, the
        /// cursor and the target; nothing is sent while the order already standing says the same.
        /// </summary>
        private void OnFixedUpdate(object sender, FixedUpdateEventArgs e) {
            Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            // Ships that cannot take commands from the local player get nothing, not even a
            // cancel.
            if(ship == null || !ship.Commands.CanExecuteCommandsFromLocalPlayer) return;

            Vector2 worldMouseLoc = Sim.WorldMouseLoc;
            Ship shipTarget = GetShipTarget(ship, worldMouseLoc);
            IntVector2? aimAssistLoc = GetAimAssistTarget(shipTarget, worldMouseLoc)?.Location;
            DirectControlFlags flags = GetFlags();
            Direction? desiredRot = GetDesiredRotation(ship, worldMouseLoc);
            // Weapons aim at the cursor, held in the ship's own space so the aim turns with it.
            Vector2? aimAt = Settings.DirectControlEnableWeapons ? ship.TransformPointFromWorld(worldMouseLoc) : null;
            int fireFlags = GetFireWeaponsFlags();
            HashSet<IntVector2> fireOnly = GetFireOnlyWeapons(ship);

            var prev = ship.Commands.CurDisplayedCommand as DirectControlCommand;
            // GetFireOnlyWeapons hands back the standing order's own set when it is unchanged.
            if(prev != null && prev.Flags == flags && prev.DesiredRotation == desiredRot && prev.AimWeaponsAtShipLoc == aimAt
               && prev.FireWeaponsFlags == fireFlags && ReferenceEquals(prev.FireOnlyWeapons, fireOnly)
               && prev.ShipTarget == shipTarget && prev.AimAssistTargetLoc == aimAssistLoc)
                return;

            // Each changed order gets a new local command ID and the local clock time.
            var cmd = new DirectControlCommand(ship, Game.AllocLocalCommandID(), flags, desiredRot, aimAt, fireFlags, fireOnly, shipTarget, aimAssistLoc);
            cmd.PlayerTimeGiven = App.Clock.Time;
            // A standing direct control command is replaced in place; otherwise the new one is
            // queued.
            if(prev != null)
                Game.NetManager.EnqueueInput(new MPReplaceCommandInput(prev, cmd, false));
            else
                Game.NetManager.EnqueueInput(new MPEnqueueCommandsInput(cmd));
        }

        /// <summary>
        /// Keeps the camera on a point that leads the controlled ship toward the cursor (when the
        /// view follows the cursor by the settings), as a fraction of the cursor's distance from the
        /// screen centre; the cursor is followed with some lag so the view does not jump with every
        /// flick of the mouse. By the settings the view also turns with the ship, as the toolboxes'
        /// own auto-rotate does.
        /// </summary>
        private void OnUpdateCamera(object sender, InputEventArgs e) {
            Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            // Clearing _prevShip makes a reselected ship get a fresh focus node.
            if(ship == null) {
                _prevShip = null;
                return;
            }
            CameraRules rules = GameApp.Rules.Simulation.Camera;
            // Moves a fraction 1 - strength of the gap per update: a strength of 0.8 closes 20% of
            // the remaining distance, and 0 snaps to the mouse.
            _smoothedScreenMouseLoc = Vector2.Lerp(_smoothedScreenMouseLoc, (Vector2)App.Mouse.Location, 1 - rules.DirectControlSmoothStrength);
            Vector2 screenOffset = _smoothedScreenMouseLoc - Sim.Viewport.ScreenRect.Center;
            Vector2 worldOffset = Settings.DirectControlViewFollowsCursor
                ? Sim.Viewport.TransformScreenOffsetToWorld(screenOffset) * rules.DirectControlOffsetFactor
                : Vector2.Zero;

            // The frame of rotation is only set when the node is rebuilt, so it follows ship
            // changes without being reapplied each frame.
            if(_focus == null || ship != _prevShip) {
                _focus = new FocusNode(this, ship);
                _prevShip = ship;
                if(Settings.DirectControlAutoRotateView)
                    Sim.Camera.ViewController.SetFrameOfRotation(new UnbreakableFrameOfRotation(ship));
            }
            // Copying the ship's rotation lets the node serve as a rotating frame of reference.
            _focus.WorldLocation = ship.WorldCenter + worldOffset;
            _focus.WorldRotation = ship.WorldRotation;
            if(!Sim.Camera.ViewController.IsFocusedOn(_focus, true))
                Sim.Camera.ViewController.FocusOn(_focus, false, false, false, true, false, false, false, false);
        }

        //Event Method
        private static void OnHandleHotkeys(object sender, InputEventArgs inputEventArgs) {
            // Each press flips the setting, so it persists after the state is left.
            if(Inputs.Game.DirectControlToggleWeapons.WasPressed)
                Settings.DirectControlEnableWeapons = !Settings.DirectControlEnableWeapons;
            if(Inputs.Game.DirectControlToggleFaceCursor.WasPressed)
                Settings.DirectControlAutoFaceCursor = !Settings.DirectControlAutoFaceCursor;
        }
    }
}
