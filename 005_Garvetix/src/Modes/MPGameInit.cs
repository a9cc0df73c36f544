using System.Collections.Generic;
using Halfling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Modes;

[ReflectiveSerialization(Explicit = true), SerialBaseType(Explicit = true)]
internal abstract class MPGameInit
{
	/// <summary>
	/// Order matters: a player's position in this list is its player index throughout the game
	/// modes.
	/// </summary>
	[Serialize]
	public List<MPPlayerInit> Players;

	/// <summary>
	/// Shared seed that keeps random setup, such as color order, the same on every peer.
	/// </summary>
	[Serialize]
	public ulong RandSeed;

	/// <summary>
	/// Not serialized; it is set per machine, and on load it comes from the
	/// "OverrideLocalPlayerIndex" custom object when present.
	/// </summary>
	public int LocalPlayerIndex;

	/// <summary>
	/// Lazily filters Players on every enumeration, so later changes to the list show up.
	/// </summary>
	public IEnumerable<MPPlayerInit> HumanPlayers
	{
		get
		{
			foreach (MPPlayerInit player in Players)
			{
				if (player.IsHuman)
				{
					yield return player;
				}
			}
		}
	}

	public abstract bool HasTeams { get; }

	protected MPGameInit(List<MPPlayerInit> players, ulong randSeed)
	{
		Players = players;
		RandSeed = randSeed;
	}

	protected MPGameInit(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
		if (SerialState.CurrentOperation.TryGetCustomObject("OverrideLocalPlayerIndex", out var outVal))
		{
			// The custom object must be a boxed int, or the cast throws.
			LocalPlayerIndex = (int)outVal;
		}
	}

	public abstract GameRoot CreateGame(NetManagerFactory netManager);
}
