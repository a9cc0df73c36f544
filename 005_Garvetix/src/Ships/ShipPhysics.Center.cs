using Halfling.Geometry;

namespace Garvetix.Ships {
    partial class ShipPhysics {
        /// <summary>
        /// The centre of the ship's parts placed by the physics body, the deterministic
        /// counterpart of <see cref="Ship.WorldCenter"/> (which follows the interpolated node).
        /// </summary>
        public Vector2 WorldCenter => TransformPointToWorld(Ship.Parts.LocalCenter);
    }
}
