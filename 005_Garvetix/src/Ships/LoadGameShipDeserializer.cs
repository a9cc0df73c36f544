/*
 * Reads a Ship reference by its UniqueID. int.MaxValue gives null, a known ID gives the ship
 * already built, and any other ID builds a new Ship from the reader.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships
{
    internal class LoadGameShipDeserializer : IGenericDeserializer
    {
        private readonly Dictionary<int, Ship> _shipsById = new Dictionary<int, Ship>();

        public bool CanRead(Type type)
            => type == typeof(Ship);

        public object Read(GenericSerialReader reader, Type type, ProgressTracker progressTracker)
        {
            // ReadFromPath pairs with the WriteToPath used by SaveGameShipSerializer. The crewman
            // pair uses plain Read and Write instead.
            var id = reader.ReadFromPath<int>("UniqueID");
            if (id != int.MaxValue)
            {
                if (!_shipsById.TryGetValue(id, out var ship))
                {
                    // The id and dictionary go to the Ship constructor. Nothing here adds the new
                    // ship to the dictionary.
                    ship = new Ship(reader, id, _shipsById);
                }

                return ship;
            }
            else
            {
                return null;
            }
        }
    }
}
