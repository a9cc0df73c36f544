/*
 * Serializes a Ship by its full contents instead of by reference, passing both directions to the
 * BinarySerializer with content-only flags. It holds no state, so one instance can serve any game,
 * unlike ShipReferenceSerializer, which needs a game to resolve IDs.
 */
using Garvetix.Ships;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using System;
using System.IO;
using System.Reflection;

namespace Garvetix.Game.Multiplayer
{
    internal class WholeShipSerializer : IBinarySerializer, IBinaryDeserializer
    {
        public bool CanWrite(Type type) =>
            type == typeof(Ship);
        
        public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type,
                          ProgressTracker progressTracker, MemberInfo member)
        {
            // The declared type is fixed to Ship, whatever type the caller passes.
            s.Write(dest, obj, typeof(Ship), WriteFlags.ContentOnly, progressTracker);
        }

        public bool CanRead(Type type) =>
            type == typeof(Ship);

        public object Read(BinarySerializer s, BinaryReader source, Type type,
                           ProgressTracker progressTracker, MemberInfo member)
        {
            return s.Read<Ship>(source, ReadFlags.ContentOnly, progressTracker);
        }
    }
}
