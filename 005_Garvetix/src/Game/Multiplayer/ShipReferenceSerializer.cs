/*
 * Serializes a Ship as a reference rather than by its contents. It writes a presence flag followed
 * by the ship's UniqueID, and on reading it looks that ID up in the current simulation's ship
 * list. References resolve only when both sides hold the same ships under the same IDs.
 */
using Garvetix.Ships;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using System;
using System.IO;
using System.Reflection;

namespace Garvetix.Game.Multiplayer
{
    internal class ShipReferenceSerializer : IBinarySerializer, IBinaryDeserializer
    {
        private readonly GameRoot _game;

        public ShipReferenceSerializer(GameRoot game)
        {
            if (game == null)
                throw new ArgumentNullException(nameof(game));
            _game = game;
        }

        public bool CanWrite(Type type) =>
            type == typeof(Ship);

        public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type,
                          ProgressTracker progressTracker, MemberInfo member)
        {
            Ship ship = (Ship)obj;
            bool isReference = ship != null;
            // The bool comes first, so a null ship takes one byte and reads back as null.
            dest.Write(isReference);
            if (isReference)
                ship.UniqueID.WriteTo(dest);
        }

        public bool CanRead(Type type) =>
            type == typeof(Ship);

        public object Read(BinarySerializer s, BinaryReader source, Type type,
                           ProgressTracker progressTracker, MemberInfo member)
        {
            bool isReference = source.ReadBoolean();
            if (isReference)
            {
                ObjectID shipID = ObjectID.ReadFrom(source);
                // The ship is looked up in _game.Sim at read time, so the result depends on the
                // simulation's state at that moment.
                return _game.Sim.Ships.GetShipByID(shipID);
            }
            return null;
        }
    }
}
