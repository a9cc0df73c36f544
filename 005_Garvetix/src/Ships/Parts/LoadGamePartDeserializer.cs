/*
 * Reads a Part reference written by SaveGamePartSerializer. The int.MaxValue marker gives null, an
 * ID seen before returns the same Part, and a new ID builds a Part from the reader.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts
{
    internal class LoadGamePartDeserializer : IGenericDeserializer
    {
        private readonly Dictionary<int, Part> _partsById = new Dictionary<int, Part>();

        public bool CanRead(Type type)
            => type == typeof(Part);

        public object Read(GenericSerialReader reader, Type type, ProgressTracker progressTracker)
        {
            var id = reader.ReadFromPath<int>("UniqueID");
            if (id != int.MaxValue)
            {
                if (!_partsById.TryGetValue(id, out var part))
                {
                    // The dictionary is only passed to the Part constructor. This class never
                    // stores the new part, so reuse depends on entries being recorded there.
                    part = new Part(reader, id, _partsById);
                }

                return part;
            }
            else
            {
                return null;
            }
        }
    }
}
