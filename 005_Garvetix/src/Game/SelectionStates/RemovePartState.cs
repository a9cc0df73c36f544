/*
 * Handles the tool that removes blueprint parts and doors from the single selected ship, in build
 * mode. Each frame the overlay previews what a click would do. It trial-removes the hovered door
 * and its mirrored doors, or the parts under the brush and their mirrored parts, on a
 * ShipUpdateInfo that is never applied, and it shows the cost plus, for a single part, the crew
 * paths. Input repeats the same selection and applies it with TryApplyUpdate. When nothing can be
 * removed, input briefly applies a non-permanent removal to learn which remaining parts would
 * become invalid, flashes those parts, and then reverts. The latches _removingDoors and
 * _removingParts keep one press working on doors only or on parts only.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Game.SelectionStates;

internal class RemovePartState(
    GameRoot game, IBuildModeProvider buildModeProvider )
    :
    BaseBuildState(game, buildModeProvider),
    TileBrush.IBrushable
{
    /// <summary>
    /// Set while the button stays held after a door was removed. While it is set, the door branch
    /// keeps running even off a door and the part branch is skipped; releasing the button clears
    /// it.
    /// </summary>
    private bool _removingDoors;
    /// <summary>
    /// Set for the whole of a press that began in the part branch. While it is set, door lookup is
    /// skipped, so dragging over a door does not switch the tool to doors mid-stroke.
    /// </summary>
    private bool _removingParts;

    /// <summary>
    /// Holds the button state from the previous part-branch frame. It decides whether a frame
    /// continues a stroke and whether _startLoc is kept.
    /// </summary>
    private bool _isPressed;

    /// <summary>
    /// The drag origin in ship cells. It is reset on each new press, or on any frame that is not
    /// part of a stroke.
    /// </summary>
    private IntVector2 _startLoc;
    /// <summary>
    /// The cell where the last stroke was released. In append shape mode it becomes the next
    /// stroke's origin, so shapes chain end to end.
    /// </summary>
    private IntVector2? _appendStartLoc;

    public override bool IsBrushCompatible => true;

    /// <summary>
    /// Crew paths for _lastHoverPart. They are cached across frames and rebuilt only when the
    /// hovered part changes.
    /// </summary>
    private readonly List<(List<IntVector2> Path, CappedLine Line)> _crewPaths = [];
    private readonly StringBuilder _extraCursorText = new();
    private BlueprintPart? _lastHoverPart;

    /// <summary>
    /// Clearing the hover part forces the crew paths to be rebuilt the next time this state draws.
    /// </summary>
    public override void OnDeselected() => this._lastHoverPart = null;

    protected override void DrawOverlayImpl()
    {
        var ship = this.Sim.PlayerInput.GetSingleSelectedShip( forBuild: true );
        if ( ship == null)
        {
            this._lastHoverPart = null;
            return;
        }

        using var shipScope = App.Graphics.PushTransformMultiply( ship.WorldTransform );

        // No door is looked up while a part stroke is in progress, so the part preview stays in
        // charge.
        var blueprintDoor = this._removingParts
            ? null
            : ship.BlueprintDoors.GetDoorUnderWorldPoint( this.Sim.WorldMouseLoc );

        if ( blueprintDoor != null )
        {
            using var updateInfo = ShipUpdateInfo.Alloc( ship );

            var doorLocation = blueprintDoor.Location;
            var rect = Rect.CenteredOn(
                doorLocation.Center,
                blueprintDoor.Rules.GetDoorSize( blueprintDoor.Location.Orientation ) );

            this.DrawRect(
                rect,
                Rules.RemovePartLineColor,
                Rules.RemovePartColor );

            this.DrawRemovePartXRect( rect );
            // The update is permanent except while blueprints are being edited; the same flag is
            // used in InputImpl.
            updateInfo.RemoveBlueprintDoor( blueprintDoor, permanent: !this.IsEditingBlueprints );

            // Mirrored doors go into the same update, so they are outlined and their cost is
            // counted together with the hovered door.
            foreach ( var mirroredDoor in GetMirroredDoors( blueprintDoor ) )
            {
                doorLocation = mirroredDoor.Location;
                rect = Rect.CenteredOn(
                    doorLocation.Center,
                    mirroredDoor.Rules.GetDoorSize( mirroredDoor.Location.Orientation ) );

                this.DrawRect(
                    rect,
                    Rules.RemovePartLineColor,
                    Rules.RemovePartColor );

                this.DrawRemovePartXRect( rect );
                updateInfo.RemoveBlueprintDoor( mirroredDoor, permanent: !this.IsEditingBlueprints );
            }

            var cost = GetCost( updateInfo );
            this.DrawCostTextUnderCursor( cost );

            // With a door hovered no part is hovered, so the cached crew paths are rebuilt once
            // the cursor is back over a part.
            this._lastHoverPart = null;
        }
        else if ( !this._removingDoors )
        {
            using var partsToRemove = TempHashSet<BlueprintPart>.Alloc();
            using var cursorText = TempStringBuilder.Alloc(out var cursorTextBuilder);

            this.GetPartsToRemove(
                ship,
                partsToRemove,
                out var partLocPoint,
                out var showDevString,
                cursorTextBuilder );

            if ( partsToRemove.Count > 0 )
            {
                using var updateInfo = ShipUpdateInfo.Alloc( ship );

                foreach ( var part in partsToRemove )
                {
                    // The flag comes from GetPartsToRemove and is true when any part in the set
                    // provides buffs. Buff info is then drawn for every part in the set.
                    if ( showDevString )
                        this.DrawBuffInfoForPart( part );

                    this.DrawRect(
                        part.Rect,
                        Rules.RemovePartLineColor,
                        Rules.RemovePartColor );

                    this.DrawRemovePartXRect( part.Rect );
                    // This is a preview only, so the invalid reasons are discarded. The update is
                    // disposed at the end of the block without being applied.
                    updateInfo.TryRemoveBlueprintPart(
                        part,
                        permanent: !this.IsEditingBlueprints,
                        out _,
                        includeMirrored: true );
                }

                // The paths come from GetPartsToRemove and are non-empty only when exactly one
                // part is in the set.
                this.DrawCrewPaths( this._crewPaths );

                var cost = GetCost( updateInfo );
                this.DrawCostTextUnderCursor( cost, cursorTextBuilder.ToString() );
            }
            else if ( cursorTextBuilder.Length > 0 )
            {
                this.DrawTextUnderCursor( cursorTextBuilder.ToString() );
            }
        }
    }

    protected override void InputImpl()
    {
        this.Game.Cursor = Rules.RemovePartCursor;

        var ship = this.Sim.PlayerInput.GetSingleSelectedShip( true );
        if ( ship == null) return;

        var blueprintDoor = this._removingParts
            ? null
            : ship.BlueprintDoors.GetDoorUnderWorldPoint( this.Sim.WorldMouseLoc );

        var localMouseLoc = ship.TransformPointFromWorld( this.Sim.WorldMouseLoc );
        var mouseTileLoc = GetPartLoc( localMouseLoc, IntVector2.One );

        // A door stroke keeps this branch active even after the cursor leaves the door, so parts
        // are never removed during that press.
        if ( blueprintDoor != null || this._removingDoors )
        {
            if ( Settings.PartToolTips )
            {
                this.Game.Gui.GameObjectForToolTip = blueprintDoor!;
            }

            // Each held frame removes whatever door is under the cursor, so dragging across
            // several doors removes them one after another.
            if ( Garvetix.Input.Inputs.Game.UseTool )
            {
                if ( blueprintDoor != null )
                {
                    using var updateInfo = ShipUpdateInfo.Alloc( ship );

                    updateInfo.RemoveBlueprintDoor(
                        blueprintDoor,
                        permanent: !this.IsEditingBlueprints );

                    foreach ( var mirroredDoor in GetMirroredDoors( blueprintDoor ) )
                    {
                        updateInfo.RemoveBlueprintDoor(
                            mirroredDoor,
                            permanent: !this.IsEditingBlueprints );
                    }

                    this.TryApplyUpdate(
                        updateInfo,
                        worldCenter: blueprintDoor.WorldCenter );

                    this._removingDoors = true;
                }
            }
            else
            {
                // Releasing the button ends the door stroke, so the next frame can reach the part
                // branch again.
                this._removingDoors = false;
            }
        }
        else if ( !this._removingDoors )
        {
            if ( Settings.PartToolTips )
            {
                var part = ship.BlueprintParts[ mouseTileLoc, PartRectType.Normal ];
                this.Game.Gui.GameObjectForToolTip = part;
            }

            var useDragMode = this._buildModeProvider.Brush?.UseDragMode == true;
            // These are the same rules as the decal tool. In drag mode the press and hold frames
            // only track, and the release frame performs; without drag mode every held frame
            // performs.
            var shouldPerformAction =
                Garvetix.Input.Inputs.Game.UseTool.WasPressed
                || ( this._isPressed
                     && ( Garvetix.Input.Inputs.Game.UseTool
                          || ( useDragMode
                               && Garvetix.Input.Inputs.Game.UseTool.WasReleased ) ) );

            if ( shouldPerformAction )
            {
                using var partsToRemoveCopy = TempList<BlueprintPart>.Alloc(); // Clone this to avoid collection being changed error after doing updateInfo.TryRemoveBlueprintPart since a part can be removed that updates parent collections
                using var partsToRemove = TempHashSet<BlueprintPart>.Alloc();

                this.GetPartsToRemove(
                    ship,
                    partsToRemove,
                    out var worldCenter,
                    out _ );

                partsToRemoveCopy.AddRange( partsToRemove );

                // In drag mode, parts are removed only on the release frame, so the whole shape
                // goes in one update.
                if ( partsToRemoveCopy.Count > 0
                     && ( !useDragMode
                          || Garvetix.Input.Inputs.Game.UseTool.WasReleased ) )
                {
                    using var updateInfo = ShipUpdateInfo.Alloc( ship );

                    var removedSomething = updateInfo.TryRemoveBlueprintParts(
                        partsToRemoveCopy,
                        permanent: !this.IsEditingBlueprints,
                        out var invalidReasons,
                        includeMirrored: true );

                    if ( removedSomething )
                    {
                        this.TryApplyUpdate( updateInfo, worldCenter );
                    }
                    else
                    {
                        // Nothing could be removed. The update is rebuilt without the permanent
                        // flag and applied to the blueprints, so that UpdateValidity marks the
                        // remaining parts that this removal would leave invalid.
                        updateInfo.Clear();

                        updateInfo.TryRemoveBlueprintParts(
                            partsToRemoveCopy,
                            permanent: false,
                            out invalidReasons,
                            includeMirrored: true );

                        updateInfo.ApplyBlueprints();
                        ship.BlueprintParts.UpdateValidity();

                        foreach ( var part in ship.BlueprintParts.InvalidParts )
                        {
                            this.FlashProhibitingPart( part, false );
                        }

                        // Applying the reverse update and revalidating puts the blueprints back as
                        // they were. Only the flashes and the error sound remain.
                        using var reverse = updateInfo.Reverse();
                        reverse.ApplyBlueprints();
                        ship.BlueprintParts.UpdateValidity();

                        this.PlayErrorSound();
                    }
                }

                // This is set even when nothing was removed, so door lookup stays off until the
                // button is released.
                this._removingParts = true;
                this._isPressed = Garvetix.Input.Inputs.Game.UseTool;
            }
            else
            {
                this._removingParts = false;
                this._isPressed = false;
            }
        }
    }

    /// <summary>
    /// Collects the blueprint parts on the brush's tiles, with their mirrored copies. In drag mode
    /// the shape runs from the press tile (or, in append mode, the end of the last shape) to the
    /// cursor tile. A single hovered part also gets its crew paths, with their text added to
    /// <paramref name="cursorText"/> when that is non-null; <paramref name="buffOrDebuffRemoved"/>
    /// tells whether a part that gives buffs would go.
    /// </summary>
    private void GetPartsToRemove(
        Ship ship,
        HashSet<BlueprintPart> parts,
        out Vector2 worldCenter,
        out bool buffOrDebuffRemoved,
        StringBuilder? cursorText = null )
    {
        var brush = this._buildModeProvider.Brush;
        // The brush's cursor offset is added in ship space before the point is converted to a
        // cell, so the brush can be centred away from the mouse point.
        var curLoc = Ship.GetCellFromShipLoc( ship.TransformPointFromWorld( this.Sim.WorldMouseLoc ) + brush.CursorOffset );
        // The origin is kept only while a stroke continues. A new press, or a frame outside a
        // stroke, moves it to the cursor, or to the last release cell in append mode.
        if ( Garvetix.Input.Inputs.Game.UseTool.WasPressed || !this._isPressed )
            this._startLoc = Garvetix.Input.Inputs.Design.AppendShapeMode && this._appendStartLoc.HasValue ? this._appendStartLoc.Value : curLoc;
        // The append origin is recorded on the release frame. By then _startLoc has already been
        // used for this frame's shape.
        if ( Garvetix.Input.Inputs.Game.UseTool.WasReleased )
            this._appendStartLoc = curLoc;

        using ( var tiles = TempList<IntVector2>.Alloc() )
        {
            // Outside drag mode the shape runs from the cursor to the cursor, so only the brush
            // footprint at the cursor is used.
            brush.GetTiles( brush.UseDragMode ? this._startLoc : curLoc, curLoc, tiles, ship, this, cursorText );
            foreach ( var tile in tiles )
            {
                // A part that covers several brush tiles is added once. Its mirrored parts are
                // added only the first time, so a 2x2 part under four tiles walks its mirrored
                // parts just once.
                if ( ship.BlueprintParts[ tile, PartRectType.Normal ] is not { } part || !parts.Add( part ) )
                    continue;
                foreach ( var mirrored in GetMirroredParts( part ) )
                    parts.Add( mirrored );
            }
        }

        // When the set is empty the mouse point is kept, so worldCenter is never left unset.
        worldCenter = this.Sim.WorldMouseLoc;
        buffOrDebuffRemoved = false;
        IntRect? bounds = null;
        foreach ( var part in parts )
        {
            // The bounds grow to cover every part. For example, parts at x 0..2 and x 4..5 give a
            // box from x 0 to x 5, whose centre is then moved into world space.
            bounds = bounds is { } b ? IntRect.BoundRects( b, part.Rect ) : part.Rect;
            // A part counts when any of its rule components is a buff provider.
            buffOrDebuffRemoved |= part.Rules.Components.OfType<BasePartBuffProviderRules>().Any();
        }
        if ( bounds is { } r )
            worldCenter = ship.TransformPointToWorld( ( (Rect)r ).Center );

        // Crew paths are worked out again only when the hovered part changes.
        var hoverPart = parts.Count == 1 ? parts.First() : null;
        if ( hoverPart != this._lastHoverPart )
        {
            this._crewPaths.Clear();
            this._extraCursorText.Clear();
            if ( hoverPart != null )
                GetCrewPathInfo( ship, hoverPart, this._crewPaths, this._extraCursorText, ( p, id ) => GetToggleMode( ship, p, id ) );
            this._lastHoverPart = hoverPart;
        }
        // The cached path text is appended on its own line after any text the brush wrote. This
        // runs every frame, even when the paths were not rebuilt.
        if ( cursorText != null && this._extraCursorText.Length > 0 )
        {
            if ( cursorText.Length > 0 )
                cursorText.AppendLine();
            cursorText.Append( this._extraCursorText );
        }
    }

    bool TileBrush.IBrushable.IsProhibitedTile(
        Ship ship,
        IntVector2 tile,
        out bool inBounds )
    {
        // Unlike the decal tool, the bounds here are the unexpanded MaxBorders.
        inBounds = ship.Rules.MaxBorders.Contains( tile );
        return !inBounds
               && !ship.BlueprintParts.HasPartAt( tile, PartRectType.Normal );
    }

    object? TileBrush.IBrushable.GetTileType( Ship ship, IntVector2 tile )
        => ship.BlueprintParts[ tile, PartRectType.Normal ]?.Rules;
}
