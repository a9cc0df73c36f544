using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships
{
    /// <summary>
    /// Writes a ship in full the first time it appears, and only its ID after that. The instance
    /// should be used for one save, because IDs are counted per instance.
    /// </summary>
    internal class SaveGameShipSerializer : IGenericSerializer
    {
        private readonly Dictionary<Ship, int> _idsByShip = new Dictionary<Ship, int>();

        public bool CanWrite(Type type)
            => type == typeof(Ship);

        public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker progressTracker)
        {
            var ship = (Ship)obj;
            if (ship != null)
            {
                // If the ship has already been written, store the ID only.
                if (_idsByShip.TryGetValue(ship, out var shipId))
                {
                    writer.WriteToPath("UniqueID", shipId);
                }
                else
                {
                    // This is the first time this ship has been stored.
                    // We need to preserve this unique ID then store the ship itself.
                    shipId = int.MinValue + _idsByShip.Count;
                    _idsByShip.Add(ship, shipId);

                    writer.WriteToPath("UniqueID", shipId);
                    // The ID is written before the body, because the reader needs the ID first to
                    // decide whether a body follows.
                    writer.Write(ship, WriteFlags.EnsureClosed, progressTracker);
                }
            }
            else
            {
                // Null ship.
                writer.WriteToPath("UniqueID", int.MaxValue);
            }
        }
    }
}
