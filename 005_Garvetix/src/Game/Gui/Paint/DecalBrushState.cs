/*
 * Places copies of one roof decal on the selected ship, either singly at the cursor or on each
 * tile of the paint mode's brush, by filling the decal set that its base class asks for in
 * UpdateAddedDecals. The pose is a quarter-turn rotation of 0 to 3 plus an X flip, along with the
 * cursor's offset from the decal centre. The rotate and flip context buttons change these values,
 * and each click also clears the cached decal location so the next update rebuilds the set.
 * UpdateAddedDecals tracks the press start, the append start and the inputs from the last rebuild,
 * and it rebuilds only when one of them changes. The base asks the override hooks whether brush
 * rules apply, and the brush calls back through IBrushable to test tiles.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Paint
{
    internal class DecalBrushState : BaseAddDecalsState, TileBrush.IBrushable
    {
        /// <summary>
        /// Offset from the cursor to the decal's centre, in ship units. It is turned and mirrored
        /// along with the decal so the cursor stays on the same point of it.
        /// </summary>
        private Vector2 _mouseLocOffset;
        private readonly bool _allowBrushes;
        /// <summary>
        /// Where the decal being moved used to sit. GrabbedDecalLoc reports it until the first
        /// Executed event clears it.
        /// </summary>
        private IntVector2? _grabbedDecalLoc;

        /// <summary>
        /// Quarter turns, kept within 0 to 3 by the rotate handlers.
        /// </summary>
        private int _decalRot;
        private bool _decalFlipX;
        private IntVector2 _startDecalLoc;
        /// <summary>
        /// End cell of the last finished shape. It stays null until the tool button is first
        /// released.
        /// </summary>
        private IntVector2? _appendStartDecalLoc;
        /// <summary>
        /// The inputs seen at the last rebuild. Setting _prevDecalLoc to null forces the next
        /// update to rebuild, because no real cell equals null.
        /// </summary>
        private IntVector2? _prevDecalLoc;
        private IntVector2? _prevStartDecalLoc;
        private TileBrush _prevBrush;
        private bool _prevRestrictShapeMode;

        /// <summary>
        /// Brush message from the last rebuild. It is returned again on every update that skips
        /// rebuilding.
        /// </summary>
        private string _cursorText;

        /// <summary>
        /// Created on the first call to GetContextButtons and reused afterwards.
        /// </summary>
        private ImageButton _rotateLeftBtn;
        private ImageButton _rotateRightBtn;
        private ImageButton _flipXBtn;
        private ImageButton _flipYBtn;

        
        public ShipRules ShipRules { get; }

        public string DecalID { get; }
        
        /// <summary>
        /// Brush rules apply only if the constructor allowed them and the decal's definition
        /// accepts them. GrabDecalState passes allowBrushes false, so a grabbed decal is placed
        /// singly.
        /// </summary>
        public override bool IsBrushCompatible => _allowBrushes && ShipRules.Roofs.RoofDecals[DecalID].IsBrushCompatible;

        
        public DecalBrushState(GameRoot game, ShipRules shipRules, string decalID, IPaintModeProvider paintModeProvider, Func<Ship, Color> getDecalColor,
            Func<DecalLayer> getLayer, int rotation = 0, bool flipX = false, Vector2 mouseLocOffset = new Vector2(),
            bool allowBrushes = true, IntVector2? grabbedDecalLoc = null) : base(game, paintModeProvider, getDecalColor, getLayer)
        {
            ShipRules = shipRules ?? throw new ArgumentNullException(nameof(shipRules));
            DecalID = decalID;
            _mouseLocOffset = mouseLocOffset;
            _allowBrushes = allowBrushes;
            _grabbedDecalLoc = grabbedDecalLoc;
            _decalRot = rotation;
            _decalFlipX = flipX;
            // The grabbed decal is taken off by the first placement only.
            if (grabbedDecalLoc.HasValue)
                Executed += (_, _) => _grabbedDecalLoc = null;
        }

        protected override IntVector2? GrabbedDecalLoc => _grabbedDecalLoc;

        public override void GetContextButtons(List<Widget> btns)
        {
            base.GetContextButtons(btns);
            btns.Add(_rotateLeftBtn ?? (_rotateLeftBtn = CreateRotateLeftBtn()));
            btns.Add(_rotateRightBtn ?? (_rotateRightBtn = CreateRotateRightBtn()));
            btns.Add(_flipXBtn ?? (_flipXBtn = CreateFlipXBtn()));
            btns.Add(_flipYBtn ?? (_flipYBtn = CreateFlipYBtn()));
        }

        protected override bool CanEdit(Ship ship)
        {
            // Only ships whose Rules is this state's ShipRules can take the decal.
            return ship.Rules == ShipRules;
        }

        private void OnRotateLeftClicked(object sender, EventArgs e)
        {
            // Turning left from 0 wraps to 3. The offset is turned the opposite way to
            // OnRotateRightClicked, so the cursor stays at the same point of the turned decal.
            if (_decalRot > 0)
            {
                _decalRot--;
            }
            else
            {
                _decalRot = 3;
            }
            // Clearing the cached location makes the next UpdateAddedDecals rebuild the decals
            // with the new pose.
            _prevDecalLoc = null;
            _mouseLocOffset = -_mouseLocOffset.Perp();
        }
        
        private void OnRotateRightClicked(object sender, EventArgs e)
        {
            if (_decalRot < 3)
            {
                _decalRot++;
            }
            else
            {
                _decalRot = 0;
            }
            _prevDecalLoc = null;
            _mouseLocOffset = _mouseLocOffset.Perp();
        }
        
        private void OnFlipXClicked(object sender, EventArgs e)
        {
            _decalFlipX = !_decalFlipX;
            // Mirroring across X reverses the direction of a quarter turn, so turns 1 and 3 swap,
            // while half turns are unchanged.
            switch (_decalRot)
            {
                case 1: _decalRot = 3; break;
                case 3: _decalRot = 1; break;
            }
            _prevDecalLoc = null;
            // The offset is mirrored the same way as the decal.
            _mouseLocOffset.X = -_mouseLocOffset.X;            
        }
        
        private void OnFlipYClicked(object sender, EventArgs e)
        {
            // The pose keeps only an X flip, so a Y flip is stored as an X flip plus a half turn.
            // That half turn swaps 0 and 2, and for 1 and 3 it cancels the reversal that the
            // mirror causes.
            _decalFlipX = !_decalFlipX;
            switch (_decalRot)
            {
                case 0: _decalRot = 2; break;
                case 2: _decalRot = 0; break;
            }
            _prevDecalLoc = null;
            _mouseLocOffset.Y = -_mouseLocOffset.Y;
        }

        /// <summary>
        /// A single decal sits centred on the cursor (plus the grab offset); a brush places one at
        /// each of its tiles, from the press tile (or, in append mode, the end of the last shape)
        /// to the cursor tile in drag mode. The set is rebuilt only when one of those changes.
        /// </summary>
        protected override bool UpdateAddedDecals(Ship ship, Vector2 shipMouseLoc, HashSet<Decal> decals, bool force, out string cursorText)
        {
            // The brush is read fresh on every update, so switching brushes counts as a change in
            // the test below.
            var brush = IsBrushCompatible ? _paintModeProvider.Brush : null;
            IntVector2 decalLoc;
            if (brush != null)
            {
                // With a brush, the decal cell is the cell under the cursor, shifted by the
                // brush's own cursor offset.
                decalLoc = Ship.GetCellFromShipLoc(shipMouseLoc + brush.CursorOffset);
            }
            else
            {
                // A single decal is sized for its current turn, and subtracting half that size
                // from the centre point gives its top-left cell, rounded. For example, a cursor at
                // (10.2, 4.3) with zero offset and size (3, 2) gives (8.7, 3.3), which rounds to
                // cell (9, 3).
                var size = ShipRules.Roofs.RoofDecals[DecalID].GetSize(_decalRot);
                var loc = shipMouseLoc + _mouseLocOffset - (Vector2)size / 2f;
                decalLoc = new IntVector2((int)Mathx.Round(loc.X), (int)Mathx.Round(loc.Y));
            }

            // The shape starts where the press was; while the button is up it follows the cursor.
            if (Inputs.Game.UseTool.WasPressed || !_isPressed)
            {
                // In append mode, once a shape has been finished, the next shape starts at the end
                // of that one, so shapes chain end to end.
                _startDecalLoc = Inputs.Design.AppendShapeMode && _appendStartDecalLoc.HasValue
                    ? _appendStartDecalLoc.Value
                    : decalLoc;
            }
            // The end of a finished shape is where an appended one starts.
            if (Inputs.Game.UseTool.WasReleased)
            {
                _appendStartDecalLoc = decalLoc;
            }

            bool restrictShapeMode = Inputs.Design.RestrictShapeMode;
            // Rebuilding is skipped while nothing that shapes the set has changed, and force makes
            // it unconditional. The first call always rebuilds, because _prevDecalLoc starts as
            // null.
            if (force || decalLoc != _prevDecalLoc || _startDecalLoc != _prevStartDecalLoc || brush != _prevBrush
                || restrictShapeMode != _prevRestrictShapeMode)
            {
                _prevDecalLoc = decalLoc;
                _prevStartDecalLoc = _startDecalLoc;
                _prevBrush = brush;
                _prevRestrictShapeMode = restrictShapeMode;
                _cursorText = null;
                // The set is cleared and refilled only on a rebuild. Otherwise the decals from the
                // last rebuild stay in it and are counted.
                decals.Clear();
                if (brush != null)
                {
                    // The pooled list and string builder are returned when the using blocks end,
                    // so the decals and the text are copied out inside them.
                    using (var tiles = TempList<IntVector2>.Alloc())
                    using (var sb = TempStringBuilder.Alloc(out var builder))
                    {
                        // A drag-mode brush spans from the press or append start to the cursor,
                        // while other brushes get the cursor cell as both ends. The brush receives
                        // this state as IBrushable to test tiles and may write a message into the
                        // builder.
                        brush.GetTiles(brush.UseDragMode ? _startDecalLoc : decalLoc, decalLoc, tiles, ship, this, builder);
                        foreach (var tile in tiles)
                            decals.Add(new Decal(DecalID, tile, _decalRot, _decalFlipX, false));
                        // The text is kept only if the brush wrote some. Otherwise the cursor text
                        // stays null from the reset above.
                        if (builder.Length > 0)
                            _cursorText = builder.ToString();
                    }
                }
                else
                {
                    decals.Add(new Decal(DecalID, decalLoc, _decalRot, _decalFlipX, false));
                }
            }

            cursorText = _cursorText;
            // Returns false when the brush produced no tiles.
            return decals.Count > 0;
        }

        protected override bool ForceAllowOverwrite()
        {
            // This hook and the four below switch the base's placing rules between single-decal
            // mode and the active brush's settings. Because IsBrushCompatible is checked first,
            // Brush is read only when brush rules apply.
            return IsBrushCompatible && _paintModeProvider.Brush.AlwaysAllowOverwrite;
        }

        protected override bool PreventSameClickOverwrite()
        {
            return !IsBrushCompatible;
        }

        protected override bool AllowOverlappingMirrors()
        {
            return IsBrushCompatible;
        }

        /// <summary>
        /// A drag-mode brush places its shape once, on release, as the erase tool removes one.
        /// </summary>
        protected override bool ExecuteOnRelease()
        {
            return IsBrushCompatible && _paintModeProvider.Brush.UseDragMode;
        }

        protected override bool ExecuteOnPressOnly()
        {
            return IsBrushCompatible && _paintModeProvider.Brush.ExecuteOnPressOnly;
        }

        bool TileBrush.IBrushable.IsProhibitedTile(Ship ship, IntVector2 tile, out bool inBounds)
        {
            // A tile counts as in bounds up to one cell beyond the ship's maximum borders. A tile
            // is prohibited when it neither holds a part nor touches one, so brushes paint over
            // and right around the hull.
            inBounds = ship.Rules.MaxBorders.Inflate(1).Contains(tile);
            return !ship.Parts.HasPartAt(tile) && !ship.Parts.HasPartAdjacentTo(new IntRect(tile, IntVector2.One));
        }

        object TileBrush.IBrushable.GetTileType(Ship ship, IntVector2 tile)
        {
            // The tile type is the ID of the decal at that tile on the current layer, or null when
            // there is none. This lets the brush tell tiles apart.
            Decal? decal = ship.DecalLayers[_getLayer()][tile];
            if (decal != null)
            {
                return decal.Value.ID;
            }
            return null;
        }

        private ImageButton CreateRotateLeftBtn()
        {
            // All four buttons share the square button style at 50 by 50, a localized tooltip and
            // a design hotkey, and each one is wired to its handler here.
            var btn = new ImageButton(Rules.RotateLeftSprite);
            btn.CopySettingsFrom(Garvetix.Gui.WidgetRules.Instance.SquareButton);
            btn.Size = new IntVector2(50, 50);
            btn.ToolTips.TextProvider = Localization.Strings.KeyString("PaintBox/RotateLeftTip");
            btn.Hotkey = Inputs.Design.RotateLeft;
            btn.Clicked += OnRotateLeftClicked;
            return btn;
        }
        
        private ImageButton CreateRotateRightBtn()
        {
            var btn = new ImageButton(Rules.RotateRightSprite);
            btn.CopySettingsFrom(Garvetix.Gui.WidgetRules.Instance.SquareButton);
            btn.Size = new IntVector2(50, 50);
            btn.ToolTips.TextProvider = Localization.Strings.KeyString("PaintBox/RotateRightTip");
            btn.Hotkey = Inputs.Design.RotateRight;
            btn.Clicked += OnRotateRightClicked;
            return btn;
        }
        
        private ImageButton CreateFlipXBtn()
        {
            var btn = new ImageButton(Rules.FlipHorizontalSprite);
            btn.CopySettingsFrom(Garvetix.Gui.WidgetRules.Instance.SquareButton);
            btn.Size = new IntVector2(50, 50);
            btn.ToolTips.TextProvider = Localization.Strings.KeyString("PaintBox/FlipXTip");
            btn.Hotkey = Inputs.Design.FlipX;
            btn.Clicked += OnFlipXClicked;
            return btn;
        }
        
        private ImageButton CreateFlipYBtn()
        {
            var btn = new ImageButton(Rules.FlipVerticalSprite);
            btn.CopySettingsFrom(Garvetix.Gui.WidgetRules.Instance.SquareButton);
            btn.Size = new IntVector2(50, 50);
            btn.ToolTips.TextProvider = Localization.Strings.KeyString("PaintBox/FlipYTip");
            btn.Hotkey = Inputs.Design.FlipY;
            btn.Clicked += OnFlipYClicked;
            return btn;
        }
    }
}
