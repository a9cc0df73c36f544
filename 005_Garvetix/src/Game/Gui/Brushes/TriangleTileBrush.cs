/*
 * Fills a right triangle of tiles for the ship design brushes, with its right angle at startTile
 * and its legs along the box dragged out to curTile. The restrict-shape input squares the box, as
 * in the oval brush. Tiles the brushable prohibits are skipped, unless skipping them would leave
 * no tiles at all.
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
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Triangle")]
	class TriangleTileBrush : TileBrush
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
				int xOffs = curTile.X - startTile.X;
				int yOffs = curTile.Y - startTile.Y;
				int xOffsMag = Mathx.Abs(xOffs);
				int yOffsMag = Mathx.Abs(yOffs);
				if (xOffsMag > yOffsMag)
				{
					int sign = yOffs >= 0 ? 1 : -1;
					curTile.Y += (xOffsMag - yOffsMag) * sign;
				}
				else
				{
					int sign = xOffs >= 0 ? 1 : -1;
					curTile.X += (yOffsMag - xOffsMag) * sign;
				}
			}

			// _AddTiles reads box only when it is called, which happens after the increments
			// below, so it sees the inclusive size.
			IntRect box = IntRect.BoundPoints(ref startTile, ref curTile);

			int _AddTiles(bool force)
			{
				int count = 0;

				for (int y = box.Top; y < box.Bottom; y++)
				{
					for (int x = box.Left; x < box.Right; x++)
					{
						IntVector2 tile = new IntVector2(x, y);

						// fx and fy measure each tile from startTile's side of the box, so the
						// triangle always points away from the start corner. For start (0,0) and
						// cursor (3,3), the 4x4 box keeps 4, 3, 2 and 1 tiles per row, because
						// tile (3,1) gives 3/4 + 1/4 = 1 and is cut.
						float fx = (float)(curTile.X >= startTile.X
							? x - box.Left
							: box.Right - x - 1) / box.Width;
						float fy = (float)(curTile.Y >= startTile.Y
							? y - box.Top
							: box.Bottom - y - 1) / box.Height;
						if (fx + fy >= 1f)
						{
							continue;
						}

						bool inBounds;
						if (force || !brushable.IsProhibitedTile(ship, tile, out inBounds))
						{
							allTiles.Add(tile);
							count++;
						}
					}
				}

				return count;
			}

			// The loops stop before Right and Bottom, so these increments cover both end tiles.
			// The cursor text shows the inclusive size, such as 4x4.
			box.Width++;
			box.Height++;
			if (cursorText != null)
			{
				cursorText.Append($"{box.Width}x{box.Height}");
			}

			if (_AddTiles(false) == 0)
			{
				_AddTiles(true);
			}
		}
	}
}
