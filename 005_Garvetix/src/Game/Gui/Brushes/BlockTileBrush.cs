/*
 * Serializable brush that stamps a rectangle of Size tiles with its top-left corner on the current
 * tile; the start tile and cursor text go unused. GetTiles first adds only the tiles the brushable
 * does not prohibit. If that adds none, it adds the whole rectangle without checks, so a fully
 * blocked stamp still returns its tiles.
 */
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Text;
namespace Garvetix.Game.Gui.Brushes
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Block")]
    internal class BlockTileBrush : TileBrush
    {
        [Serialize]
        public IntVector2 Size
        {
            get;
            set;
        }
        public override Vector2 CursorOffset
        {
            get
            {
                // Moves the cursor back by half of Size minus one on each axis, so the cursor sits
                // over the middle of the stamp. Size 3x2 gives (-1, -0.5).
                return new Vector2(-(Size.X - 1) / 2f, -(Size.Y - 1) / 2f);
            }
        }
        public BlockTileBrush(IntVector2 size)
        {
            Size = size;
        }
        public override void GetTiles(IntVector2 startTile, IntVector2 curTile, List<IntVector2> allTiles, Ship ship, IBrushable brushable, StringBuilder cursorText)
        {
            // Walks Size.Y rows of Size.X tiles from curTile and returns how many it appended.
            // When not forced, it skips prohibited tiles and ignores their blocked flag.
            int _AddTiles(bool force)
            {
                var addedTiles = 0;
                for (var r = 0; r < Size.Y; r++)
                {
                    for (var c = 0; c < Size.X; c++)
                    {
                        var tile = new IntVector2(curTile.X + c, curTile.Y + r);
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
            if (allTiles == null)
            {
                throw new ArgumentNullException(nameof(allTiles));
            }
            if (brushable == null)
            {
                throw new ArgumentNullException(nameof(brushable));
            }
            // The forced pass runs only when the first pass appended nothing, so no tile is added
            // twice.
            if (_AddTiles(force: false) == 0)
            {
                _AddTiles(force: true);
            }
        }
    }
}
