/*
 * Serializes Ship references by identity rather than content: writing emits a presence flag and
 * then the ship's UniqueID, and reading looks that ID up in the game's simulation ships. A null
 * ship round-trips as a single false flag.
 */
using Garvetix.Ships;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using System;
using System.IO;

namespace Garvetix.Game.Multiplayer
{
	class ShipByIDSerializer : IBinarySerializer
	{
		readonly GameRoot _game;

		public ShipByIDSerializer(GameRoot game)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));

			_game = game;
		}

		public bool CanWrite(Type type)
		{
			return type == typeof(Ship);
		}

		public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker)
		{
		    Ship ship = (Ship)obj;
			bool isNull = ship == null;
			dest.Write(!isNull);
			if (!isNull)
				ship.UniqueID.WriteTo(dest);
		}

		public bool CanRead(Type type)
		{
			return type == typeof(Ship);
		}

		public object Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker)
		{
			bool isNull = !source.ReadBoolean();
			if (isNull)
				return null;

			ObjectID id = ObjectID.ReadFrom(source);
			// The result depends on the ships present in _game.Sim at read time, so reading must
			// happen after those ships exist.
			return _game.Sim.Ships.GetShipByID(id);
		}
	}
}
