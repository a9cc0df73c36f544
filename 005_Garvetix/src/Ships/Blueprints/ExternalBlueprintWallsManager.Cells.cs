using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;

namespace Garvetix.Ships.Blueprints
{
	partial class ExternalBlueprintWallsManager
	{
		/// <summary>
		/// The neighbours in situation-code order: the first goes to the highest bit, clockwise from
		/// the upper left, as the blend sprites number them.
		/// </summary>
		private static readonly (IntVector2 Offset, AdjacencyFlags Wall)[] s_neighbours =
		{
			(new IntVector2(-1, -1), AdjacencyFlags.TopLeft),
			(new IntVector2(0, -1), AdjacencyFlags.Top),
			(new IntVector2(1, -1), AdjacencyFlags.TopRight),
			(new IntVector2(1, 0), AdjacencyFlags.Right),
			(new IntVector2(1, 1), AdjacencyFlags.BottomRight),
			(new IntVector2(0, 1), AdjacencyFlags.Bottom),
			(new IntVector2(-1, 1), AdjacencyFlags.BottomLeft),
			(new IntVector2(-1, 0), AdjacencyFlags.Left),
		};

		/// <summary>
		/// One bit per neighbour whose wall joins this cell's wall on the shared side (see
		/// ShouldNotHaveWall). A cell without a planned part, or without external walls, gives 0.
		/// </summary>
		private byte CalculateSitCode(IntVector2 cell)
		{
			AdjacencyFlags ourWalls = GetExternalWalls(cell);
			byte sitCode = 0;
			for (int i = 0; i < s_neighbours.Length; i++)
			{
				if (ourWalls != AdjacencyFlags.None && !ShouldNotHaveWall(ourWalls, cell, cell + s_neighbours[i].Offset, s_neighbours[i].Wall))
					sitCode |= (byte)(0x1 << (7 - i));
			}
			return sitCode;
		}

		/// <summary>
		/// Shows the wall sprite of <paramref name="sitCode"/> centred on the cell, or removes the
		/// cell's wall when no planned part with external walls stands there any more.
		/// </summary>
		private void UpdateCell(IntVector2 cell, byte sitCode)
		{
			if (GetExternalWalls(cell) == AdjacencyFlags.None)
			{
				if (_walls.Remove(cell, out ManagedShipQuad oldQuad))
					oldQuad.Sprite = null;
				return;
			}
			AtlasSprite? sprite = Rules.GetUnambiguousSprite(sitCode).GetAtlasSpriteForDamage(0f);
			if (_walls.TryGetValue(cell, out ManagedShipQuad quad))
				quad.Sprite = sprite;
			else
				_walls.Add(cell, new ManagedShipQuad(Ship.BlueprintRenderer.ExternalWallQuads, sprite, false, (Vector2)cell + new Vector2(0.5f),
					Vector2.Zero, Direction.Zero, Halfling.Graphics.Color.White, 0f, 1f, Ship.Root?.Clock));
		}

		private AdjacencyFlags GetExternalWalls(IntVector2 cell)
		{
			var part = Ship.BlueprintParts[cell, PartRectType.Physical];
			return part?.Rules.GetExternalWalls(cell, part.Location, part.Rotation) ?? AdjacencyFlags.None;
		}
	}
}
