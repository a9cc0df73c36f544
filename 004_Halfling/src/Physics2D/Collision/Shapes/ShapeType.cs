/*
 * Names the kind of geometry that each Shape reports through its ShapeType property.
 */
namespace Halfling.Physics2D.Collision.Shapes;

public enum ShapeType {
    Circle,
    Polygon
}
