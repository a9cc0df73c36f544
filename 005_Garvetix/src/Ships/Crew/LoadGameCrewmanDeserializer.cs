/*
 * Turns the UniqueID written by SaveGameCrewmanSerializer back into a Crewman. The reserved
 * int.MaxValue gives null, an ID already in the dictionary gives that same instance, and any other
 * ID builds a new crewman from the reader.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Crew
{
    internal class LoadGameCrewmanDeserializer : IGenericDeserializer
    {
        private readonly Dictionary<int, Crewman> _crewById = new Dictionary<int, Crewman>();

        public bool CanRead(Type type)
            => type == typeof(Crewman);

        public object Read(GenericSerialReader reader, Type type, ProgressTracker progressTracker)
        {
            var id = reader.Read<int>("UniqueID");
            if (id != int.MaxValue)
            {
                if (!_crewById.TryGetValue(id, out var crew))
                {
                    // This class never adds to the dictionary itself. It passes it to the Crewman
                    // constructor, so a repeated ID is found only if entries are recorded there.
                    crew = new Crewman(reader, id, _crewById);
                }

                return crew;
            }
            else
            {
                return null;
            }
        }
    }
}
