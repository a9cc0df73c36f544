/*
 * Binary serializer plugin that writes a SimObject as a reference instead of its contents: a
 * presence flag, then the object's unique ID when it is not null. Reading reverses this, taking
 * the ID and looking the object up in the game's current sim, so both sides must hold the same sim
 * objects. The type checks test for an exact match with SimObject.
 */
using System;
using System.IO;
using System.Reflection;
using Garvetix.Simulation;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
    internal class SimObjectReferenceSerializer : IBinarySerializer, IBaseSerializer<BinarySerializer, BinaryWriter>, IBinaryDeserializer, IBaseDeserializer<BinarySerializer, BinaryReader>
    {
        private readonly GameRoot _game;

        public SimObjectReferenceSerializer(GameRoot game)
        {
            if (game == null)
            {
                throw new ArgumentNullException("game");
            }
            _game = game;
        }

        public bool CanWrite(Type type)
        {
            return type == typeof(SimObject);
        }

        public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
        {
            SimObject simObject = (SimObject)obj;
            bool hasObject = simObject != null;
            dest.Write(hasObject);
            if (hasObject)
            {
                simObject.UniqueID.WriteTo(dest);
            }
        }

        public bool CanRead(Type type)
        {
            return type == typeof(SimObject);
        }

        public object Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
        {
            // A false flag stands for a null reference, and nothing more is read.
            if (source.ReadBoolean())
            {
                ObjectID objectID = ObjectID.ReadFrom(source);
                return _game.Sim[objectID];
            }
            return null;
        }
    }
}
