using Halfling.Geometry;
using System;

namespace Garvetix.Ships.Commands;

/// <summary>
/// A CommandContext represents an object or clickable region in the game, which constitutes
/// a way the player (or one of their commandees) can act. Basically, it's a point or an object,
/// which the player's dragged mouse is hovering over, asking "Hey! Is there anything interesting
/// someone could do here?"
/// </summary>
abstract class CommandContext {
    /// <summary>
    /// The private constructor means only the nested types can derive from this class.
    /// </summary>
    private CommandContext() { }

    public class PointContext : CommandContext {
        readonly public Vector2 Location;

        public PointContext(Vector2 location) {
            // NaN coordinates are rejected up front because they would spoil any distance test
            // later on.
            if(float.IsNaN(location.X)) throw new ArgumentException($"{nameof(location)}.{nameof(location.X)} is NaN");
            if(float.IsNaN(location.Y)) throw new ArgumentException($"{nameof(location)}.{nameof(location.Y)} is NaN");

            Location = location;
        }
    }
    public class ShipContext : CommandContext {
        readonly public Ship Target;

        public ShipContext(Ship target) {
            if(target is null) throw new ArgumentNullException(nameof(target));

            Target = target;
        }
    }
}
