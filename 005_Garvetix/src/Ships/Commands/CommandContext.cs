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

        public Ship Ship => Target;

        public ShipContext(Ship target) {
            if(target is null) throw new ArgumentNullException(nameof(target));

            Target = target;
        }
    }

    /// <summary>
    /// A part of a ship under the cursor, for part tools (salvage).
    /// </summary>
    public class PartContext : CommandContext {
        readonly public Parts.Part Part;

        public PartContext(Parts.Part part) {
            if(part is null) throw new ArgumentNullException(nameof(part));

            Part = part;
        }
    }

    /// <summary>
    /// A resource nugget floating in space, to collect.
    /// </summary>
    public class NuggetContext : CommandContext {
        readonly public Garvetix.Resources.Nugget Nugget;

        public NuggetContext(Garvetix.Resources.Nugget nugget) {
            if(nugget is null) throw new ArgumentNullException(nameof(nugget));

            Nugget = nugget;
        }
    }

    /// <summary>
    /// A doodad (a point of interest ...) under the cursor.
    /// </summary>
    public class DoodadContext : CommandContext {
        readonly public Simulation.Doodads.Doodad Doodad;

        public DoodadContext(Simulation.Doodads.Doodad doodad) {
            if(doodad is null) throw new ArgumentNullException(nameof(doodad));

            Doodad = doodad;
        }
    }

    /// <summary>
    /// A landmark still in stasis (it has no ship yet), such as an FTL point to jump to.
    /// </summary>
    public class StasisLandmarkContext : CommandContext {
        readonly public Special.StasisLandmark Landmark;

        public StasisLandmarkContext(Special.StasisLandmark landmark) {
            if(landmark is null) throw new ArgumentNullException(nameof(landmark));

            Landmark = landmark;
        }
    }
}
