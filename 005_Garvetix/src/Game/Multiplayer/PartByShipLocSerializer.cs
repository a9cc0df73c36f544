/*
 * Serializes a reference to a ship Part as the ship's unique ID, the part's grid location and its
 * rules ID. It reads them back by looking the part up again in the current simulation rather than
 * rebuilding it. A missing ship, no part at that location, or a part with different rules yields
 * null.
 */
using System;
using System.IO;
using System.Reflection;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	internal class PartByShipLocSerializer : IBinarySerializer, IBinaryDeserializer
	{
		private readonly GameRoot _game;

		public PartByShipLocSerializer(GameRoot game)
		{
			if (game is null)
			{
				throw new ArgumentNullException(nameof(game));
			}
			_game = game;
		}

		public bool CanWrite(Type type)
		{
			return type == typeof(Part);
		}

		public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			var part = (Part)obj;
			// A null part, or one not on a ship, writes only false.
			var hasObj = part?.Ship != null;
			dest.Write(hasObj);
			if (hasObj)
			{
				part.Ship.UniqueID.WriteTo(dest);
				dest.Write(part.Location);
				// The rules ID is kept so a read can reject a different part now at the same spot.
				dest.Write(part.Rules.ID.ToString());
			}
		}

		public bool CanRead(Type type)
		{
			return type == typeof(Part);
		}

		public object Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			// Fields are read in the order Write emits them.
			var hasObj = source.ReadBoolean();
			if (hasObj)
			{
				var shipUID = ObjectID.ReadFrom(source);
				var shipLoc = source.ReadIntVector2();
				var partRulesID = new ID<PartRules>(source.ReadString());
				var ship = _game.Sim.Ships.GetShipByID(shipUID);
				// Missing ships give null here through the null-conditional access.
				var part = ship?.Parts[shipLoc, PartRectType.Normal];
				if (part is not null && part.Rules.ID == partRulesID)
				{
					return part;
				}
				else
				{
					return null;
				}
			}
			return null;
		}
	}
}
