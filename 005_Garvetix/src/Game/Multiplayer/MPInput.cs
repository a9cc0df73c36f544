/*
 * Base for player inputs sent over the network. Execute applies the input for a player,
 * ExecuteLocalImmediate can preview it at once, and the local-data pair carries extra data
 * alongside serialization.
 */
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true)]
	internal abstract class MPInput : System.IDisposable
	{
		public abstract void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false);

		public virtual bool IsEmpty => false;

		public virtual void ExecuteLocalImmediate(GameRoot game)
		{
		}

		public virtual void Dispose()
		{
		}

		public virtual object GetLocalData()
		{
			return null;
		}

		public virtual void SetLocalData(object obj)
		{
		}
	}
}
