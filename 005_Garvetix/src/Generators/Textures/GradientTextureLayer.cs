/*
 * A gradient texture layer whose value at each pixel is the pixel's position projected onto
 * GradientDirection. The value is rescaled so that the texture's corners span -1 to 1, then fed
 * into the base class's color ramp.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Developer.Editing;

namespace Garvetix.Generators.Textures
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectiveEditing(Explicit = true)]
    [SerialDerivedType(TypeName = "Gradient")]
    internal class GradientTextureLayer : BaseValueMapTextureLayer<object>
    {
        public GradientTextureLayer()
        { }

        [GenericConstructor]
        public GradientTextureLayer(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt)
        { }

        [Serialize(Optional = true), Editable]
        public Direction GradientDirection = Direction.Right;

        [Serialize(Optional = true), Editable]
        public float GradientScale = 1;

        protected override float GetValue(int x, int y, IntVector2 textureSize, uint seed, object customData)
        {
            Vector2 nrml = Vector2.FromAngle((float)GradientDirection);
            float getColorAt(int xx, int yy) => new Vector2(xx, yy).Dot(nrml);

            float tl = getColorAt(0, 0);
            float tr = getColorAt(textureSize.X, 0);
            float bl = getColorAt(0, textureSize.Y);
            float br = getColorAt(textureSize.X, textureSize.Y);

            float min = Mathx.Min(Mathx.Min(tl, tr), Mathx.Min(bl, br));
            float max = Mathx.Max(Mathx.Max(tl, tr), Mathx.Max(bl, br));

            // Only the pixel's projection is divided by GradientScale, not the corner range.
            // Example with a unit vector of (1, 0) and width 100: the corners give min 0 and max
            // 100, so x = 25 yields -0.5 at scale 1 and -0.75 at scale 2.
            float cur = getColorAt(x, y) / GradientScale;

            float value = Mathx.Lerp(-1f, 1f, Mathx.InverseLerp(min, max, cur));

            return value;
        }
    }
}
