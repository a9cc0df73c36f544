/*
 * Preset vectors with every component set to one half or to one.
 */
namespace Halfling.Geometry
{
    public partial struct Vector3
    {
        public static Vector3 Half = new Vector3(0.5f, 0.5f, 0.5f);
        public static Vector3 One = new Vector3(1, 1, 1);
    }
}
