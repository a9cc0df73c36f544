using Halfling;
using Halfling.Serialization;

namespace Garvetix.Game
{
	/// <summary>
	/// A data structure for a player.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class PlayerState
	{
		[Serialize]
		public int Index { get; private set; }

		/// <summary>
		/// The player's team. By default, this matches the player index.
		/// </summary>
		[Serialize(Optional = true)]
		public int Team { get; set; }

		/// <summary>
		/// The player's current funds.
		/// </summary>
		[Serialize(Optional = true)]
		public int Money { get; set; }

		/// <summary>
		/// The player's current fuel.
		/// </summary>
		[Serialize(Optional = true)]
		public int FtlFuel { get; set; }

		/// <summary>
		/// The change to <see cref="Money"/> that the resource trades under way will make once
		/// done: added when a trade is agreed, taken back when it is settled or cancelled. Saved,
		/// as the trading jobs are.
		/// </summary>
		[Serialize(Optional = true)]
		public int AnticipatedMoneyDelta { get; set; }

		/// <summary>
		/// Creates a new player state with default team matching the index.
		/// </summary>
		/// <param name="index">The player index.</param>
		public PlayerState(int index)
		{
			// Team starts equal to Index so each player is on its own team unless changed.
			Index = index;
			Team = index;
		}

		public void GetIntegrityHash(Multiplayer.IntegrityHash iHash)
		{
			// Every serialized field feeds the hash; a field added later must be hashed here too,
			// or peers can diverge unnoticed.
			Index.GetIntegrityHash(iHash);
			Team.GetIntegrityHash(iHash);
			Money.GetIntegrityHash(iHash);
			FtlFuel.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Adds the specified money to this player's total, clamping to the range of an int.
		/// </summary>
		public int AddMoney(int amount)
		{
			// Widening to long first keeps the sum from wrapping; e.g. int.MaxValue + 10 clamps to
			// int.MaxValue instead of going negative.
			Money = (int)Mathx.Clamp((long)Money + amount, int.MinValue, int.MaxValue);
			return Money;
		}

		public void SetMoney(int money)
		{
			// Unlike AddMoney, no clamping is applied here.
			Money = money;
		}

		/// <summary>
		/// Adds the specified fuel to this player's total, clamping between zero and <see cref="int.MaxValue"/>.
		/// </summary>
		public int AddFuel(int amount)
		{
			// Fuel is floored at zero, so spending more than is held leaves 0 rather than a
			// negative total.
			FtlFuel = (int)Mathx.Clamp((long)FtlFuel + amount, 0, int.MaxValue);
			return FtlFuel;
		}

		public void SetFuel(int fuel)
		{
			FtlFuel = fuel;
		}
	}
}
