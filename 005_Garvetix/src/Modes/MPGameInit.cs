using System.Collections.Generic;
using Halfling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Modes;

/// <summary>
/// The <see cref="GameInit"/> of a mode set up in the multiplayer lobby: its players (with their
/// teams and ships) and the local player's index among them.
/// </summary>
[ReflectiveSerialization(Explicit = true), SerialBaseType(Explicit = true)]
internal abstract class MPGameInit : GameInit
{
	/// <summary>
	/// Order matters: a player's position in this list is its player index throughout the game
	/// modes. The same list as <see cref="GameInit.MPPlayers"/> (the serialized one).
	/// </summary>
	public List<MPPlayerInit> Players
	{
		get => MPPlayers;
		set => MPPlayers = value;
	}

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

	protected MPGameInit(List<MPPlayerInit> players, ulong randSeed)
		: base(players, randSeed)
	{
	}

	protected MPGameInit(GenericSerialReader reader)
		: base(null, 0)
	{
		reader.ReflectiveRead(this);
		if (SerialState.CurrentOperation.TryGetCustomObject("OverrideLocalPlayerIndex", out var outVal))
		{
			// The custom object must be a boxed int, or the cast throws.
			LocalPlayerIndex = (int)outVal;
		}
	}
}
