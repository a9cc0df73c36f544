using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Graphics
{
	partial class PartBlendSprite
	{
		/// <summary>
		/// One bit per neighbour of the part's cell (moved by CellOffset), clockwise from the upper
		/// left in the highest bit to the left in the lowest. Each neighbour must blend on the side
		/// facing this part, e.g. the cell above and to the left on its bottom right.
		/// </summary>
		private void RecalculateSitCode()
		{
			_sitCode = 0;
			IntVector2 origin = Part.Location + Rules.CellOffset;
			if (CanBlendWith(origin + new IntVector2(-1, -1), AdjacencyFlags.BottomRight))
				_sitCode |= 0x1 << 7;
			if (CanBlendWith(origin + new IntVector2(0, -1), AdjacencyFlags.Bottom))
				_sitCode |= 0x1 << 6;
			if (CanBlendWith(origin + new IntVector2(1, -1), AdjacencyFlags.BottomLeft))
				_sitCode |= 0x1 << 5;
			if (CanBlendWith(origin + new IntVector2(1, 0), AdjacencyFlags.Left))
				_sitCode |= 0x1 << 4;
			if (CanBlendWith(origin + new IntVector2(1, 1), AdjacencyFlags.TopLeft))
				_sitCode |= 0x1 << 3;
			if (CanBlendWith(origin + new IntVector2(0, 1), AdjacencyFlags.Top))
				_sitCode |= 0x1 << 2;
			if (CanBlendWith(origin + new IntVector2(-1, 1), AdjacencyFlags.TopRight))
				_sitCode |= 0x1 << 1;
			if (CanBlendWith(origin + new IntVector2(-1, 0), AdjacencyFlags.Right))
				_sitCode |= 0x1 << 0;
		}
	}
}
