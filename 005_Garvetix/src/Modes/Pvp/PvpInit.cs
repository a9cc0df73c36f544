/*
 * Holds the match settings for a player-versus-player game on top of the multiplayer base init,
 * which takes the player list and random seed. Every stored setting is marked for explicit
 * serialization, so it can be written out and read back. Values come either from the lobby
 * constructors or from a serial reader handed to the base. The longer lobby overload delegates to
 * the shorter one and then fills the map-option indexes and the observer flag. Team presence and
 * the scaled total time are computed on demand and are not serialized.
 */
using Garvetix.Game.Multiplayer;
using Halfling.Graphics.Text;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true)]
internal abstract class PvpInit : MPGameInit
{
	/// <summary>
	/// A team count of zero or below reports no teams, so free-for-all matches use 0.
	/// </summary>
	public override bool HasTeams => Teams > 0;


	// number of teams
	[Serialize]
	public int Teams;

	[Serialize]
	public float GameSpeed;

	[Serialize]
	public GameSpeedControl GameSpeedControl;

	[Serialize]
	public Time TimeLimit;

	/// <summary>
	/// The limit is stretched by game speed, so a limit that converts to 600 at GameSpeed 1.5 gives
	/// 900 in the same units.
	/// </summary>
	public Time TotalTime => (Time)((float)TimeLimit * GameSpeed);

	[Serialize]
	public float PerimeterDistance;

	[Serialize]
	public bool ShrinkingPerimeter;

	[Serialize]
	public bool InitToMax;

	[Serialize]
	public bool FogOfWar;

	[Serialize]
	public float FleetDistance;

	[Serialize]
	public bool FriendlyFire;

	/// <summary>
	/// Indexes into the mode rules' AsteroidDensities and NebulasTypes, for modes whose lobby
	/// offers them.
	/// </summary>
	[Serialize]
	public int AsteroidDensityIndex;

	[Serialize]
	public int NebulasTypeIndex;

	[Serialize]
	public bool AllowObservers;

	protected PvpInit(List<MPPlayerInit> players, ulong randSeed, int teams, float gameSpeed, GameSpeedControl gameSpeedControl, Time timeLimit, float perimeterDistance, bool shrinkingPerimeter, bool initToMax, bool fogOfWar, float fleetDistance, bool friendlyFire) : base(players, randSeed)
	{
		Teams = teams;
		GameSpeed = gameSpeed;
		GameSpeedControl = gameSpeedControl;
		TimeLimit = timeLimit;
		PerimeterDistance = perimeterDistance;
		ShrinkingPerimeter = shrinkingPerimeter;
		InitToMax = initToMax;
		FogOfWar = fogOfWar;
		FleetDistance = fleetDistance;
		FriendlyFire = friendlyFire;
	}


	/// <summary>
	/// The parameter order differs from the shorter overload (initToMax comes after friendlyFire
	/// here), so callers must match arguments by position carefully.
	/// </summary>
	protected PvpInit(List<MPPlayerInit> players, ulong randSeed, int teams, float gameSpeed, GameSpeedControl gameSpeedControl, Time timeLimit, int asteroidDensityIndex, int nebulasTypeIndex, float perimeterDistance, bool shrinkingPerimeter, bool fogOfWar, float fleetDistance, bool friendlyFire, bool initToMax, bool allowObservers)
		: this(players, randSeed, teams, gameSpeed, gameSpeedControl, timeLimit, perimeterDistance, shrinkingPerimeter, initToMax, fogOfWar, fleetDistance, friendlyFire)
	{
		AsteroidDensityIndex = asteroidDensityIndex;
		NebulasTypeIndex = nebulasTypeIndex;
		AllowObservers = allowObservers;
	}

	protected PvpInit(GenericSerialReader reader)
		: base(reader) { }
}
