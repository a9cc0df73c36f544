using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Vector2 = Halfling.Geometry.Vector2;

namespace Garvetix.Ships {
    partial class ShipPhysics {
        partial class CellsFixtureInfo {
            /// <summary>
            /// The part on the cell of this fixture that holds the point. A contact point can lie
            /// on the fixture's edge, so the cell is clamped into the fixture's cells.
            /// </summary>
            public override Part GetContactPart(Vector2 localPoint, Ship ship) {
                var cell = new IntVector2((int)Mathx.Floor(localPoint.X), (int)Mathx.Floor(localPoint.Y));
                return ship.Parts[Rect.ClampPoint(cell), PartRectType.Normal];
            }
        }
    }
}
