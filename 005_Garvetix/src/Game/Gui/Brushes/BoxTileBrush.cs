/*
 * Drag brush that fills the box between the press tile and the current tile and writes the box's
 * size into the cursor text. In restrict-shape mode the current tile is pushed out so the box is
 * square. Unprohibited tiles are collected first. If every tile in the box is prohibited, all of
 * them are added unchecked, so a drag always yields the box it shows.
 */
using Garvetix.Input;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Text;
namespace Garvetix.Game.Gui.Brushes
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Box")]
    internal class BoxTileBrush : TileBrush
    {
        public override bool UseDragMode => true;
        public override bool ShowCrewPaths => false;
        public override bool ShowBuffs => false;
        public override void GetTiles(IntVector2 startTile, IntVector2 curTile, List<IntVector2> allTiles, Ship ship, IBrushable brushable, StringBuilder cursorText)
        {
            if (allTiles == null)
            {
                throw new ArgumentNullException(nameof(allTiles));
            }
            if (brushable == null)
            {
                throw new ArgumentNullException(nameof(brushable));
            }


            // Lengthens the shorter axis in its own drag direction until both spans match; a zero
            // difference counts as positive. Dragging from (0,0) to (5,2) raises Y by 3, giving
            // (5,5).
            if (Inputs.Design.RestrictShapeMode)
            {
                var xDiff = curTile.X - startTile.X;
                var yDiff = curTile.Y - startTile.Y;
                var xDiffAbs = Mathx.Abs(xDiff);
                var yDiffAbs = Mathx.Abs(yDiff);
                if (xDiffAbs > yDiffAbs)
                {
                    int dir = yDiff >= 0 ? 1 : -1;
                    curTile.Y += (xDiffAbs - yDiffAbs) * dir;
                }
                else
                {
                    int dir = xDiff >= 0 ? 1 : -1;
                    curTile.X += (yDiffAbs - xDiffAbs) * dir;
                }
            }

            // Only curTile is changed above, so the box always keeps the press tile as one corner.
            var box = IntRect.BoundPoints(startTile, curTile);


            // Walks the box rows from Top up to but excluding Bottom and returns how many tiles it
            // appended. When not forced, prohibited tiles are skipped whatever their blocked flag
            // says.
            int _AddTiles(bool force)
            {
                var addedTiles = 0;
                for (var y = box.Top; y < box.Bottom; y++)
                {
                    for (var x = box.Left; x < box.Right; x++)
                    {
                        var tile = new IntVector2(x, y);
                        if (!force)
                        {
                            if (brushable.IsProhibitedTile(ship, tile, out var curTileBlocked))
                            {
                                continue;
                            }
                        }
                        allTiles.Add(tile);
                        addedTiles++;
                    }
                }
                return addedTiles;
            }
            // Width and height each grow by one before any tile is added. _AddTiles captures box
            // and is only called below, so its loops use the same enlarged size that the cursor
            // text reports.
            box.Width++;
            box.Height++;
            if (cursorText != null)
            {
                cursorText.Append($"{box.Width}x{box.Height}");
            }
            if (_AddTiles(force: false) == 0)
            {
                // None of the tiles could be added.
                _AddTiles(force: true);
            }
        }
    }
}
