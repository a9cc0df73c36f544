/*
 * Flood-fill brush that spreads breadth-first from the clicked tile through side-adjacent tiles of
 * the same tile type, collecting them into allTiles. A prohibited start gives no tiles. A
 * prohibited neighbour that reports itself blocked is treated as a wall, but any other prohibited
 * neighbour clears the whole result and returns, so the fill is all or nothing.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Text;
namespace Garvetix.Game.Gui.Brushes
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Fill")]
    internal class FillTileBrush : TileBrush
    {
        public override bool AlwaysAllowOverwrite => true;
        public override bool ExecuteOnPressOnly => true;
        public override bool ShowCrewPaths => false;
        public override bool ShowBuffs => false;
        public override void GetTiles(IntVector2 startTile, IntVector2 curTile, List<IntVector2> allTiles, Ship ship, IBrushable brushable, StringBuilder cursorText)
        {
            var clickedType = brushable.GetTileType(ship, curTile);
            var queue = new Queue<IntVector2>();
            var visited = new HashSet<IntVector2>();
            // The out flag is ignored here: any prohibited start tile leaves allTiles untouched.
            if (brushable.IsProhibitedTile(ship, curTile, out var initialTileBlocked))
            {
                return;
            }
            queue.Enqueue(curTile);
            visited.Add(curTile);
            allTiles.Add(curTile);
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                foreach (var adjacent in new IntRect(cur, IntVector2.One).GetAdjacentCells(AdjacencyFlags.Sides))
                {
                    // object.Equals also handles null tile types, so a null clicked type matches
                    // null neighbours.
                    if (!object.Equals(brushable.GetTileType(ship, adjacent), clickedType))
                    {
                        continue;
                    }
                    // HashSet.Add returns false for tiles already seen, so each tile is checked
                    // and queued at most once. The start tile was marked when the queue was
                    // seeded.
                    if (visited.Add(adjacent))
                    {
                        if (brushable.IsProhibitedTile(ship, adjacent, out var blocked))
                        {
                            if (blocked)
                            {
                                continue;
                            }
                            allTiles.Clear();
                            return;
                        }
                        allTiles.Add(adjacent);
                        queue.Enqueue(adjacent);
                    }
                }
            }
        }
    }
}
