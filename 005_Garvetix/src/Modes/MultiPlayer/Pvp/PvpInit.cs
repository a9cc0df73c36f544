/*
 * Holds the settings for a player-versus-player match: team count, game speed, time limit,
 * perimeter and fleet distances, and the fog, friendly-fire and perimeter switches, added to the
 * players and seed passed to MPGameInit. Each setting field is marked for serialization. One
 * constructor takes the settings directly and the other starts from a GenericSerialReader.
 */
using System.Collections.Generic;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.MultiPlayer.Pvp;
using Halfling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.MultiPlayer.Pvp
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true)]
	internal abstract class PvpInit : MPGameInit
	{
		[Serialize]
		public int Teams;

		[Serialize]
		public float GameSpeed;

		[Serialize]
		public Time TimeLimit;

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
		/// Multiplies the limit by game speed in float and casts back to Time, so a limit of 600 at
		/// speed 2 gives 1200.
		/// </summary>
		public Time TotalTime => (Time)((float)TimeLimit * GameSpeed);

		/// <summary>
		/// Hands players and seed to the base, then copies each remaining argument into its
		/// matching field.
		/// </summary>
		protected PvpInit(List<MPPlayerInit> players, ulong randSeed, int teams, float gameSpeed, Time timeLimit, float perimeterDistance, bool shrinkingPerimeter, bool initToMax, bool fogOfWar, float fleetDistance, bool friendlyFire)
			: base(players, randSeed)
		{
			Teams = teams;
			GameSpeed = gameSpeed;
			TimeLimit = timeLimit;
			PerimeterDistance = perimeterDistance;
			ShrinkingPerimeter = shrinkingPerimeter;
			InitToMax = initToMax;
			FogOfWar = fogOfWar;
			FleetDistance = fleetDistance;
			FriendlyFire = friendlyFire;
		}

		/// <summary>
		/// Assigns no field itself, so any field values come only from the base reader constructor.
		/// </summary>
		protected PvpInit(GenericSerialReader reader)
			: base(reader)
		{
		}
	}
}
