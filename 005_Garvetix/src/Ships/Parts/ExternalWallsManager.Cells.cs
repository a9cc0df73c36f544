using Garvetix.Ships.Rendering;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts
{
    partial class ExternalWallsManager
    {
        /// <summary>
        /// The neighbours in situation-code order: the first goes to the highest bit, clockwise from
        /// the upper left, as the blend sprites number them.
        /// </summary>
        static readonly (IntVector2 Offset, AdjacencyFlags Wall)[] s_neighbours =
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
        /// ShouldNotHaveWall). A cell without a part, or without external walls, gives 0.
        /// </summary>
        byte CalculateSitCode(IntVector2 cell)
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
        /// Shows the wall and roof wall sprites of <paramref name="sitCode"/> centred on the cell,
        /// damaged as much as the parts on the cell and around it are on average; or removes the
        /// cell's walls when no part with external walls stands there any more.
        /// </summary>
        void UpdateCell(IntVector2 cell, byte sitCode)
        {
            if (GetExternalWalls(cell) == AdjacencyFlags.None)
            {
                if (_walls.Remove(cell, out var oldWall))
                    oldWall.Sprite = null;
                if (_roofWalls.Remove(cell, out var oldRoofWall))
                    oldRoofWall.Sprite = null;
                return;
            }

            var state = new CalculateHealthState { This = this };
            CalculateHealth(cell, ref state);
            foreach (var (offset, _) in s_neighbours)
                CalculateHealth(cell + offset, ref state);
            float damageFraction = state.cellCount > 0 ? 1f - state.totalNormalizedHealth / state.cellCount : 0f;

            SetWall(_walls, Rules, cell, sitCode, damageFraction);
            SetWall(_roofWalls, RoofRules, cell, sitCode, damageFraction);
        }

        void SetWall(System.Collections.Generic.Dictionary<IntVector2, ManagedShipQuad> walls, ExternalWallRules rules,
            IntVector2 cell, byte sitCode, float damageFraction)
        {
            if (rules == null)
                return;
            AtlasSprite? sprite = rules.GetUnambiguousSprite(sitCode).GetAtlasSpriteForDamage(damageFraction);
            if (walls.TryGetValue(cell, out var quad))
                quad.Sprite = sprite;
            else
                walls.Add(cell, new ManagedShipQuad(Ship.Renderer.GetLayerQuads(rules.Layer), sprite, false, (Vector2)cell + new Vector2(0.5f),
                    Vector2.Zero, Direction.Zero, Halfling.Graphics.Color.White, 0f, 1f, Ship.Root?.Clock));
        }

        AdjacencyFlags GetExternalWalls(IntVector2 cell)
        {
            var part = Ship.Parts[cell, PartRectType.Normal];
            return part?.Rules.GetExternalWalls(cell, part.Location, part.Rotation) ?? AdjacencyFlags.None;
        }
    }
}
