/*
 * Creative-mode selection: it tracks which sim objects are selected, draws their frames and
 * per-object widgets, and lets the player drag a selection box, move objects with the command
 * button, focus the camera and delete objects. The selection box is kept in the camera's
 * frame-of-reference coordinates and converted to world space whenever it is drawn or tested, so
 * it stays anchored when the frame moves. The ship selection held by the player input is mirrored
 * into this state on selection, each input pass and each idle pass. Box selection writes back into
 * that player input. Moves and deletions are not applied here; they are enqueued as network
 * inputs.
 */
using Garvetix.Game;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Modes.Creative.MPInputs;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Pooling;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Localization;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects
{
    partial class SelectObjectsState : BaseSelectionState
    {
        /// <summary>
        /// The keys are the current selection. Each value holds the widgets built for that object
        /// when it was added, so removing and re-adding an object rebuilds its widgets.
        /// </summary>
        private readonly Dictionary<ISelectableSimObject, SOSObjectWidgets> _selectedObjects
            = new Dictionary<ISelectableSimObject, SOSObjectWidgets>();
        /// <summary>
        /// Box being dragged, in frame-of-reference coordinates: Location is the press point, and
        /// Right/Bottom follow the mouse. Between drags it is reset every input pass to a zero-size
        /// box at the mouse, and it is null while the GUI or a widget holds the input.
        /// </summary>
        private RotRect? _frSelectionRect;
        /// <summary>
        /// World and screen mouse positions captured when the command button is pressed; they are
        /// cleared on any input pass where it is not held, and a move is only enqueued on release
        /// while both are set.
        /// </summary>
        private Vector2? _mouseOriginWorldLoc;
        private Vector2? _mouseOriginScreenLoc;


        public CreativeModeGuiRules Rules => GameApp.Rules.CreativeMode.Gui;
        public override bool DisableSelectionOverlays => true;
        public override bool AllowShipSelectionHotkeys => true;
        public override bool AllowStandardMiniviewInteraction => true;
        /// <summary>
        /// Disabled while the view is in focus-cursor mode, except on the pass where the
        /// rotation-focus key is pressed, so that key still reaches HandleHotkeys.
        /// </summary>
        public override bool IsTempDisabled => Inputs.View.FocusCursorMode &&
            !Inputs.View.RotationFocusSelected.WasPressed;


        public SelectObjectsState(GameRoot game) : base(game)
        {}

        /// <summary>
        /// Subscribing here pairs with the unsubscribe in OnDeselected. Mirroring first means ships
        /// already selected get widgets on the first frame.
        /// </summary>
        public override void OnSelected()
        {
            MirrorSelectedShips();
            Sim.Camera.ViewController.FrameOfReferenceChanged +=
                OnFrameOfReferenceChanged;
        }

        /// <summary>
        /// Drops all selection and drag state so a later OnSelected starts fresh from the player's
        /// ship selection.
        /// </summary>
        public override void OnDeselected()
        {
            _frSelectionRect = null;
            _mouseOriginWorldLoc = _mouseOriginScreenLoc = null;
            _selectedObjects.Clear();
            Sim.Camera.ViewController.FrameOfReferenceChanged -=
                OnFrameOfReferenceChanged;
        }

        /// <summary>
        /// Pruned before drawing so that objects removed from this sim since the last input pass
        /// are not drawn.
        /// </summary>
        public override void DrawUnderlay()
        {
            CullSelectedObjects();

            if (_selectedObjects.Count > 0)
            {
                // Widgets are hidden only during a plain, non-append box drag that the GUI has not
                // taken. That box will replace the selection on release, so the current widgets
                // are not shown meanwhile.
                if (!Inputs.Game.Selection || Inputs.Game.AppendSelection ||
                    Game.Gui.Reacted || _frSelectionRect == null)
                {
                    float pixelToWorldScale = Sim.PixelToWorldScale;
                    foreach (var widget in _selectedObjects.Values)
                        widget.DrawUnderlays(pixelToWorldScale, Sim.WorldMouseLoc);
                }
            }

            // While the command button is held, each movable selected object gets a ghost at the
            // spot it would land on release; GetMovementLocations gives nothing until the press
            // has recorded an origin.
            if (Inputs.Game.Command)
            {
                // user's moving objects
                using var movements = TempDictionary<ITransformableSimObject, (Vector2 Pos, Direction Rot)>.Alloc();
                GetMovementLocations(movements);

                foreach ((ITransformableSimObject? obj, var (pos, rot)) in movements)
                    obj.DrawGhost(pos, rot, obj.WorldScale, Rules.ObjectGhostColor);
            }
        }


        /// <summary>
        /// The state's cursor is set only when the GUI did not react this frame, leaving the GUI's
        /// own cursor otherwise.
        /// </summary>
        public override void DrawOverlay()
        {
            if (!Game.Gui.Reacted)
                Game.Cursor = Rules.SelectObjectsCursor;

            CullSelectedObjects();

            if (_selectedObjects.Count > 0)
            {
                // Same condition as in DrawUnderlay, so frames and widgets disappear together
                // during a replacing box drag.
                if (!Inputs.Game.Selection || Inputs.Game.AppendSelection ||
                    Game.Gui.Reacted || _frSelectionRect == null)
                {
                    // draw a box around each selected ship
                    foreach (var obj in _selectedObjects.Keys)
                    {
                        Rules.SelectedObjectNineSlice.Draw(
                            GetSelectionRect(obj), Color.White, Sim.Camera.WorldUniformScale );
                    }

                    // draw widgets around 1 or more selected objects
                    float pixelToWorldScale = Sim.PixelToWorldScale;
                    foreach (var widget in _selectedObjects.Values)
                        widget.DrawOverlays(pixelToWorldScale, Sim.WorldMouseLoc);
                }
            }

            // Every object the box would select is outlined tentatively. This also runs for the
            // zero-size idle box, which matches whatever GetObjectsToSelect finds for it.
            if (_frSelectionRect != null)
            {


                // Draw a tentative selection around each object to be selected
                using (var objectsToSelect = TempHashSet<ISelectableSimObject>.Alloc())
                {
                    GetObjectsToSelect(objectsToSelect);
                    foreach (var obj in objectsToSelect)
                    {
                        Rules.TentativeSelectedObjectNineSlice.Draw(
                            GetSelectionRect(obj), Color.White, Sim.Camera.WorldUniformScale );
                    }
                }

                // draw frame of selecting rect
                RotRect? frSelectionRect = _frSelectionRect;
                // The 0.01 length threshold skips the zero-size box that Input places at the mouse
                // between drags, so only a box the player is actually dragging gets drawn.
                if (frSelectionRect.HasValue &&
                    frSelectionRect.GetValueOrDefault().Size.Length >= 0.01f)
                {
                    // Right/Bottom follow the mouse and can end up left of or above Location when
                    // dragging up or left. The box is regularized before being turned into a world
                    // shape, as GetObjectsToSelect also does.
                    RotRect selectionRect = Sim.Camera.ViewController.TransformFrameShapeToWorld( _frSelectionRect!.Value.Regularize() );
                    // The fill is drawn first, then each of the four edges is drawn as a segment
                    // using the outline sprite's matching UV edge, so the outline texture lines up
                    // with each side.
                    App.Graphics.SetToMaterial(Rules.ObjectSelectionFillSprite);
                    App.Graphics.Draw( new Quad(selectionRect, Rules.ObjectSelectionFillSprite) );
                    App.Graphics.SetToMaterial(Rules.ObjectSelectionOutlineSprite);
                    App.Graphics.Draw( new Seg(selectionRect.Edge1,
                        Rules.ObjectSelectionOutlineSprite.VertexColor,
                        Rules.ObjectSelectionOutlineSprite.UVRect.LeftEdge) );
                    App.Graphics.Draw( new Seg(selectionRect.Edge2,
                        Rules.ObjectSelectionOutlineSprite.VertexColor,
                        Rules.ObjectSelectionOutlineSprite.UVRect.TopEdge) );
                    App.Graphics.Draw( new Seg(selectionRect.Edge3,
                        Rules.ObjectSelectionOutlineSprite.VertexColor,
                        Rules.ObjectSelectionOutlineSprite.UVRect.RightEdge) );
                    App.Graphics.Draw( new Seg(selectionRect.Edge4,
                        Rules.ObjectSelectionOutlineSprite.VertexColor,
                        Rules.ObjectSelectionOutlineSprite.UVRect.BottomEdge) );
                }
            }
        }

        /// <summary>
        /// Even without input, hotkeys run and the selection is pruned and re-synced with the
        /// player's ship selection.
        /// </summary>
        public override void NoInput()
        {
            HandleHotkeys();
            CullSelectedObjects();
            MirrorSelectedShips();
        }

        public override void Input()
        {
            CullSelectedObjects();
            // Pruning and mirroring come before widget input, so no widget is asked about an
            // object that is gone or no longer selected.
            MirrorSelectedShips();

            bool widgetHasInput = false;

            // Have any widgets been pressed, or are they in an ongoing drag?
            float pixelToWorldScale = Sim.PixelToWorldScale;
            // The compound assignment does not short-circuit, so every object's widgets get their
            // input call even after an earlier one reported input.
            foreach (var widget in _selectedObjects.Values)
                widgetHasInput |= widget.Input(pixelToWorldScale, Sim.WorldMouseLoc);

            // A box is extended only while selection is held and not on the press frame. On the
            // press frame, control falls to the else branch, which places the fresh box at the
            // press point.
            if (_frSelectionRect.HasValue && Inputs.Game.Selection && !Inputs.Game.Selection.WasPressed)
            {
                var selectionRect = _frSelectionRect.Value;
                // The box is kept aligned with the screen: camera rotation minus frame rotation.
                // For example, with a camera at 30° and a frame at 10°, the box is rotated 20°
                // inside the frame.
                selectionRect.Rotation = Sim.Camera.WorldRotation - (float)(Sim.Camera.ViewController.FrameOfReference?.Rotation ?? Direction.Zero);
                // The mouse is rotated into the box's own axes around its Location, so setting
                // Right and Bottom from its X and Y stretches the box along its rotated sides.
                Vector2 frMouseLoc = Sim.Camera.ViewController.FRMouseLoc.RotateAround( selectionRect.Location, -selectionRect.Rotation );
                selectionRect.Right = frMouseLoc.X;
                selectionRect.Bottom = frMouseLoc.Y;
                _frSelectionRect = selectionRect;
            }
            else
            {
                // On release, the objects under the box become the new selection. With append
                // held, they are added to it, or toggled off instead.
                if (Inputs.Game.Selection.WasReleased && _frSelectionRect.HasValue)
                {
                    using( var selection = TempHashSet<ISelectableSimObject>.Alloc() )
                    {
                        GetObjectsToSelect(selection);
                        if (Inputs.Game.AppendSelection)
                        {
                            // Appending a single object that is already selected toggles it off,
                            // and a selectable ship is also deselected in the player input so that
                            // mirroring does not add it back.
                            if (selection.Count == 1 && _selectedObjects.ContainsKey(selection.First()))
                            {
                                var obj = selection.First();
                                _selectedObjects.Remove(obj);
                                if( obj is Ship ship && ship.IsSelectable )
                                    Sim.PlayerInput.DeselectShip(ship);
                            }
                            else
                            {
                                // Objects already selected keep their existing widget sets; only
                                // new ones get widgets.
                                foreach( ISelectableSimObject obj in selection )
                                {
                                    if( !_selectedObjects.ContainsKey(obj) )
                                        _selectedObjects.Add( obj, new SOSObjectWidgets(this, obj) );
                                }
                                Sim.PlayerInput.SelectShips(
                                    selection.OfType<Ship>()
                                    .Where(s => s.IsSelectable),
                                    forceDeselect: false
                                );
                            }
                        }
                        else
                        {
                            // Without append, the selection is replaced, both here and in the
                            // player input. Only selectable ships are passed on; other objects
                            // stay local to this state.
                            _selectedObjects.Clear();
                            foreach (ISelectableSimObject obj in selection)
                            {
                                _selectedObjects.Add(obj, new SOSObjectWidgets(this, obj));
                            }
                            Sim.PlayerInput.ClearSelectedShips();
                            Sim.PlayerInput.SelectShips(
                                selection.OfType<Ship>()
                                .Where(s => s.IsSelectable),
                                forceDeselect: false
                            );
                        }
                    }
                }
                // This runs after any release has been handled, so the old box was used before
                // being replaced. A fresh zero-size box is started at the mouse unless the GUI or
                // a widget took the input, in which case no box exists and no release can select.
                if( Game.Gui.Reacted == false && widgetHasInput == false )
                {
                    Vector2 frMouseLoc = Sim.Camera.ViewController.FRMouseLoc;
                    _frSelectionRect = new RotRect( frMouseLoc, Vector2.Zero,
                        Sim.Camera.ViewController.FRRotation );
                }
                else
                    _frSelectionRect = null;


                // The press records where the group will be centered. The mouse keeps moving, but
                // the target stays at this press point.
                if ( Inputs.Game.Command.WasPressed )
                {
                    _mouseOriginWorldLoc = Sim.WorldMouseLoc;
                    _mouseOriginScreenLoc = (Vector2)App.Mouse.Location;
                }
                else if( Inputs.Game.Command.WasReleased && _mouseOriginWorldLoc != null && _mouseOriginScreenLoc != null )
                {
                    // Move the selected objects

                    using var movements = TempDictionary<ITransformableSimObject, (Vector2 Pos, Direction Rot)>.Alloc();
                    // The world positions and rotations are converted to each object's local
                    // transform, at unchanged scale, and sent as one network input, so nothing
                    // moves until that input is processed.
                    GetMovementLocations(movements);

                    var input = new MPTransformObjectsInput();
                    foreach( var (obj, (pos, rot)) in movements )
                    {
                        obj.GetLocalTransform( pos, rot, obj.WorldScale,
                            out Vector2 localPos,
                            out Direction localRot,
                            out float localScale
                        );
                        // Every movable selected object is cast to SimObject; an object that is
                        // not one would throw an InvalidCastException here.
                        input.Objects.Add( ((SimObject)obj, localPos, localRot, localScale) );
                    }

                    Game.NetManager.EnqueueInput(input);
                }

                // This comes after the release branch, so a release first enqueues the move and
                // then clears the origin.
                if( Inputs.Game.Command == false )
                    _mouseOriginWorldLoc = _mouseOriginScreenLoc = null;
            }

            // Hotkeys run last, after the selection has been updated this pass.
            HandleHotkeys();
        }


        /// <summary>
        /// Without append, any existing selection is cleared first. With append, Dictionary.Add
        /// throws if the object is already selected. This does not touch the player input's ship
        /// selection.
        /// </summary>
        public void SelectObject(ISelectableSimObject obj, bool append = false)
        {
            if (!append)
                _selectedObjects.Clear();
            _selectedObjects.Add(obj, new SOSObjectWidgets(this, obj));
            
        }

        /// <summary>
        /// A null argument throws; otherwise the result only reflects this state's dictionary.
        /// </summary>
        public bool IsObjectSelected(ISelectableSimObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));

            return _selectedObjects.ContainsKey(obj);
        }

        /// <summary>Calculates the rectangle that will frame a selected object.
        /// The calculation depends on its selection rectangle, but is not necessarily equal
        /// to it (the rectangle is enlarged so that neither side is smaller than the
        /// camera's world scale).
        /// </summary>
        public RotRect GetSelectionRect(ISelectableSimObject obj)
        {
            // The scale factor is the larger of 1 and whatever brings the smaller side up to the
            // camera scale, so the aspect ratio is kept. For example, with a scale of 4 and a 2×8
            // rect, 4/2=2 and 4/8=0.5, giving a factor of 2 and a 4×16 rect; a 10×20 rect stays as
            // it is.
            RotRect result = obj.SelectionRect;
            float worldUniformScale = Sim.Camera.Camera.Node.WorldUniformScale;
            float minScale = Mathx.Max( 1f, Mathx.Max( worldUniformScale / result.Width,
                worldUniformScale / result.Height ) );
            float width = result.Width * minScale;
            float height = result.Height * minScale;
            return RotRect.CenteredOn( result.Center, new Vector2(width, height), result.Rotation );
        }


        /// <summary>
        /// Select-all replaces the selection with every selectable descendant of the sim, building
        /// widgets for each one.
        /// </summary>
        private void HandleHotkeys()
        {
            // select all ships
            if (Inputs.Game.SelectAllShips.WasPressed)
            {
                _selectedObjects.Clear();
                foreach (ISelectableSimObject obj in Sim.Descendants.OfType<ISelectableSimObject>())
                {
                    _selectedObjects.Add( obj, new SOSObjectWidgets(this, obj) );
                }
            }

            if (Inputs.View.RotationFocusSelected.WasPressed)
            {
                // With exactly one focus target, the camera focuses on it. Whether it becomes the
                // frame of reference or rotation depends on which interfaces it implements, and a
                // ship sets the target rotation to its flight direction plus 90°. Zero or several
                // targets get a group focus instead.
                var focusTargets = _selectedObjects.Keys.OfType<IFocusTarget>();
                if (focusTargets.Count() == 1)
                {
                    var obj = focusTargets.First();
                    Sim.Camera.ViewController.FocusOn(
                        obj, Inputs.Game.AppendSelection, true, false,
                        obj is IFrameOfReference,
                        obj is IFrameOfRotation, false, true, true
                    );
                        
                    if( obj is Ship ship )
                    {
                        Sim.Camera.ViewController.FRTargetRotation =
                            ship.FlightDirection + (float)Angle.Ninety;
                    }
                    else
                        Sim.Camera.ViewController.FRTargetRotation = Direction.Zero;

                }
                else
                    Sim.Camera.ViewController.FocusOn( focusTargets,
                        Inputs.Game.AppendSelection, true, true, true );
            }
            else if (Inputs.View.FocusSelected.WasPressed)
            {
                // This is like rotation focus, except that the target rotation is left unchanged
                // and the last flag depends on whether the camera's frame of rotation is already
                // this object.
                var focusTargets = _selectedObjects.Keys.OfType<IFocusTarget>();
                if (focusTargets.Count() == 1)
                {
                    var obj = focusTargets.First();
                    Sim.Camera.ViewController.FocusOn(
                        obj, Inputs.Game.AppendSelection, true, false,
                        obj is IFrameOfReference,
                        false, false, true, Sim.Camera.ViewController.FrameOfRotation !=
                        obj
                    );
                        
                }
                else
                    Sim.Camera.ViewController.FocusOn( focusTargets,
                        Inputs.Game.AppendSelection, true, true, true );
            }

            // Deletion needs a non-empty selection; the dialog and network input are handled
            // asynchronously in DeleteSelectedObjects.
            if( Inputs.CreativeMode.Delete.WasPressed && _selectedObjects.Count > 0 )
                DeleteSelectedObjects();
        }

        /// <summary>
        /// Unless confirmation is suppressed, the dialog is awaited and the method returns to the
        /// caller right away. The selection is read only after the answer, so it reflects whatever
        /// was selected when the player confirmed.
        /// </summary>
        private async void DeleteSelectedObjects()
        {
            bool confirm = Inputs.General.SuppressConfirmation ||
                await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ConfirmRemoveObject"),
                Strings.GetText("CreativeMode/RemoveObjectOkay"), null) == TwoButtonDialog.DialogResponse.Button1;
            if( confirm )
                Game.NetManager.EnqueueInput( new MPDeleteObjectsInput(_selectedObjects.Keys.OfType<SimObject>()) );
        }

        /// <summary>
        /// An object counts as gone once its Sim is no longer this state's Sim. The keys are copied
        /// to a temp list first because removing from a dictionary while enumerating its keys
        /// throws.
        /// </summary>
        private void CullSelectedObjects()
        {
            // prune object deleted by other players out of the selection
            using var toRemove = TempList<ISelectableSimObject>.Alloc(
                _selectedObjects.Keys
                .Where( obj => ((SimObject)obj).Sim != Sim ) );
            foreach (var obj in toRemove)
                _selectedObjects.Remove(obj);
        }

        /// <summary>
        /// Selectable ships that the player input no longer marks as selected are dropped, and its
        /// selected ships are added. Objects that are not ships, or ships that are not selectable,
        /// are left as they are.
        /// </summary>
        private void MirrorSelectedShips()
        {
            // remove ships that are no longer selected
            using( var toRemove = TempList<ISelectableSimObject>.Alloc(
                _selectedObjects.Keys.Where( obj =>
                    obj is Ship ship &&
                    ship.IsSelectable &&
                    !ship.IsSelected
                )
            ) )
            {
                foreach (var ship in toRemove)
                    _selectedObjects.Remove(ship);

                // add selected ships that are not yet selected here
                foreach (var ship in Sim.PlayerInput.SelectedShips)
                {
                    if (!_selectedObjects.ContainsKey(ship))
                        _selectedObjects.Add( ship, new SOSObjectWidgets(this, ship) );
                }
            }
        }



        /// <summary>
        /// Adds the objects the selection box being dragged would select on release: those that
        /// intersect it in the world.
        /// </summary>
        private void GetObjectsToSelect(ICollection<ISelectableSimObject> objects)
        {
            // Without a box, nothing is added. Any selectable object that intersects the
            // world-space box counts, so partial overlap is enough.
            if (_frSelectionRect == null)
                return;
            RotRect worldRect = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());
            foreach (var obj in Sim.Descendants.OfType<ISelectableSimObject>())
            {
                if (obj.IntersectsWith(worldRect))
                    objects.Add(obj);
            }
        }

        /// <summary>
        /// Adds where each selected movable object goes when the command button held since
        /// <see cref="_mouseOriginWorldLoc"/> is released: the group keeps its shape and rotations,
        /// its center (the mean of the objects' centers) landing where the button was pressed.
        /// </summary>
        private void GetMovementLocations(IDictionary<ITransformableSimObject, (Vector2 Pos, Direction Rot)> movements)
        {
            // Only selected objects that can move take part; the rest are simply absent from the
            // result. For example, with centers at (0,0) and (4,2), the mean is (2,1); with an
            // origin of (10,10), they go to (8,9) and (12,11), with rotations unchanged.
            if (_mouseOriginWorldLoc == null)
                return;
            var objects = _selectedObjects.Keys.OfType<ITransformableSimObject>().Where(o => o.CanMove).ToList();
            if (objects.Count == 0)
                return;
            Vector2 groupCenter = Vector2.Zero;
            foreach (var obj in objects)
                groupCenter += obj.WorldCenter;
            groupCenter /= objects.Count;
            foreach (var obj in objects)
                movements[obj] = (_mouseOriginWorldLoc.Value + (obj.WorldCenter - groupCenter), obj.WorldRotation);
        }

        /// <summary>
        /// Corner1 is taken from the old frame into world space, or used as-is if there was no old
        /// frame, and then into the new frame. This keeps the box's anchor at the same world point,
        /// while its size is untouched and its rotation is reset on the next Input.
        /// </summary>
        private void OnFrameOfReferenceChanged(object? sender,
            Halfling.Events.ValueChangedEventArgs<IFrameOfReference?> e)
        {
            // correct frSelectionRect if it was active
            if (_frSelectionRect != null)
            {
                var selectionRect = _frSelectionRect.GetValueOrDefault();
                var cornerLoc = e.OldValue?.TransformPointToWorld(selectionRect.Corner1)
                            ?? selectionRect.Corner1;
                selectionRect.Location = e.NewValue?.TransformPointFromWorld(cornerLoc) ?? cornerLoc;
                _frSelectionRect = selectionRect;

            }
        }


        #region SOSObjectWidgets class
        /// <summary>
        /// Widgets are built once, from the object's capabilities at construction: a mover at the
        /// center, a rotator at the top, four scalers at the corners, and a config widget. List
        /// order sets both drawing order and input priority.
        /// </summary>
        private class SOSObjectWidgets
        {
            private readonly List<ISOSWidget> _widgets = new List<ISOSWidget>();

            public SOSObjectWidgets( SelectObjectsState state, ISelectableSimObject obj )
            {
                if( obj == null )
                    throw new ArgumentNullException(nameof(obj));

                // add mover widget for transformable objects
                if( obj is ITransformableSimObject trObj )
                {
                    if( trObj.CanMove )
                        _widgets.Add( new SOSMoverWidget(state, GameApp.Rules.CreativeMode.Gui.ObjectMoverWidget, trObj ) );
                    if( trObj.CanRotate )
                        _widgets.Add( new SOSRotatorWidget(state, GameApp.Rules.CreativeMode.Gui.ObjectRotatorWidget, trObj, Direction.Up) );
                    if( trObj.CanScale )
                    {
                        _widgets.Add( new SOSScalerWidget(state, GameApp.Rules.CreativeMode.Gui.ObjectScalerWidget, trObj, Direction.UpLeft ) );
                        _widgets.Add( new SOSScalerWidget(state, GameApp.Rules.CreativeMode.Gui.ObjectScalerWidget, trObj, Direction.UpRight ) );
                        _widgets.Add( new SOSScalerWidget(state, GameApp.Rules.CreativeMode.Gui.ObjectScalerWidget, trObj, Direction.DownRight ) );
                        _widgets.Add( new SOSScalerWidget(state, GameApp.Rules.CreativeMode.Gui.ObjectScalerWidget, trObj, Direction.DownLeft ) );
                    }
                }

                // add config widget for configurable objects
                if( obj is IConfigurableSimObject cObj )
                    _widgets.Add( new SOSConfigWidget(state, GameApp.Rules.CreativeMode.Gui.ObjectConfigWidget, cObj) );
            }

            /// <summary>
            /// Each widget is told whether an earlier one in the list already took the input, so
            /// earlier widgets have priority, but every widget is still called.
            /// </summary>
            public bool Input(float pixelToWorldScale, Vector2 worldMouseLoc)
            {
                bool hasInput = false;
                foreach( var widget in _widgets )
                    hasInput |= widget.Input(pixelToWorldScale, worldMouseLoc, hasInput);
                return hasInput;
            }

            public void DrawUnderlays(float pixelToWorldScale, Vector2 worldMouseLoc)
            {
                foreach( var widget in _widgets )
                    widget.DrawUnderlays(pixelToWorldScale, worldMouseLoc);
            }

            public void DrawOverlays(float pixelToWorldScale, Vector2 worldMouseLoc)
            {
                foreach( var widget in _widgets )
                    widget.DrawOverlays(pixelToWorldScale, worldMouseLoc);
            }
        }
        #endregion
    }
}
