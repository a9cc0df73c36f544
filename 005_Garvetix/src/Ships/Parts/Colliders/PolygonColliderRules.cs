/*
 * Gives a polygon collider its weight as polygon area times density, using the shoelace formula
 * over the vertex ring, and creates the matching collider component.
 */
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Colliders {

  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  [SerialDerivedType(TypeName = "PolygonCollider")]
  class PolygonColliderRules : BaseColliderRules {

    [Serialize]
    [PortableHash]
    public Vector2[] Vertices;


    public override float GetWeight() {
      float areaA = 0;
      float areaB = 0;
      for (int i = 0; i < Vertices.Length; i++) {
        var v = Vertices[i];
        var vNext = Vertices[(i + 1) % Vertices.Length];

        areaA += v.X * vNext.Y;
        areaB += v.Y * vNext.X;
      }
      // For the unit square (0,0),(1,0),(1,1),(0,1) this gives (2 - 0) / 2 = 1, and listing the
      // vertices the other way round gives -1.
      float area = (areaA - areaB) / 2f;
      float density = Density;
      return area * density;
    }

    public override PartComponent CreateComponent() {
      return new PolygonCollider(this);
    }
  }
}
