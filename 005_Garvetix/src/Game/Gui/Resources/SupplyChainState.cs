/*
 * Runs a resources tool for the player's single selected ship: the user box-selects supplier
 * parts, then uses the command input to add or remove supply targets on them and on their
 * build-mirrored counterparts. Input grows a rotated selection rectangle each frame and turns it
 * into _selectedParts when the drag ends. Target changes go into a ResourcesUpdateInfo, which is
 * registered in the ship's history, queued to the network manager and flags unsaved changes.
 * DrawOverlay rebuilds per-part overlay info and supply-line states from scratch every frame,
 * while the selection set and highlight opacities persist until the state is deselected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Timing;

namespace Garvetix.Game.Gui.Resources;

/// <summary>
/// Holds the current part selection and the per-part fade state across frames; everything else in
/// the overlay is rebuilt on each DrawOverlay call.
/// </summary>
internal class SupplyChainState : BaseResourcesState
{
    #region Private Types

    /// <summary>
    /// Set per part in GetOverlayInfo; the chain-reaction passes raise a part to Selected when a
    /// supply line of the hovered resource type reaches it.
    /// </summary>
    private enum OverlayState
    {
        Dim,
        Pulsing,
        Selected,
    }

    /// <summary>
    /// Besides naming the role, this feeds GetPartPriority, which decides which evaluation of a
    /// part wins when the part is both a producer and a consumer.
    /// </summary>
    private enum PartType
    {
        Producer,
        Consumer
    }

    /// <summary>
    /// Dim lines belong to unselected producers while something is selected, Full lines are shown
    /// when nothing is selected, and Selected lines are drawn last.
    /// </summary>
    private enum SupplyLineState
    {
        Dim, Full,Selected,
    }
    
    private struct PartOverlayInfo
    {
        /// <summary>
        /// Only this flag drives the highlight fade in DrawRectHighlightOverlays.
        /// </summary>
        public bool                        Highlight;
        public PartType                    Type;
        public bool                   IsProducer;
        /// <summary>
        /// An evaluation replaces a stored entry only with a strictly higher value; an equal value
        /// with the same Type appends its resource type instead.
        /// </summary>
        public int                      OverridePriority;
        /// <summary>
        /// Taken from the _resourceTypeLists pool rather than allocated, so it is a shared
        /// reference: appending through a copied struct still changes the stored entry.
        /// </summary>
        public List< ID< ResourceRules > > ResourceTypes;
        public OverlayState                OverlayState;
    }

    #endregion

    #region Private Fields

    private readonly ResourcesToolbox _toolbox;
    private readonly ImageButton      _clearTargetsBtn;

    /// <summary>
    /// Pool of resource-type lists reused by GetOverlayInfo on every frame; it only grows, by the
    /// largest number of lists a single frame has needed.
    /// </summary>
    private readonly List< List< ID< ResourceRules > > > _resourceTypeLists = new List< List< ID< ResourceRules > > >();

    private          Part                                _justRemovedTarget;
    /// <summary>
    /// Wrapper lets the opacity be changed while the dictionary is enumerated, because only the
    /// wrapped value changes and the dictionary itself is not modified.
    /// </summary>
    private readonly Dictionary< Part, Wrapper< float > > _highlightOpacities = new Dictionary< Part, Wrapper< float > >();
    /// <summary>
    /// Always limited to parts of the current ship, because Input culls it first on every frame.
    /// </summary>
    private readonly HashSet< Part >                      _selectedParts      = new HashSet< Part >();
    private          bool                                _canSelect          = true;
    
    /// <summary>
    /// Selection rectangle in the view controller's FR space. When no drag is running it is a
    /// zero-size rectangle at the cursor, and it is null when the GUI reacted or selecting is
    /// blocked.
    /// </summary>
    protected RotRect? _frSelectionRect;

    #endregion

    #region Constructor

    public SupplyChainState(
        GameRoot         game,
        ResourcesToolbox toolbox
    )
        : base( game )
    {
        // The toolbox is read for the hovered resource type on every overlay frame, so a null one
        // is rejected up front.
        if ( toolbox == null ) throw new ArgumentNullException( nameof( toolbox ) );

        _toolbox             = toolbox;
        _clearTargetsBtn     = new ImageButton( Rules.ClearSupplyTargetsIcon );
        _clearTargetsBtn.CopySettingsFrom( WidgetRules.Instance.SquareButton );
        _clearTargetsBtn.Size = new Vector2( 50f, 50f );
        _clearTargetsBtn.ToolTips.TextProvider = Strings.KeyString( "ResourcesBox/ClearTargetsTip" );
        // The button is built once and re-added by GetContextButtons whenever parts are selected.
        _clearTargetsBtn.Clicked += OnClearTargetsClicked;
    }

    #endregion

    #region Methods

    public override void Input()
    {
        // With no single selected ship, nothing below runs, including the cursor update and the
        // selection tracking.
        var ship = Sim.PlayerInput.GetSingleSelectedShip( true );
        if ( ship == null ) return;
        CullSelectedPart( ship );
        
        // The selection cursor is shown only when parts are selected and no selection drag is in
        // progress, which matches when a command press can change targets.
        Game.Cursor = _selectedParts.Count > 0 && !Inputs.Game.Selection && !Inputs.Game.AppendSelection
            ? Rules.SupplyChainToolSelectionCursor
            : Rules.SupplyChainToolCursor;

        // Once selecting has been blocked, it stays blocked until the selection input is no longer
        // held.
        if ( !_canSelect )
        {
            _canSelect = !Inputs.Game.Selection;
        }
        
        // Holding selection after the press frame grows the rectangle. The mouse is rotated into
        // the rectangle's own frame around its start corner, by minus the camera rotation, so
        // Right and Bottom stay axis-aligned relative to the start even on a rotated view.
        if ( _frSelectionRect.HasValue && Inputs.Game.Selection && !Inputs.Game.Selection.WasPressed )
        {
            var rect = _frSelectionRect.Value;
            rect.Rotation = Sim.Camera.ViewController.FRRotation;
            Vector2 mouseLoc = Sim.Camera.ViewController.FRMouseLoc, rotOffset = rect.Location;
            var rotatedMouseLoc = mouseLoc.RotateAround(ref rotOffset, -(float) rect.Rotation);
            rect.Right        = rotatedMouseLoc.X;
            rect.Bottom       = rotatedMouseLoc.Y;
            _frSelectionRect = rect;
        }
        else
        {
            // A release with a live rectangle commits the drag. This runs before the rectangle is
            // replaced below, so OnSelectionFinished still sees the dragged extent.
            if ( Inputs.Game.Selection.WasReleased && _frSelectionRect.HasValue)
            {
                OnSelectionFinished( ship );
            }
            
            if ( !Game.Gui.Reacted && _canSelect )
            {
                // A new zero-size rectangle at the cursor is created on every idle frame. Between
                // drags it therefore touches only the parts at the cursor point, which DrawOverlay
                // treats as hovered producers.
                _frSelectionRect = new RotRect( Sim.Camera.ViewController.FRMouseLoc, Vector2.Zero, Sim.Camera.ViewController.FRRotation );
            }
            else
            {
                _frSelectionRect = null;
            }
        }
        
        // Handle adding/removing supplier targets on the ship
        if ( !Inputs.Game.Selection && !Inputs.Game.AppendSelection && _selectedParts.Count > 0 && Inputs.Game.Command.WasPressed )
        {
            // Only a part that is not selected and that at least one selected part could supply
            // counts as a target.
            var target = GetTargetPartUnderCursor( ship );
            if ( target != null )
            {
                // The update is pooled and disposed at the end of this block, after it has been
                // registered and queued below.
                using var updates = ResourcesUpdateInfo.Alloc( ship );

                // If every selected part that can supply the target already targets it, remove the target,
                // otherwise add it to all selected parts.
                if ( _selectedParts.All( p => !p.Rules.CanBeResourceSupplierOf( target.Rules ) || p.IsSupplierTargetingPart( target ) ) )
                {
                    foreach ( var source in _selectedParts )
                    {
                        // Remove the target from selected producers
                        updates.RemoveSupplierTarget( source, target );
                        // Mirror pairs come from the ship's build mirroring, so a change on one
                        // side of a symmetric build is repeated on its counterparts.
                        foreach ( var (mirrorSource, mirrorTarget) in GetMirroredSourceTargetPairs( source, target ) )
                        {
                            updates.RemoveSupplierTarget( mirrorSource, mirrorTarget );
                        }

                        _justRemovedTarget = target;
                    }

                    App.Audio.Play( Rules.RemoveSupplyTargetSound, AudioGroups.Interface );
                }
                else
                {
                    foreach ( var source in _selectedParts )
                    {
                        // Enable selected producers targeting the selected consumer
                        updates.AddSupplierTarget( source, target );
                        foreach ( var (mirrorSource, mirrorTarget) in GetMirroredSourceTargetPairs( source, target ) )
                        {
                            updates.AddSupplierTarget( mirrorSource, mirrorTarget );
                        }
                    }

                    App.Audio.Play( Rules.AddSupplyTargetSound, AudioGroups.Interface );
                }

                // The same update goes into local undo history and into the multiplayer input
                // queue, so both see an identical set of changes.
                ship.ResourcesHistory.RegisterUpdate( updates );
                Game.NetManager.EnqueueInput( new MPUpdateResourcesInput( updates ) );
                ship.Metadata.HasUnsavedChanges = true;
            }
        }
    }

    public override void GetContextButtons( List< Widget > btns )
    {
        // Selected parts are checked first, then their mirrors. It returns on the first supplier
        // with a target, so the button is enabled if any part affected by a clear has a target.
        bool _HasSupplyTargets()
        {
            foreach ( var part in _selectedParts)
            {
                if ( part.DoesSupplierHaveTarget() ) return true;
                foreach ( var mirror in GetMirroredParts( part ) )
                {
                    if ( mirror.DoesSupplierHaveTarget() ) return true;
                }
            }

            return false;
        }

        base.GetContextButtons( btns );

        if ( _selectedParts.Count > 0 )
        {
            // The button is still added when nothing would be cleared. It is then shown with the
            // disabled shader and does not take input.
            _clearTargetsBtn.SelfInputActive = _HasSupplyTargets();
            _clearTargetsBtn.ImageSprite.Shader = _clearTargetsBtn.SelfInputActive
                ? Rules.ClearSupplyTargetsIcon.Shader
                : WidgetRules.Instance.DisabledIconShader;
            
            btns.Add( _clearTargetsBtn );
        }
    }

    /// <summary>
    /// Clears the selection and reports whether there was one to clear; with nothing selected it
    /// leaves state alone and returns false.
    /// </summary>
    public override bool TryReset()
    {
        if ( _selectedParts.Count > 0 )
        {
            _selectedParts.Clear();
            return true;
        }

        return false;
    }

    public override void OnDeselected()
    {
        // Fade state is cleared as well, so stale opacities do not carry over when the tool is
        // selected again.
        _selectedParts.Clear();
        _highlightOpacities.Clear();
    }

    private void OnSelectionFinished( Ship ship )
    {
        // Pooled set, filled from the current rectangle and returned when the method exits.
        using var tempParts = TempHashSet<Part>.Alloc();
        GetPartsToSelect( ship, tempParts );
        if ( tempParts.Count > 0 )
        {
            // If we found things to select...

            // Add all selection parts if they are not all already selected or if there were previously
            // selected parts and multiple things are selected.
            if (tempParts.Any( s => !_selectedParts.Contains( s ) ) || _selectedParts.Count > 1 && !Inputs.Game.AppendSelection)
            {
                if ( !Inputs.Game.AppendSelection )
                {
                    _selectedParts.Clear();
                }
                _selectedParts.AddRange( tempParts );
                App.Audio.Play( Rules.SupplierSelectSound, AudioGroups.Interface );
            }
            else
            {
                // Otherwise, the found parts were all already selected, so deselect them instead
                if ( _selectedParts.RemoveRange( tempParts ) > 0 )
                {
                    App.Audio.Play( Rules.SupplierDeselectSound, AudioGroups.Interface );
                }
            }
        }
        // If we didn't find anything to select, but we have old parts selected, deselect everything
        else if ( _selectedParts.Count > 0 && !Inputs.Game.AppendSelection )
        {
            _selectedParts.Clear();
        }
    }

    private void CullSelectedPart( Ship ship )
    {
        // Drops parts that belong to another ship, such as after the selected ship changes, so
        // later code can assume every selected part is on the current ship.
        _selectedParts.RemoveWhere( p => p.Ship != ship );
    }

    private void GetPartsToSelect( Ship ship, HashSet< Part > parts )
    {
        if ( _frSelectionRect == null ) return;
        // The dragged corner can lie on any side of the start point, and the rectangle is passed
        // through Regularize before the intersection query.
        var fr = _frSelectionRect.Value.Regularize();
        // Only parts whose rules allow supplier targets are collected, so consumers and other
        // parts are never selected.
        ship.Parts.FindIntersectsWithLocalShape( fr, parts, p => p.Rules.HasPossibleSupplierTargets );
    }

    private Part? GetTargetPartUnderCursor( Ship ship )
    {
        if ( _selectedParts.Count == 0 ) return null;

        // Picks from the world mouse point with the normal part rectangles, independently of the
        // FR selection rectangle.
        var target = ship.Parts.GetPartUnderWorldPoint( Sim.WorldMouseLoc, PartRectType.Normal );
        if ( target != null &&
             !_selectedParts.Contains( target ) &&
             _selectedParts.Any( p => p.Rules.CanBeResourceSupplierOf( target.Rules ) ) )
        {
            return target;
        }

        return null;
    }
    #endregion
    
    #region Overlay

    /// <summary>
    /// Draws, in the single selected ship's transform, the highlights of the parts, then the
    /// supply lines: the unselected ones before the selected ones.
    /// </summary>
    public override void DrawOverlay()
    {
        var ship = Sim.PlayerInput.GetSingleSelectedShip( true );
        if ( ship == null ) return;

        // Without a drag, the rectangle is the zero-size one at the cursor, so this set holds the
        // hovered producer parts.
        using var producersInRect = TempHashSet< Part >.Alloc();
        using var parts           = TempDictionary< Part, PartOverlayInfo >.Alloc();
        using var supplyLines     = TempDictionary< (Part producer, Part consumer), SupplyLineState >.Alloc();
        GetPartsToSelect( ship, producersInRect );
        GetOverlayInfo( ship, producersInRect, parts, supplyLines );

        // Part rects and physical centers are in ship-local space, so all drawing below happens
        // under the ship's world transform, which is popped when the method ends.
        using var _ = App.Graphics.PushTransformMultiply( ship.WorldTransform );
        DrawRectHighlightOverlays( parts );
        DrawSupplyLines( supplyLines, false );
        DrawSupplyLines( supplyLines, true );
    }

    private void DrawRectHighlightOverlays( Dictionary< Part, PartOverlayInfo > parts )
    {
        App.Graphics.Clear( null, null, 0 );

        // Conditionally fade in/out parts
        foreach ( var (pp, info) in parts )
        {
            // A part entering the highlight set starts at opacity 1 and then drops toward 0 over
            // PartHighlightTweenTime, clamped at 0.
            if ( info.Highlight )
            {
                if ( !_highlightOpacities.TryGetValue( pp, out var op ) )
                {
                    _highlightOpacities.Add( pp, op = new Wrapper< float >( 1f ) );
                }

                op.Value = Mathx.Max( op.Value - ( App.Clock.DeltaTime / (Time) Rules.PartHighlightTweenTime ),
                    0f );
            }
        }

        using var partsToRemove = TempList< Part >.Alloc();
        // Parts that are no longer highlighted, or absent this frame, rise back toward 1 and are
        // scheduled for removal once they reach it.
        foreach ( var (hp, o) in _highlightOpacities )
        {
            if ( !parts.TryGetValue( hp, out var info ) || !info.Highlight )
            {
                o.Value = Mathx.Min(
                    o.Value + ( App.Clock.DeltaTime / (Time) Rules.PartHighlightTweenTime ), 1f );
                if ( o.Value >= 1f )
                {
                    // Removal is deferred because the dictionary is being enumerated here.
                    partsToRemove.Add( hp );
                }
            }
        }

        foreach ( var p in partsToRemove )
        {
            _highlightOpacities.Remove( p );
        }

        var prevStencilMode = App.Graphics.StencilBufferMode;
        App.Graphics.StencilBufferMode = new StencilBufferMode(
            0,
            1,
            1,
            StencilComparison.Always,
            StencilModification.ReplaceIfDepthTestPasses // Write 1 into the stencil buffer
        );

        // Every part still in the fade dictionary marks its rect in the stencil buffer, whatever
        // its current opacity, so the dim quad below leaves those rects uncovered.
        foreach ( var (hp, o) in _highlightOpacities )
        {
            Rules.PartHighlightNineSlice.Draw( hp.Rect, Direction.Zero, new Color( 1f, 1f, 1f, o.Value ) );
        }

        App.Graphics.StencilBufferMode = new StencilBufferMode(
            1,
            0,
            1,
            StencilComparison.NotEqual,
            StencilModification.KeepAll // Draw where the stencil buffer does not contain 1s
        );

        App.Graphics.SetToMaterial( null );
        // The dim quad is drawn in a unit orthographic transform instead of the ship transform,
        // with a material reset first.
        using ( App.Graphics.PushTransform( Matrix.ProjectionOrthographic( 1f, 1f, 1f ) ) )
        {
            App.Graphics.Draw( new Quad( new Rect( 0, 0, 1, 1 ), Rules.StorageHighlightDimColor ) );
        }

        // The earlier stencil mode is restored so that later drawing is not masked.
        App.Graphics.StencilBufferMode = prevStencilMode;
    }

    private void DrawSupplyLines( Dictionary< (Part producer, Part consumer), SupplyLineState > supplyLines, bool selected )
    {
        foreach ( var ((source, target), state) in supplyLines )
        {
            var isSelected = state == SupplyLineState.Selected;
            // Called once with false and once with true, so every line is drawn exactly once in
            // the order set by DrawOverlay.
            if (isSelected != selected) continue;
            
            var line = state switch
            {
                SupplyLineState.Dim => Rules.SupplyLineDim,
                SupplyLineState.Full => Rules.SupplyLineFull,
                SupplyLineState.Selected => Rules.SupplyLineSelected,
                _ => throw new ArgumentOutOfRangeException()
            };
            DrawSupplyLine( source, target, line );
        }
    }

    private void DrawSupplyLine( Part producer, Part consumer, CappedLine line )
    {
        // The camera scale enters as a square root. At scale 4 the factor is 2, which is passed to
        // the line and also speeds up the time-based offset u by 2 compared with scale 1.
        var sqrtOfScale = Mathx.Sqrt( Sim.Camera.UniformScale );
        var u = (float) App.Clock.Time * sqrtOfScale * Rules.SupplyLineUSpeed;

        // The line runs from the consumer's physical center to the producer's, both in ship-local
        // space.
        line.Draw(
            consumer.LocalPhysicalCenter,
            producer.LocalPhysicalCenter,
            Color.White,
            sqrtOfScale,
            u
        );
    }

    private void GetOverlayInfo(
        Ship                        ship,
        HashSet< Part >             producersInRect,
        Dictionary< Part, PartOverlayInfo > parts,
        Dictionary< (Part producer, Part consumer), SupplyLineState > supplyLines
    )
    {
        // The view rectangle is taken into ship space so that parts off screen can be skipped
        // cheaply.
        var shipViewRect = ship.TransformShapeFromWorld( Sim.WorldViewRect );

        // Restarts the list pool for this frame; lists handed out on the previous frame are reused
        // in the same order.
        var nextResourceListIndex = 0;

        using var selectedParts        = TempHashSet< Part >.Alloc();
        using var highlightedParts     = TempHashSet< Part >.Alloc();
        using var producersUnderCursor = TempHashSet< Part >.Alloc();

        // 1: For all resource producers and consumers, decide if they should be highlighted and/or declared full
        void _EvaluatePart( Part part, PartType type, ID< ResourceRules > resourceType )
        {
            // Parts outside the view get no entry at all, so they are neither highlighted nor
            // counted as targets.
            if ( !shipViewRect.IntersectsWith( (Rect) part.Rect ) ) return;
            if ( resourceType != ResourceRules.Stackable )
            {
                var rules = resourceType.GetResourceRules();
                if ( !rules.IsStackable )
                {
                    // For a non-stackable type, a consumer is skipped if the ship has no supplier
                    // of that type, and a producer is skipped if the ship has no consumer of it.
                    if ( type == PartType.Consumer && !ship.Rules.SupplierPartsByType.ContainsKey( resourceType ) ) return;
                    if ( type == PartType.Producer && !ship.Rules.ConsumerPartsByType.ContainsKey( resourceType ) ) return;
                }
            }
            
            // True when some highlighted part, other than this one, already targets this part as a
            // supplier.
            var isHighlightedTarget = highlightedParts.Count > 0 && 
                                      !highlightedParts.Contains( part ) && 
                                      highlightedParts.Any( hp => hp.IsSupplierTargetingPart( part ) );
                                     
            // With nothing selected, every part that is not a highlighted target takes this
            // branch; with a selection, only the selected parts and their mirrors do.
            if ( ( selectedParts.Count == 0 && !isHighlightedTarget ) || selectedParts.Contains( part ) )
            {
                var priority = GetPartPriority( type, false );
                // When there is no stored entry, oldInfo is default: IsProducer is false and
                // ResourceTypes is null, so a pooled list is taken.
                if ( !parts.TryGetValue( part, out var oldInfo ) || priority > oldInfo.OverridePriority )
                {
                    var info = new PartOverlayInfo
                    {
                        Highlight      = type == PartType.Producer,
                        Type         = type,
                        IsProducer     = oldInfo.IsProducer || type == PartType.Producer,
                        OverridePriority = priority,
                        ResourceTypes  = oldInfo.ResourceTypes ?? GetResourceTypesList(),
                    };
                    // A reused list still holds the previous winner's or the previous frame's
                    // types, so it is reset to just this type.
                    info.ResourceTypes.Clear();
                    info.ResourceTypes.Add( resourceType );

                    var hoveredResourceType = _toolbox.HoveredResourceType;
                    // Matching the hovered resource type wins over everything. Otherwise selected
                    // or hovered parts are Selected, and the rest are Pulsing producers or Dim
                    // consumers.
                    info.OverlayState = hoveredResourceType is { } rt && rt == resourceType
                        ? OverlayState.Selected
                        : selectedParts.Contains( part ) || producersUnderCursor.Contains( part ) 
                            ? OverlayState.Selected 
                            : type == PartType.Producer 
                                ? OverlayState.Pulsing 
                                : OverlayState.Dim;

                    parts[ part ] = info;
                }
                else if ( type == oldInfo.Type && priority == oldInfo.OverridePriority )
                {
                    // An equal-priority evaluation of the same kind, such as a second resource of
                    // one producer, adds its type to the list already stored.
                    oldInfo.ResourceTypes.Add( resourceType );
                }
            }
            else
            {
                // True only for consumers that some highlighted part could supply with this
                // resource type; these become the candidate targets shown while producers are
                // highlighted.
                var canHighlightProducer = type == PartType.Consumer && highlightedParts.Any( 
                    p => p.Rules.CanBeResourceSupplierOf( part.Rules ) && p.Rules.CanBeResourceSupplierForType( resourceType ) );

                var priority = GetPartPriority( type, canHighlightProducer );
                if ( !parts.TryGetValue( part, out var oldInfo ) || priority > oldInfo.OverridePriority )
                {
                    var info = new PartOverlayInfo
                    {
                        IsProducer     = oldInfo.IsProducer || type == PartType.Producer,
                        Highlight      = _selectedParts.Count > 0 
                            ? type == PartType.Consumer && canHighlightProducer 
                            : oldInfo.IsProducer || type == PartType.Producer,
                        Type         = type,
                        OverridePriority = priority,
                        ResourceTypes  = oldInfo.ResourceTypes ?? GetResourceTypesList()
                    };

                    info.ResourceTypes.Clear();
                    info.ResourceTypes.Add( resourceType );

                    if ( type == PartType.Consumer && canHighlightProducer )
                    {
                        // A candidate not yet targeted by any highlighted part pulses; one that is
                        // already targeted is shown as Selected.
                        info.OverlayState = !isHighlightedTarget &&
                                            !highlightedParts.Any( hp => hp.IsSupplierTargetingPart( part ) )
                            ? OverlayState.Pulsing
                            : OverlayState.Selected;
                    }
                    else
                    {
                        info.OverlayState = OverlayState.Dim;
                    }

                    parts[ part ] = info;
                }
                else if ( type == oldInfo.Type && priority == oldInfo.OverridePriority )
                {
                    oldInfo.ResourceTypes.Add( resourceType );
                }
            }
        }

        void _EvaluateSupplyLines( Part producer )
        {
            using var targets = TempList< Part >.Alloc();
            producer.GetSupplierTargets( targets );
            foreach ( var consumerPart in targets )
            {
                // With a selection, lines from selected producers are Selected and all others Dim.
                // Without one, lines from hovered producers are Selected and the rest Full.
                var state = selectedParts.Count > 0 
                    ? selectedParts.Contains( producer ) 
                        ? SupplyLineState.Selected 
                        : SupplyLineState.Dim
                    : producersUnderCursor.Contains( producer ) 
                        ? SupplyLineState.Selected 
                        : SupplyLineState.Full;
                // Keyed by the producer and consumer pair, so a pair that is evaluated again just
                // overwrites its state.
                supplyLines[ ( producer: producer, consumer: consumerPart ) ] = state;
            }
        }

        int GetPartPriority(PartType type, bool isValidTarget)
        {
            // Valid-target consumers get 2, other producers 1, everything else 0. Example: a grid
            // piece without a selection is stored as a producer at priority 1 and its consumer
            // pass at 0 is ignored. As a valid target, the consumer pass at 2 replaces it and
            // keeps IsProducer true.
            return isValidTarget ? type switch
            {
                PartType.Producer => 0,
                PartType.Consumer => 2,
                _ => throw new ArgumentOutOfRangeException( nameof( type ), type, null )
            } : type switch
            {
                PartType.Producer => 1,
                PartType.Consumer => 0,
                _ => throw new ArgumentOutOfRangeException( nameof( type ), type, null )
            };
        }

        // 2: Supply chain: follow supply lines forward from suppliers of the resource type
        void _ChainReaction( ID< ResourceRules > resourceType )
        {
            using var foundParts = TempHashSet< Part >.Alloc();
            using var foundLines = TempHashSet< (Part producer, Part consumer) >.Alloc();
            // Iterates a copy of the keys, so supplyLines values can be written inside the loop
            // without invalidating the enumeration.
            using var keys       = TempList< (Part producer, Part consumer) >.Alloc( supplyLines.Keys );

            bool anyFound;
            // Passes repeat until one adds no new line. Each line is taken at most once through
            // foundLines, so the loop ends within one pass more than the number of lines.
            do
            {
                anyFound = false;
                foreach ( var (source, target) in keys )
                {
                    if ( foundLines.Contains( ( source, target ) ) ) continue;
                    // A line qualifies if its source can supply this type or was reached earlier
                    // in the chain, and its target accepts this type.
                    if ( !source.Rules.CanBeResourceSupplierForType( resourceType ) &&
                         !foundParts.Contains( source ) ) continue;
                    if ( !target.Rules.CanBeResourceSupplierTargetForType( resourceType ) ) continue;

                    supplyLines[ ( source, target ) ] = SupplyLineState.Selected;
                    foundLines.Add( ( source, target ) );
                    anyFound = true;

                    // A target that can itself supply this type is recorded, so its own outgoing
                    // lines can qualify on a later pass.
                    if ( target.Rules.CanBeResourceSupplierForType( resourceType ) )
                    {
                        foundParts.Add( target );
                    }

                    if ( parts.TryGetValue( target, out var info ) )
                    {
                        info.OverlayState = OverlayState.Selected;
                        // The target's list is narrowed to the hovered type, unless it is exactly
                        // the single Stackable entry, which is kept.
                        if ( info.ResourceTypes.Count != 1 || info.ResourceTypes[ 0 ] != ResourceRules.Stackable )
                        {
                            info.ResourceTypes.Clear();
                            info.ResourceTypes.Add( resourceType );
                        }

                        // PartOverlayInfo is a struct, so the changed OverlayState must be written
                        // back to the dictionary.
                        parts[ target ] = info;
                    }
                }
            } while ( anyFound );
        }

        // Mirror of _ChainReaction that walks from targets back to their sources, selecting the
        // lines that feed a part of the hovered type and updating the sources instead.
        void _ChainReactionBackwards( ID< ResourceRules > resourceType )
        {
            using var foundParts = TempHashSet< Part >.Alloc();
            using var foundLines = TempHashSet< (Part producer, Part consumer) >.Alloc();
            using var keys       = TempList< (Part producer, Part consumer) >.Alloc( supplyLines.Keys );

            bool anyFound;
            do
            {
                anyFound = false;
                foreach ( var (source, target) in keys )
                {
                    if ( foundLines.Contains( ( source, target ) ) ) continue;
                    // A line qualifies if its target accepts this type or was reached earlier, and
                    // its source can supply this type.
                    if ( !target.Rules.CanBeResourceSupplierTargetForType( resourceType ) &&
                         !foundParts.Contains( target ) ) continue;
                    if ( !source.Rules.CanBeResourceSupplierForType( resourceType ) ) continue;

                    supplyLines[ ( source, target ) ] = SupplyLineState.Selected;
                    foundLines.Add( ( source, target ) );
                    anyFound = true;

                    if ( source.Rules.CanBeResourceSupplierTargetForType( resourceType ) )
                    {
                        foundParts.Add( source );
                    }

                    if ( parts.TryGetValue( source, out var info ) )
                    {
                        info.OverlayState = OverlayState.Selected;
                        if ( info.ResourceTypes.Count != 1 || info.ResourceTypes[ 0 ] != ResourceRules.Stackable )
                        {
                            info.ResourceTypes.Clear();
                            info.ResourceTypes.Add( resourceType );
                        }
                        parts[source] = info;
                    }
                }
            } while ( anyFound );
        }

        List< ID< ResourceRules > > GetResourceTypesList()
        {
            // Lists are handed out in order from the persistent pool, and new ones are created
            // only once the pool is used up.
            if ( nextResourceListIndex < _resourceTypeLists.Count )
            {
                return _resourceTypeLists[ nextResourceListIndex++ ];
            }

            var list = new List< ID< ResourceRules > >();
            _resourceTypeLists.Add( list );
            nextResourceListIndex++;
            return list;
        }

        var hoveredResourceType = _toolbox.HoveredResourceType;
        // While a resource type is hovered, the part selection is ignored for this frame and the
        // overlay follows the hover state.
        if ( hoveredResourceType == null )
        {
            // The selection is also ignored while a selection or append drag is held, so the
            // preview reflects the drag rather than the old selection.
            if ( _selectedParts.Count > 0 && !Inputs.Game.AppendSelection && !Inputs.Game.Selection )
            {
                foreach ( var part in _selectedParts )
                {
                    selectedParts.Add( part );
                    // Mirrors that are themselves selected are already added by their own
                    // iteration, so they are skipped here.
                    selectedParts.AddRange( GetMirroredParts( part ) );
                }
            }
        }

        // Highlighted parts are the effective selection if there is one; otherwise they are the
        // hovered producers and all of their mirrors.
        if ( selectedParts.Count > 0 )
        {
            highlightedParts.AddRange( selectedParts );
        }
        else
        {
            foreach ( var part in producersInRect )
            {
                highlightedParts.Add( part );
                highlightedParts.AddRange( GetMirroredParts( part, false ) );
            }
        }

        foreach ( var part in producersInRect )
        {
            producersUnderCursor.Add( part );
            producersUnderCursor.AddRange( GetMirroredParts( part, false ) );
        }

        // Producers are evaluated before consumers and grid pieces. The order matters because an
        // equal priority never replaces an entry that already exists.
        foreach ( var producer in BaseResourceStorage.GetAllSuppliersOnShip( ship ) )
        {
            if ( !producer.Rules.SuppliesResources ) continue;
            _EvaluatePart( producer.Part, PartType.Producer, producer.ResourceType );
            _EvaluateSupplyLines( producer.Part );
        }

        foreach ( var consumer in ResourceConsumer.GetAllOnShip( ship ) )
        {
            _EvaluatePart( consumer.Part, PartType.Consumer, consumer.ResourceType );
        }

        // Each grid piece is evaluated as both producer and consumer under the Stackable type, and
        // its outgoing lines are added too.
        foreach ( var piece in FlexResourceGrid.GetAllOnShip( ship ) )
        {
            _EvaluatePart( piece.Part, PartType.Producer, ResourceRules.Stackable );
            _EvaluatePart( piece.Part, PartType.Consumer, ResourceRules.Stackable );
            _EvaluateSupplyLines( piece.Part );
        }

        // The chain passes run last, so they override the states set by the line and part
        // evaluations above.
        if ( _toolbox.HoveredResourceType is { } resourceType )
        {
            _ChainReaction( resourceType );
            _ChainReactionBackwards( resourceType );
        }
    }
    
    #endregion

    #region Events

    private void OnClearTargetsClicked( object? sender, EventArgs e )
    {
        // Every selected part is on the current ship after culling, so the first part's ship
        // stands for the whole selection.
        var ship = _selectedParts.FirstOrDefault()?.Ship;
        if ( ship == null ) return;
        
        using var updates = ResourcesUpdateInfo.Alloc( ship );

        foreach ( var source in _selectedParts )
        {
            updates.ClearSupplierTargets( source );
            // Mirrors that are themselves selected are excluded, so they are not cleared twice.
            foreach ( var targets in GetMirroredParts( source ) )
            {
                updates.ClearSupplierTargets( targets );
            }
        }

        // Same record, network and unsaved sequence as the target edits in Input.
        ship.ResourcesHistory.RegisterUpdate( updates );
        Game.NetManager.EnqueueInput( new MPUpdateResourcesInput( updates ) );
        ship.Metadata.HasUnsavedChanges = true;
    }
    
    #endregion

    #region Helper methods

    /// <summary>
    /// Lazy iterator. A part with no ship yields nothing, and with excludeSelected left true,
    /// mirrors that are in the selection are skipped.
    /// </summary>
    private IEnumerable< Part > GetMirroredParts( Part part, bool excludeSelected = true )
    {
        if ( part.Ship == null ) yield break;
        foreach ( var mirroredPart in part.Ship.Parts.GetMirroredParts( part, MirrorClass.Build, false ) )
        {
            if ( !excludeSelected || !_selectedParts.Contains( mirroredPart ) )
                yield return mirroredPart;
        }
    }

    private static IEnumerable< (Part source, Part target) > GetMirroredSourceTargetPairs( Part source, Part target )
    {
        // A source with no ship yields an empty sequence, so callers can loop without checking for
        // null.
        return source.Ship?.Parts.GetMirroredSourceTargetPairs( source, target, MirrorClass.Build ) ??
               Enumerable.Empty< (Part source, Part target) >();
    }

    #endregion
}
