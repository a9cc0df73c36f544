/*
 * Runs the simulation side of the Domination mode. It builds capture points and spawn points from
 * a generated map and registers them as sim components. Each fixed tick it damages junk ships and
 * enemy ships inside spawn circles, and it pays team income on a serialized countdown. It ends the
 * battle on elimination, when one team holds every point uncontested, or when time runs out.
 * Replacement ships are preloaded on background tasks keyed by player and ship index;
 * LoadSpawnShip consumes each one and restarts it, and each player's spawn point is picked by
 * their order on the team.
 */
namespace Garvetix.Modes.Pvp.Domination
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Garvetix.Ships;
	using Garvetix.Simulation;
	using Halfling;
	using Halfling.Geometry;
	using Halfling.Pooling;
	using Halfling.Random;
	using Halfling.Serialization;
	using Halfling.Serialization.Generic;
	using Halfling.Scene2D;
	using Halfling.Timing;
	using Garvetix.Game.Multiplayer;
	using Garvetix.Game;
	using Halfling.Collections;
	using Halfling.Graphics;

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DominationMode")]
	class DominationSimModeManager : PvpSimModeManager
	{
		public DominationModeRules Rules => GameApp.Rules.DominationMode;
		public DominationGameModeManager GameMode => (DominationGameModeManager)Game.Mode;
		public DominationInit Init => GameMode.Init;
		public IReadOnlyList<CapturePoint> CapturePoints => _capturePoints;
		public IReadOnlyList<SpawnPoint> SpawnPoints => _spawnPoints;

		readonly List<CapturePoint> _capturePoints = new List<CapturePoint>();
		readonly List<SpawnPoint> _spawnPoints = new List<SpawnPoint>();
		/// <summary>
		/// Pending or finished ship loads keyed by (player index, ship index). Each entry is
		/// replaced by a new load as soon as its ship is taken, and Dispose waits on every entry's
		/// result.
		/// </summary>
		readonly Dictionary<(int playerIndex, int shipIndex), Task<Ship>> _shipRespawnCache =
			new Dictionary<(int playerIndex, int shipIndex), Task<Ship>>();

		/// <summary>
		/// Counts down by the fixed update interval. It is serialized so a loaded game resumes the
		/// income timer where it stopped.
		/// </summary>
		[SerializeAttribute]
		Time _timeToNextIncome;

		public DominationSimModeManager(SimRoot sim)
			: base(sim)
		{
			InitDominationMap();
		}

		[GenericConstructor]
		protected DominationSimModeManager(GenericSerialReader reader)
			: base(reader)
		{
			// The map is rebuilt rather than read back. Each capture point's saved content is then
			// read from CapturePoints/i onto the i-th regenerated point, matching what WriteTo
			// writes. The indexes line up only when generation yields the same points in the same
			// order.
			InitDominationMap();

			for (int i = 0; i < _capturePoints.Count; ++i)
			{
				reader.ReadContentFromPath("CapturePoints/" + i, _capturePoints[i]);
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			foreach (Task<Ship> shipTask in _shipRespawnCache.Values)
			{
				shipTask.Result.Dispose();
			}
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);

			foreach (CapturePoint cp in _capturePoints)
			{
				cp.GetIntegrityHash(iHash);
			}
		}

		public override void InitSimRoot()
		{
			base.InitSimRoot();

			_timeToNextIncome = Rules.IncomeInterval;
		}

		public override void OnSimStarting(bool loaded)
		{
			base.OnSimStarting(loaded);

			// Starts a background load for every ship slot of every player in Init, so the first
			// respawn of each slot can take a ready ship.
			for (int p = 0; p < Init.Players.Count; ++p)
			{
				MPPlayerInit playerInit = Init.Players[p];
				for (int s = 0; s < playerInit.Ships.Count; ++s)
				{
					RefreshCachedShip(p, s);
				}
			}
		}

		public override void OnInputTick(Time dt)
		{
			base.OnInputTick(dt);

			if (GameMode.IsBattleEnded)
			{
				return;
			}

			// Elimination needs at least two teams and at most one left undefeated. The winner is
			// the leader in capture points, with contested points counted; a tie passes null.
			if (GameMode.Teams.Count > 1 && GameMode.CountUndefeatedTeams() <= 1)
			{
				GetWinningTeam(out int? winningTeam, out _, false);
				GameMode.EndBattle(winningTeam);
				return;
			}

			// An early win needs a single leader holding every point with none contested. With
			// three points, 3 uncontested ends the battle, but 2 plus 1 contested does not.
			GetWinningTeam(out int? capturePointWinningTeam, out int capturePointsHeld, true);
			if (capturePointWinningTeam.HasValue && capturePointsHeld == _capturePoints.Count)
			{
				GameMode.EndBattle(capturePointWinningTeam);
				return;
			}

			// On timeout the leader is found with contested points counted. On a tie nothing ends,
			// so the checks run again next tick.
			if (TimeRemaining.HasValue && TimeRemaining <= Time.Zero)
			{
				GetWinningTeam(out capturePointWinningTeam, out _, false);
				if (capturePointWinningTeam.HasValue)
				{
					GameMode.EndBattle(capturePointWinningTeam);
				}
			}
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			if (GameMode.IsBattleEnded)
			{
				return;
			}

			foreach (Ship junk in Sim.Ships)
			{
				if (junk.IsJunk)
				{
					// The decay damage is attributed to the junk ship's own player through this
					// scoped action source.
					using (Sim.PushCurrentActionSourcePlayer(junk.Metadata.PlayerIndex))
					{
						junk.ApplyContinuousDamage(Rules.JunkDamageChancePerTick, Rules.JunkDamageFractionPerTick);
					}
				}
			}

			// Each spawn circle damages ships of every other team; ships with a negative team are
			// skipped.
			foreach (SpawnPoint sp in _spawnPoints)
			{
				using TempList<Ship> ships = TempList<Ship>.Alloc();
				Sim.Ships.FindIntersectingWith(sp.Circle, true, ships,
					condition: s =>
					{
						int team = s.Metadata.Team;
						return (team >= 0 && team != sp.Team);
					});

				foreach (Ship ship in ships)
				{
					ship.ApplyContinuousDamage(
						sp.Rules.EnemyDamageChancePerTick, sp.Rules.EnemyDamageFractionPerTick, Rules.PerimeterDamageMediaEffects);
				}
			}

			_timeToNextIncome -= Sim.FixedUpdater.Interval;

			if (_timeToNextIncome <= Time.Zero)
			{
				foreach (int team in GameMode.Teams)
				{
					GameMode.AddTeamIncome(team, GetTeamIncome(team));
				}

				// The interval is added rather than reset, so overshoot carries over. With an
				// interval of 5 and ticks of 2, the timer goes 5, 3, 1, -1, pays out, then becomes
				// 4.
				_timeToNextIncome += Rules.IncomeInterval;
			}
		}

		public override bool IsConstructionLegalFor(Ship ship)
		{
			if (ship.IsJunk)
			{
				return false;
			}

			SpawnPoint sp = GetSpawnPointForPlayer(ship.Metadata.PlayerIndex);
			// Construction is allowed only while the ship's whole bounding circle lies inside its
			// owner's spawn circle.
			return sp.Circle.Contains(ship.Physics.WorldBoundingCircle);
		}

		public override int GetAllegianceForReducedShip(Ship ship)
		{
			// A ship with no crew or no command parts gets -3 instead of its owner's player index.
			if (ship.Crew.Count == 0 || !ship.Commands.HasCommandParts)
			{
				return -3;
			}

			return ship.Metadata.PlayerIndex;
		}

		public int GetTeamIncome(int team)
		{
			// Base income plus the income of every point the team owns, contested or not.
			int income = Init.BasicIncome;
			foreach (CapturePoint cp in _capturePoints)
			{
				if (cp.Team == team)
				{
					income += cp.Income;
				}
			}

			return income;
		}

		public int GetPlayerIncome(int playerIndex)
		{
			if (GameMode.IsPlayerDefeated(playerIndex))
			{
				return 0;
			}

			int team = Game.GetPlayerState(playerIndex).Team;
			int income = GetTeamIncome(team);

			if (Init.ShareTeamFunds == false)
			{
				// Integer division: team income of 100 over 3 players gives 33 each, and the
				// remainder is dropped.
				income /= GameMode.CountPlayersOnTeam(team, true);
			}

			return income;
		}

		public int GetPlayerFleetValue(int playerIndex)
		{
			int value = 0;
			foreach (Ship ship in Sim.Ships)
			{
				if (ship.Metadata.PlayerIndex == playerIndex)
				{
					value += ship.TotalPhysicalValue;
				}
			}

			return value;
		}

		public int GetTeamFleetValue(int team)
		{
			int value = 0;
			foreach (Ship ship in Sim.Ships)
			{
				if (ship.Metadata.Team == team)
				{
					value += ship.TotalPhysicalValue;
				}
			}

			return value;
		}

		public int GetPlayerRemainingFleetValue(int playerIndex)
		{
			// The maximum minus what is already fielded, counting the whole team's ships when
			// funds are shared. The result goes negative when the fleet exceeds the maximum.
			int maxValue = GameMode.GetPlayerMaxFleetValue(playerIndex);

			int currentValue =
				Init.ShareTeamFunds
				? GetTeamFleetValue(Game.GetPlayerState(playerIndex).Team)
				: GetPlayerFleetValue(playerIndex);


			return maxValue - currentValue;
		}

		public int CountTeamCapturePoints(int team, bool requireUncontested = false)
		{
			return _capturePoints.Count(cp => (cp.Team == team && (!requireUncontested || !cp.IsContested)));
		}

		public override void GetCustomSightCircles(int team, ICollection<Circle> sightCircles)
		{
			foreach (SpawnPoint sp in _spawnPoints)
			{
				if (sp.Team == team)
				{
					sightCircles.Add(sp.SightCircle);
				}
			}
		}

		public override IEnumerable<RotRect> GetMinimapViewRects(Direction minimapRot)
		{
			foreach (CapturePoint cp in _capturePoints)
			{
				yield return cp.Circle.BoundingRect.RotateAroundCenter(minimapRot);
			}

			foreach (SpawnPoint sp in _spawnPoints)
			{
				yield return sp.Circle.BoundingRect.RotateAroundCenter(minimapRot);
			}
		}

		public override void DrawMinimapObjects(float pixelScale)
		{
			base.DrawMinimapObjects(pixelScale);

			foreach (CapturePoint cp in _capturePoints)
			{
				cp.DrawForMinimap(pixelScale);
			}

			foreach (SpawnPoint sp in _spawnPoints)
			{
				sp.DrawForMinimap(pixelScale);
			}
		}

		protected override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			writer.WriteToPath("CapturePoints", _capturePoints);
		}

		public void RefreshCachedShip(int playerIndex, int shipIndex)
		{
			MPShipInit shipInit = Init.Players[playerIndex].Ships[shipIndex];
			// Runs on a thread-pool task with the ship init captured now, and replaces any earlier
			// entry for this slot.
			_shipRespawnCache[(playerIndex, shipIndex)] =
				Task.Run(() => LoadSpawnShip(playerIndex, shipIndex, shipInit));
		}

		public void OnShipRemoved(int playerIndex, int shipIndex)
		{
			// Drops the entry at shipIndex and moves each later entry down one index, up to index
			// 5. For example, removing 1 moves 2 to 1, 3 to 2, and so on.
			for (int i = shipIndex; i < 5; ++i)
			{
				var as1 = (playerIndex, i);
				var as2 = (playerIndex, i + 1);

				_shipRespawnCache.Remove(as1);

				if (_shipRespawnCache.TryGetValue(as2, out Task<Ship> shipTask))
				{
					_shipRespawnCache.Remove(as2);
					_shipRespawnCache[as1] = shipTask;
				}
			}
		}

		public void SpawnNewShip(int playerIndex, int shipIndex, bool setControlGroup)
		{
			SpawnPoint sp = GetSpawnPointForPlayer(playerIndex);

			// The ship is created outside the sim so separation treats only existing ships as
			// fixed circles. It is added once its position is final.
			Ship newShip = SpawnShip(playerIndex, shipIndex, setControlGroup, addToSim: false);
			// Subtracting the flight direction turns the ship so that it flies along the spawn
			// orientation.
			newShip.WorldRotation = sp.SpawnOrientation - (float)newShip.FlightDirection;
			newShip.WorldCenter = sp.Circle.Center;

			// Index 0 is the new ship and index i maps to Sim.Ships[i - 1]. Only the new ship gets
			// moved, because the center callback ignores i.
			// (Coincident centers separate in a random direction; the engine offers no
			// separation-origin callback for the movable/fixed form.)
			Algorithms.SeparateCircles(Sim.Rand, movableCount: 1, fixedCount: Sim.Ships.Count,
				getCircle: i =>
				{
					Circle circle =
						i == 0
						? newShip.WorldBoundingCircle
						: Sim.Ships[i - 1].Physics.WorldBoundingCircle;
					circle.Radius *= Rules.SpawnSeparationRadiusFactor;
					return circle;
				},
				setCenter: (i, center) =>
				{
					newShip.WorldCenter = center;
				});

			Sim.Ships.Add(newShip);
		}

		public override void OnPlayerForfeited(int playerIndex)
		{
			base.OnPlayerForfeited(playerIndex);

			PlayerState player = Game.GetPlayerState(playerIndex);
			int money = player.Money;
			// The money is split among undefeated teammates, each taking what remains divided by
			// those still waiting, so the last one gets the remainder: 10 over 3 gives 3, 3 and 4.
			// With no such teammates the money is just zeroed.
			player.Money = 0;

			using TempList<PlayerState> nonDefeatedTeammates =
				TempList<PlayerState>.Alloc(GameMode.GetPlayersOnTeam(player.Team));
			nonDefeatedTeammates.Remove(player);
			nonDefeatedTeammates.RemoveAll(ps => GameMode.IsPlayerDefeated(ps.Index));

			while (nonDefeatedTeammates.Count > 0)
			{
				player = nonDefeatedTeammates[0];

				int moneyPart = money / nonDefeatedTeammates.Count;
				player.Money += moneyPart;
				money -= moneyPart;

				nonDefeatedTeammates.RemoveAt(0);
			}
		}

		protected override IEnumerable<Circle> GetPerimeterDistanceObjects()
		{
			foreach (CapturePoint cp in CapturePoints)
			{
				yield return cp.Circle;
			}

			foreach (SpawnPoint sp in SpawnPoints)
			{
				yield return sp.Circle;
			}
		}

		void GetWinningTeam(out int? winningTeam, out int capturePoints, bool requireUncontested)
		{
			winningTeam = null;
			// The count starts below any possible value, so the first non-forfeited team always
			// leads. A tie clears the winner but keeps the count, so a later team must exceed it:
			// counts 2, 2, 1 give null, while 2, 2, 3 give the third team.
			capturePoints = int.MinValue;

			foreach (int team in GameMode.Teams)
			{
				if (GameMode.HasTeamForfeited(team))
				{
					continue;
				}

				int cps = CountTeamCapturePoints(team, requireUncontested);
				if (cps > capturePoints)
				{
					winningTeam = team;
					capturePoints = cps;
				}
				else if (cps == capturePoints)
				{
					winningTeam = null;
				}
			}
		}

		void InitDominationMap()
		{
			// Each point goes into the local lists and into the sim components; ClearDominationMap
			// undoes both.
			DominationMap dMap = DominationMap.Generate(Rules, Init.MapStyle, Init);

			foreach (CapturePoint cp in dMap.CapturePoints)
			{
				_capturePoints.Add(cp);
				Sim.Components.Add(cp);
			}

			foreach (SpawnPoint sp in dMap.SpawnPoints)
			{
				_spawnPoints.Add(sp);
				Sim.Components.Add(sp);
			}
		}

		void ClearDominationMap()
		{
			foreach (CapturePoint cp in _capturePoints)
			{
				Sim.Components.Remove(cp);
			}

			_capturePoints.Clear();

			foreach (SpawnPoint sp in _spawnPoints)
			{
				Sim.Components.Remove(sp);
			}

			_spawnPoints.Clear();
		}

		protected override void InitializeCamera()
		{
			Rect? totalRect = null;

			// With local team -1 the camera fits every capture and spawn point. Otherwise it fits
			// the local player's own spawn circle.
			if (Game.LocalPlayerState.Team == -1)
			{
				foreach (CapturePoint cp in _capturePoints)
				{
					Rect cpRect = cp.Circle.BoundingRect;

					if (totalRect == null)
					{
						totalRect = cpRect;
					}
					else
					{
						totalRect = Rect.BoundRects(totalRect.Value, cpRect);
					}
				}

				foreach (SpawnPoint sp in _spawnPoints)
				{
					Rect spRect = sp.Circle.BoundingRect;
					if (totalRect == null)
					{
						totalRect = spRect;
					}
					else
					{
						totalRect = Rect.BoundRects(totalRect.Value, spRect);
					}
				}
			}
			else
			{
				totalRect = GetSpawnPointForPlayer(Game.LocalPlayerIndex).Circle.BoundingRect;
			}

			if (totalRect != null)
			{
				Sim.Camera.WorldLocation = totalRect.Value.Center;
				Sim.Camera.ViewController.ZoomToFit(totalRect.Value.Size, instant: true);
			}
		}

		/// <summary>
		/// Empty, so the base class's whole-player spawning does nothing in this mode.
		/// </summary>
		protected override void SpawnPlayer(int playerIndex, bool setControlGroups,
			bool addToSim = true, List<Ship>? ships = null)
		{
		}

		protected override Ship LoadSpawnShip(int playerIndex, int shipIndex)
		{
			// A cached load is consumed: Result waits if the load is still running, a new load is
			// queued for the slot, and the ship is bound to the calling thread. Slots without an
			// entry fall back to the base loader.
			if (_shipRespawnCache.TryGetValue((playerIndex, shipIndex), out Task<Ship>? shipTask))
			{
				Ship ship = shipTask.Result;
				RefreshCachedShip(playerIndex, shipIndex);
				ship.ShipThread = null;

				ship.ShipThread = Thread.CurrentThread;

				return ship;
			}

			return base.LoadSpawnShip(playerIndex, shipIndex);
		}

		SpawnPoint GetSpawnPointForPlayer(int playerIndex)
		{
			int team = Game.GetPlayerState(playerIndex).Team;

			using var teamSpawnPoints = TempList<SpawnPoint>.Alloc();
			// The player's order on the team picks among the team's spawn points and wraps around.
			// The third player (number 2) on a team with two spawn points gets the first one.
			teamSpawnPoints.AddRange(_spawnPoints.Where(sp => sp.Team == team));

			int numPlayersOnTeamBeforeThisOne = GetPlayerNumberOnTeam(playerIndex, team);
			return teamSpawnPoints[numPlayersOnTeamBeforeThisOne % teamSpawnPoints.Count];
		}

		int GetPlayerNumberOnTeam(int playerIndex, int team)
		{
			// Counts same-team players that come before playerIndex in GameMode.Players, and
			// throws if playerIndex is never reached.
			int playerNumber = 0;

			foreach (int player in GameMode.Players)
			{
				if (player == playerIndex)
				{
					return playerNumber;
				}

				int thisTeam = Game.GetPlayerState(player).Team;
				if (thisTeam == team)
				{
					++playerNumber;
				}
			}

			throw new Exception("Specified playerIndex wasn't in the game!");
		}

		protected override PvpModeRules GetPvpModeRules()
		{
			return Rules;
		}

		protected override string GetKeyStringGroup()
		{
			return "DominationMode";
		}
	}
}
