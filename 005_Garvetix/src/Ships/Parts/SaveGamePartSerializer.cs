/*
 * Writes Part references so that each part's data is stored once. A part seen for the first time
 * gets a fresh UniqueID followed by its full data, while repeated references write only the ID for
 * the deserializer to resolve.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts
{
    internal class SaveGamePartSerializer : IGenericSerializer
    {
        private readonly Dictionary<Part, int> _idsByPart = new Dictionary<Part, int>();

        public bool CanWrite(Type type)
            => type == typeof(Part);

        public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker progressTracker)
        {
            var part = (Part)obj;
            if (part != null)
            {
                if (_idsByPart.TryGetValue(part, out var partId))
                {
                    writer.WriteToPath("UniqueID", partId);
                }
                else
                {
                    // IDs are assigned from int.MinValue in first-seen order, so the second
                    // distinct part gets int.MinValue + 1. They never collide with the
                    // int.MaxValue null marker.
                    partId = int.MinValue + _idsByPart.Count;
                    _idsByPart.Add(part, partId);

                    writer.WriteToPath("UniqueID", partId);
                    // The ID is written before the part's data, because the deserializer reads the
                    // ID first to decide whether any data follows.
                    writer.Write(part, WriteFlags.EnsureClosed, progressTracker);
                }
            }
            else
            {
                // A null part is written as the reserved int.MaxValue, which
                // LoadGamePartDeserializer turns back into null.
                writer.WriteToPath("UniqueID", int.MaxValue);
            }
        }
    }
}
