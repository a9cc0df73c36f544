/*
 * Writes Crewman references so that each crewman is stored in full only once. The first time a
 * crewman is seen it gets a new UniqueID and its data follows. Later references write only that
 * ID, and LoadGameCrewmanDeserializer maps them back to one shared instance.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Crew
{
    internal class SaveGameCrewmanSerializer : IGenericSerializer
    {
        private readonly Dictionary<Crewman, int> _idsByCrewman = new Dictionary<Crewman, int>();

        public bool CanWrite(Type type)
            => type == typeof(Crewman);

        public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker progressTracker)
        {
            var crewman = (Crewman)obj;
            if (crewman != null)
            {
                if (_idsByCrewman.TryGetValue(crewman, out var crewmanId))
                {
                    writer.Write("UniqueID", crewmanId);
                }
                else
                {
                    // IDs count up from int.MinValue in first-seen order, so the first crewman
                    // gets int.MinValue and the third gets int.MinValue + 2. This keeps them clear
                    // of the int.MaxValue null marker.
                    crewmanId = int.MinValue + _idsByCrewman.Count;
                    _idsByCrewman.Add(crewman, crewmanId);

                    writer.Write("UniqueID", crewmanId);
                    writer.Write(crewman, WriteFlags.EnsureClosed, progressTracker);
                }
            }
            else
            {
                // int.MaxValue marks a null crewman, and the deserializer returns null when it
                // reads it.
                writer.Write("UniqueID", int.MaxValue);
            }
        }
    }
}
