/*
 * Runs the simulation side of a domination match. It builds capture and spawn points from a
 * generated map and ends the battle by elimination, full capture or time-out. Each tick it damages
 * junk ships and enemy ships inside spawn points, and it pays team income on a fixed interval.
 * Respawn ships can be preloaded on background tasks keyed by player and ship index, and
 * LoadSpawnShip hands out a cached ship while it starts the next load. Capture point state is
 * serialized by list index, so both constructors must rebuild the map before any state is
 * restored.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.MultiPlayer.Pvp;
using Garvetix.Modes.MultiPlayer.Pvp.Elimination;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Simulation;
using Halfling;
using Halfling.Assets;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Content;
using Halfling.Files;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Logging;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Modes.MultiPlayer.Pvp.Domination
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "DominationMode")]
	class DominationSimModeManager : PvpSimModeManager
	{
		public DominationModeRules Rules
			=> GameApp.Rules.DominationMode;
		public DominationGameModeManager GameMode
			=> (DominationGameModeManager)Game.Mode;
		public DominationInit Init
			=> GameMode.Init;
		public IReadOnlyList<CapturePoint> CapturePoints => _capturePoints;
		public IReadOnlyList<SpawnPoint> SpawnPoints => _spawnPoints;

		/// <summary>
		/// Filled by InitDominationMap in generated-map order; the CapturePoints/{i} paths depend
		/// on this order matching between writer and reader.
		/// </summary>
		readonly List<CapturePoint> _capturePoints = new List<CapturePoint>();
		readonly List<SpawnPoint> _spawnPoints = new List<SpawnPoint>();
		/// <summary>
		/// Holds one pending load per (player, ship) pair; RefreshCachedShip replaces an entry, and
		/// Dispose waits on each remaining task's Result.
		/// </summary>
		readonly Dictionary<(int playerIndex, int shipIndex), Task<Ship>> _shipRespawnCache
			= new Dictionary<(int playerIndex, int shipIndex), Task<Ship>>();

		/// <summary>
		/// Countdown to the next income payout; it is serialized so a restored game resumes partway
		/// through the interval.
		/// </summary>
		[Serialize]
		Time _timeToNextIncome;

		public DominationSimModeManager(SimRoot sim)
			: base(sim)
		{
			// The map is generated from Rules and Init, not read from serialized data.
			InitDominationMap();
		}

		[GenericConstructor]
		protected DominationSimModeManager(GenericSerialReader reader)
			: base(reader)
		{
			// Points are regenerated first, and then only their serialized content is read into
			// the existing objects; the count comes from the regenerated list, not from the data.
			InitDominationMap();
			for (int i = 0; i < _capturePoints.Count; i++)
				reader.ReadContentFromPath($"CapturePoints/{i}", _capturePoints[i]);
		}

		public override void Dispose()
		{
			base.Dispose();
			// Result blocks until each background load completes, so disposal waits for pending
			// loads before it disposes their ships.
			foreach (var sp in _shipRespawnCache.Values)
				sp.Result.Dispose();
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			// Capture point state is part of the hash, so divergent capture progress shows up in
			// integrity checks.
			foreach (var cp in _capturePoints)
				cp.GetIntegrityHash(iHash);
		}

		public override void InitSimRoot()
		{
			base.InitSimRoot();
			_timeToNextIncome = Rules.IncomeInterval;
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			if (!GameMode.IsBattleEnded)
			{
				// With at least two teams and at most one left undefeated, the leader by held
				// points, contested or not, wins; a tie passes null to EndBattle.
				if (GameMode.Teams.Count > 1 && GameMode.CountUndefeatedTeams() <= 1)
				{
					GetWinningTeam(out int? winningTeam, out _, requireUncontested: false);
					GameMode.EndBattle(winningTeam);
				}
				else
				{
					// A team wins early only if it holds every point uncontested; e.g. with 3
					// points, 2 uncontested plus 1 contested does not qualify.
					GetWinningTeam(out int? winningTeam, out int capturedCount, requireUncontested: true);
					if (winningTeam.HasValue && capturedCount == _capturePoints.Count)
						GameMode.EndBattle(winningTeam);
					else if (TimeRemaining is Time tr && tr <= Time.Zero)
					{
						// On time-out all held points count; for example, 2 against 1 ends the
						// battle for the first team, while 1 against 1 gives null and the battle
						// keeps running.
						GetWinningTeam(out winningTeam, out _, requireUncontested: false);
						if (winningTeam != null)
							GameMode.EndBattle(winningTeam);
					}
				}
			}

			// Checked again because EndBattle above may have ended the battle during this tick.
			if (!GameMode.IsBattleEnded)
			{
				// Apply damage to junk ships
				foreach (Ship ship in Sim.Ships)
				{
					if (ship.IsJunk)
					{
						// Damage is attributed to the junk ship's own player.
						using (Sim.PushCurrentActionSourcePlayer(ship.Metadata.PlayerIndex))
						{
							ApplyContinuousDamage(ship,
								Rules.JunkDamageChancePerTick,
								Rules.JunkDamageFractionPerTick,
								downflyReason: null,
								upflyReason: null);
						}
					}
				}

				// Apply damage to ships inside of spawnpoints
				foreach (SpawnPoint sp in _spawnPoints)
				{
					using (TempList<Ship> spawnShips = TempList<Ship>.Alloc())
					{
						Sim.Ships.FindIntersectingWith(sp.Circle, true, spawnShips, false,
							s =>
							{
								int team = s.Metadata.Team;
								// Ships with a negative team and ships on the point's own team are
								// excluded, so only enemies take perimeter damage.
								return team >= 0 && team != sp.Team;
							});
						foreach (Ship ship in spawnShips.AsList())
						{
							ApplyContinuousDamage(ship,
								sp.Rules.EnemyDamageChancePerTick,
								sp.Rules.EnemyDamageFractionPerTick,
								downflyReason: Rules.PerimeterDamageMediaEffects,
								upflyReason: null);
						}
					}
				}

				// Update income
				_timeToNextIncome -= Sim.FixedUpdater.Interval;
				// The interval is added back instead of reset so leftover time carries over; e.g.
				// with a 10 s interval and a 0.3 s step, tick 34 reaches -0.2, pays out, and
				// leaves 9.8.
				if (_timeToNextIncome <= Time.Zero)
				{
					foreach (int team in GameMode.Teams)
						GameMode.AddTeamIncome(team, GetTeamIncome(team));
					_timeToNextIncome += Rules.IncomeInterval;
				}
			}
		}

		public override int GetAllegianceForReducedShip(Ship ship)
		{
			// A ship with no crew or no command parts gets -3; any other ship keeps its owner's
			// player index.
			if (ship.Crew.Count == 0 || !ship.Commands.HasCommandParts)
				return -3;
			return ship.Metadata.PlayerIndex;
		}

		/// <summary>
		/// Basic income plus the income of every point the team holds, contested or not; e.g. 100
		/// basic and two 50 points give 200.
		/// </summary>
		public int GetTeamIncome(int team)
		{
			int income = Init.BasicIncome;
			foreach (var cp in _capturePoints)
			{
				if (cp.Team == team)
					income += cp.Income;
			}
			return income;
		}

		/// <summary>
		/// Defeated players earn 0. Without shared funds the team income is split by integer
		/// division among active teammates; e.g. 200 among 3 gives 66 each.
		/// </summary>
		public int GetPlayerIncome(int playerIndex)
		{
			if (GameMode.IsPlayerDefeated(playerIndex))
				return 0;

			int team = Game.GetPlayerState(playerIndex).Team;
			int teamIncome = GetTeamIncome(team);
			if (!Init.ShareTeamFunds)
				teamIncome /= GameMode.CountPlayersOnTeam(team, onlyActive: true);
			return teamIncome;
		}

		public int GetPlayerFleetValue(int playerIndex)
		{
			int value = 0;
			foreach (Ship ship in Sim.Ships)
			{
				if (ship.Metadata.PlayerIndex == playerIndex)
					value += ship.TotalPhysicalValue;
			}
			return value;
		}

		public int GetTeamFleetValue(int team)
		{
			int value = 0;
			foreach (Ship ship in Sim.Ships)
			{
				if (ship.Metadata.Team == team)
					value += ship.TotalPhysicalValue;
			}
			return value;
		}

		/// <summary>
		/// The result goes negative when the current fleet is worth more than the maximum; with
		/// shared funds the whole team's fleet counts against it.
		/// </summary>
		public int GetPlayerRemainingFleetValue(int playerIndex)
		{
			int maxValue = GameMode.GetPlayerMaxFleetValue(playerIndex);
			int currentValue = Init.ShareTeamFunds
				? GetTeamFleetValue(Game.GetPlayerState(playerIndex).Team)
				: GetPlayerFleetValue(playerIndex);
			return maxValue - currentValue;
		}

		public int CountTeamCapturePoints(int team, bool requireUncontested)
			=> _capturePoints.Count(cp => cp.Team == team && (!requireUncontested || !cp.IsContested));

		public override void GetCustomSightCircles(int team, ICollection<Circle> sightCircles)
		{
			foreach (SpawnPoint sp in _spawnPoints)
			{
				if (sp.Team == team)
					sightCircles.Add(sp.SightCircle);
			}
		}

		/// <summary>
		/// Yields lazily: capture points first, then spawn points, each as its bounding box rotated
		/// to the minimap.
		/// </summary>
		public override IEnumerable<RotRect> GetMinimapViewRects(Direction minimapRot)
		{
			foreach (CapturePoint cp in _capturePoints)
				yield return cp.Circle.BoundingRect.RotateAroundCenter((float)minimapRot);
			foreach (SpawnPoint sp in _spawnPoints)
				yield return sp.Circle.BoundingRect.RotateAroundCenter((float)minimapRot);
		}

		public override void DrawMinimapObjects(float pixelScale)
		{
			base.DrawMinimapObjects(pixelScale);

			foreach (CapturePoint cp in _capturePoints)
				cp.DrawForMinimap(pixelScale);
			foreach (SpawnPoint sp in _spawnPoints)
				sp.DrawForMinimap(pixelScale);
		}

		/// <summary>
		/// Spawn points are not written, because they are regenerated with the map on load.
		/// </summary>
		protected override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			writer.WriteToPath("CapturePoints", _capturePoints);
		}

		public void RefreshCachedShip(int playerIndex, int shipIndex)
		{
			// The base loader is called directly so the cache lookup in this class's LoadSpawnShip
			// is not re-entered; the load runs on a thread-pool task.
			_shipRespawnCache[(playerIndex, shipIndex)] = Task.Run(() => base.LoadSpawnShip(playerIndex, shipIndex));
		}

		public void SpawnNewShip(int playerIndex, int shipIndex)
		{
			SpawnPoint sp = GetSpawnPointForPlayer(playerIndex);
			Ship newShip = SpawnShip(playerIndex, shipIndex, enablePower: false);
			// Subtracting FlightDirection makes the ship's direction of flight, not its local
			// axis, face SpawnOrientation.
			newShip.WorldRotation = sp.SpawnOrientation - (float)newShip.FlightDirection;
			newShip.WorldCenter = sp.Circle.Center;

			// Add to circle packing
			Algorithms.SeparateCircles(Sim.Rand, 1, Sim.Ships.Count,
				i =>
				{
					// Index 0 is the new ship and index i is Sim.Ships[i - 1]; radii are widened
					// by SpawnSeparationRadiusFactor to leave spacing.
					Circle c = (i == 0) ? newShip.WorldBoundingCircle : Sim.Ships[i - 1].Physics.WorldBoundingCircle;
					c.Radius *= Rules.SpawnSeparationRadiusFactor;
					return c;
				},
				(i, center) =>
				{
					// Only the new ship's position is ever written, so existing ships are not
					// moved.
					newShip.WorldCenter = center;
				},
				(i1, i2) =>
				{
					Vector2D v1 = (i1 == 0) ? newShip.WorldCenter : Sim.Ships[i1 - 1].Physics.WorldCenter;
					Vector2D v2 = (i2 == 0) ? newShip.WorldCenter : Sim.Ships[i2 - 1].Physics.WorldCenter;
					return (v2 - v1).Normalize();
				},
				0.01f);

			// The ship is added only after placement, so it does not also appear as Sim.Ships[i -
			// 1] during separation.
			Sim.Ships.Add(newShip, addToComponents: true, addToPhysics: true);
		}

		public override void OnPlayerForfeited(int playerIndex)
		{
			base.OnPlayerForfeited(playerIndex);

			// Distribute player's money to team members
			PlayerState ps = Game.GetPlayerState(playerIndex);
			int money = ps.Money;
			ps.Money = 0;
			using (TempList<PlayerState> teammates = TempList<PlayerState>.Alloc(GameMode.GetPlayersOnTeam(ps.Team)))
			{
				teammates.Remove(ps);
				teammates.RemoveAll(p => GameMode.IsPlayerDefeated(p.Index));
				// Each remaining teammate takes the money divided by the count still waiting, so
				// rounding is not lost; e.g. 100 among 3 gives 33, 33 and 34. With no undefeated
				// teammates the money is zeroed and given to nobody.
				while (teammates.Count > 0)
				{
					ps = teammates[0];
					int share = money / teammates.Count;
					ps.Money += share;
					money -= share;
					teammates.RemoveAt(0);
				}
			}
		}

		protected override IEnumerable<Circle> GetPerimeterDistanceObjects()
		{
			foreach (var cp in CapturePoints)
				yield return cp.Circle;
			foreach (var sp in SpawnPoints)
				yield return sp.Circle;
		}

		/// <summary>
		/// Teams that have forfeited are skipped. A tie clears the winner but keeps the count, so a
		/// later team must strictly exceed it; e.g. counts 2, 2, 1 give null. If every team has
		/// forfeited, the count stays int.MinValue.
		/// </summary>
		void GetWinningTeam(out int? winningTeam, out int capturePoints, bool requireUncontested)
		{
			winningTeam = null;
			capturePoints = int.MinValue;

			foreach (int team in GameMode.Teams)
			{
				if (!GameMode.HasTeamForfeited(team))
				{
					int captured = CountTeamCapturePoints(team, requireUncontested);
					if (captured > capturePoints)
					{
						winningTeam = team;
						capturePoints = captured;
					}
					else if (captured == capturePoints)
						winningTeam = null;
				}
			}
		}

		void InitDominationMap()
		{
			DominationMap map = DominationMap.Generate(Rules, Init.MapStyle, Init);
			foreach (CapturePoint cp in map.CapturePoints)
			{
				_capturePoints.Add(cp);
				// Each point is also registered as a Sim component, and ClearDominationMap undoes
				// both the list and the registration.
				Sim.Components.Add(cp);
			}
			foreach (SpawnPoint sp in map.SpawnPoints)
			{
				_spawnPoints.Add(sp);
				Sim.Components.Add(sp);
			}
		}

		void ClearDominationMap()
		{
			foreach (CapturePoint cp in _capturePoints)
				Sim.Components.Remove(cp);
			_capturePoints.Clear();
			foreach (SpawnPoint sp in _spawnPoints)
				Sim.Components.Remove(sp);
			_spawnPoints.Clear();
		}

		protected override void InitializeCamera()
		{
			Rect? location = null;
			// Spectators have team -1 and get a view framing every point; players are framed on
			// their own spawn point.
			if (Game.LocalPlayerState.Team == -1)
			{
				// Spectator: Get super bounds
				foreach (CapturePoint cp in _capturePoints)
				{
					Rect b = cp.Circle.BoundingRect;
					if (location == null)
						location = b;
					else
						location = Rect.BoundRects(location.Value, b);
				}
				foreach (SpawnPoint sp in _spawnPoints)
				{
					Rect b = sp.Circle.BoundingRect;
					if (location == null)
						location = b;
					else
						location = Rect.BoundRects(location.Value, b);
				}
			}
			else
				location = GetSpawnPointForPlayer(Game.LocalPlayerIndex).Circle.BoundingRect;

			if (location != null)
			{
				Sim.Camera.WorldLocation = location.Value.Center;
				Sim.Camera.ViewController.ZoomToFit(location.Value.Size, doNotChangeIfPossible: true);
			}
		}

		/// <summary>
		/// A no-op override, so the base player-spawn logic is not run in this mode; ships enter
		/// through SpawnNewShip.
		/// </summary>
		protected override void SpawnPlayer(int playerIndex, bool addToSim = true,
			List<Ship> ships = null)
		{
		}

		protected override Ship LoadSpawnShip(int playerIndex, int shipIndex)
		{
			if (_shipRespawnCache.TryGetValue((playerIndex, shipIndex), out Task<Ship> ship))
			{
				// A cached ship is consumed and a fresh load is queued at once; it was built on a
				// pool thread, so ShipThread is reassigned to the calling thread.
				Ship retVal = ship.Result;
				RefreshCachedShip(playerIndex, shipIndex);
				retVal.ShipThread = null;
				retVal.ShipThread = Thread.CurrentThread;
				return retVal;
			}
			// Without a cache entry the ship is loaded synchronously.
			return base.LoadSpawnShip(playerIndex, shipIndex);
		}

		SpawnPoint GetSpawnPointForPlayer(int playerIndex)
		{
			int team = Game.GetPlayerState(playerIndex).Team;

			using (TempList<SpawnPoint> teamSps = TempList<SpawnPoint>.Alloc())
			{
				try
				{
					teamSps.AddRange(_spawnPoints.Where(sp => sp.Team == team));

					int playerNumber = GetPlayerNumberOnTeam(playerIndex, team);
					// Players cycle through their team's spawn points in list order; e.g. with 2
					// points, the team's players 0, 1 and 2 get points 0, 1 and 0. A team with no
					// spawn points makes the modulo throw, and the catch logs the player and map
					// state before rethrowing.
					return teamSps[playerNumber % teamSps.Count];
				}
				catch
				{
					Logger.Log("Player: " + playerIndex);
					Logger.Log("Local player: " + Game.LocalPlayerIndex);
					Logger.Log("Team: " + team);
					Logger.Log("Spawn points: " + _spawnPoints.Count);
					foreach (var sp in _spawnPoints)
						Logger.Log("\t" + sp.Team);
					Logger.Log("Init local player index: " + Init.LocalPlayerIndex);
					Logger.Log("Init Players:");
					for (int i = 0; i < Init.Players.Count; i++)
					{
						var p = Init.Players[i];
						Logger.Log($"\t{i}: {p.Name} (Team {p.Team})");
					}
					throw;
				}
			}
		}

		/// <summary>
		/// Counts the players on the same team that come before playerIndex in GameMode.Players
		/// order, and throws if the player is not listed.
		/// </summary>
		int GetPlayerNumberOnTeam(int playerIndex, int team)
		{
			int num = 0;
			foreach (int pi in GameMode.Players)
			{
				if (pi == playerIndex)
					return num;
				int t = Game.GetPlayerState(pi).Team;
				if (t == team)
					++num;
			}
			throw new Exception("Specified playerIndex wasn't in the game!");
		}

		protected override PvpModeRules GetPvpModeRules()
			=> Rules;

		protected override string GetKeyStringGroup()
			=> "DominationMode";
	}
}
