/*
 * Turns a drag from startTile to curTile into a one-tile-wide line for the ship design brushes.
 * Tiles are walked from the start to the cursor, and any tile the brushable prohibits is skipped.
 * If that leaves none, every tile of the line is added. The number of tiles added goes to the
 * cursor text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Garvetix.Input;
using Garvetix.Ships;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game.Gui.Brushes
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Line")]
	class LineTileBrush : TileBrush
	{
		public override bool UseDragMode
		{
			get { return true; }
		}

		public override bool ShowCrewPaths
		{
			get { return false; }
		}

		public override bool ShowBuffs
		{
			get { return false; }
		}

		public override void GetTiles(IntVector2 startTile, IntVector2 curTile, List<IntVector2> allTiles, Ship ship,
			IBrushable brushable, StringBuilder cursorText)
		{
			if (allTiles == null)
			{
				throw new ArgumentNullException(nameof(allTiles));
			}
			if (brushable == null)
			{
				throw new ArgumentNullException(nameof(brushable));
			}

			if (Inputs.Design.RestrictShapeMode)
			{
				int xOffs = Mathx.Abs(startTile.X - curTile.X);
				int yOffs = Mathx.Abs(startTile.Y - curTile.Y);
				// Snaps the line to the axis the drag moved along most, and a tie goes to the row.
				// Start (0,0) with cursor (5,2) becomes cursor (5,0).
				if (xOffs >= yOffs)
				{
					curTile.Y = startTile.Y;
				}
				else
				{
					curTile.X = startTile.X;
				}
			}

			int _AddTiles(bool force)
			{
				int count = 0;

				// Each component of the step is -1, 0 or 1, so a line that is neither straight nor
				// a true diagonal steps diagonally until the shorter axis is covered, then runs
				// straight along the longer axis to the cursor.
				IntVector2 step = new IntVector2(
					startTile.X == curTile.X ? 0
						: (startTile.X < curTile.X ? 1 : -1),
					startTile.Y == curTile.Y ? 0
						: (startTile.Y < curTile.Y ? 1 : -1));
				// Counts the tiles with both ends included. Start (0,0) with cursor (3,1) gives
				// step (1,1) and length 4, which visits (0,0), (1,1), (2,1) and (3,1).
				int length = Mathx.Max(
					Mathx.Abs(curTile.X - startTile.X) + 1,
					Mathx.Abs(curTile.Y - startTile.Y) + 1);

				IntVector2 tile = startTile;
				for (int i = 0; i < length; i++)
				{
					bool inBounds;
					if (force || !brushable.IsProhibitedTile(ship, tile, out inBounds))
					{
						allTiles.Add(tile);
						count++;
					}

					tile += step;
					if (tile.X == curTile.X)
					{
						step.X = 0;
					}
					if (tile.Y == curTile.Y)
					{
						step.Y = 0;
					}
				}

				return count;
			}

			int count = _AddTiles(false);
			// When every tile is prohibited, the whole line is added anyway, and the cursor text
			// then shows the line's full length.
			if (count == 0)
			{
				count = _AddTiles(true);
			}

			cursorText?.Append(count.ToString());
		}
	}
}
