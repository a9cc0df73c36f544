/*
 * Fills the box dragged between startTile and curTile with an ellipse of tiles for the ship design
 * brushes. The box's size is written to the cursor text first. Then each tile whose center lies
 * inside the ellipse is added, unless the brushable prohibits it. If that leaves no tiles, all of
 * them are added.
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
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Oval")]
	class OvalTileBrush : TileBrush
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
				// Grows the shorter offset to match the longer one, keeping its direction, so the
				// ellipse becomes a circle. Start (0,0) with cursor (4,-2) becomes cursor (4,-4).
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

			IntRect box = IntRect.BoundPoints(ref startTile, ref curTile);
			// The loops stop before Right and Bottom, so these increments bring the cursor's
			// column and row into the box.
			box.Width++;
			box.Height++;

			if (cursorText != null)
			{
				cursorText.Append($"{box.Width}x{box.Height}");
			}

			int _AddTiles(bool force)
			{
				int count = 0;

				float radiusX = box.Width / 2f;
				float radiusY = box.Height / 2f;

				for (int y = box.Top; y < box.Bottom; y++)
				{
					for (int x = box.Left; x < box.Right; x++)
					{
						IntVector2 tile = new IntVector2(x, y);

						// Scales each tile center to the range -1 to 1 across the box. In a 5x5
						// box, a corner tile gives 0.64 + 0.64 > 1 and is left out, while the
						// middle tile of an edge gives 0.64 and stays.
						float fx = (x - box.Left + 0.5f - radiusX) / radiusX;
						float fy = (y - box.Top + 0.5f - radiusY) / radiusY;
						if (fx * fx + fy * fy > 1f)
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

			int count = _AddTiles(false);
			if (count == 0)
			{
				_AddTiles(true);
			}
		}
	}
}
