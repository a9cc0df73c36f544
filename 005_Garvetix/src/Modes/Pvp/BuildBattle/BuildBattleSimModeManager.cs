/*
 * Runs the simulation side of a PvP mode where each round has a build phase and then a battle
 * phase. In the build phase, each non-observer player gets one ship in their team's build area.
 * Ships there are invulnerable, build with instant credits and are restocked from the player's
 * earned money. In the battle phase, the perimeter may shrink, a capture point pays team income,
 * and the round ends once at most one team still has significant ships. FixedUpdate moves through
 * the phases using _timeToNextPhase and _postBattlePhase, and hands each phase change to the
 * game-mode manager. Build areas and the capture point are rebuilt from Init.RandSeed both on
 * first init and when deserializing, so both paths create them in the same order.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Generators.Simulation;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Parts.Thrusters;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Garvetix.Modes.Pvp.BuildBattle
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "BuildBattleMode")]
	partial class BuildBattleSimModeManager : PvpSimModeManager
	{
		public BuildBattleSimModeManager(SimRoot sim)
			: base(sim)
		{
		}

		[GenericConstructor]
		protected BuildBattleSimModeManager(GenericSerialReader reader)
			: base(reader)
		{
			// Recreates the build areas and capture point from the same seed as InitSimRoot,
			// without spawning doodads, so the capture points exist before their saved state is
			// read into them.
			InitBuildBattleMap(false);

			// Saved state is matched to capture points by list position, so the order
			// InitBuildBattleMap creates them in must match the order WriteTo wrote them.
			for (var i = 0; i < _capturePoints.Count; i++)
			{
				reader.ReadContentFromPath($"CapturePoints/{i}", _capturePoints[i]);
			}
		}

		override public void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);

			_timeToNextPhase.GetIntegrityHash(iHash);
			_timeToNextCapturePointIncome.GetIntegrityHash(iHash);
			_postBattlePhase.GetIntegrityHash(iHash);
			// The count goes into the hash before the items, so a different number of capture
			// points changes the hash.
			_capturePoints.Count.GetIntegrityHash(iHash);
			foreach (var capturePoint in _capturePoints)
			{
				capturePoint.GetIntegrityHash(iHash);
			}
		}

		override public void InitSimRoot()
		{
			// The map is built first, so build areas and capture points already exist when
			// base.InitSimRoot runs.
			InitBuildBattleMap(true);

			base.InitSimRoot();

			Sim.ClockScale = new MPValue<float>(1);  // never affected by slowmo/autoslow
			Sim.Clock.ScaleFactor = 1;

			var shipsOut = new List<Ship>();
			// The loop index i serves as the ship's player index and its key in
			// _playersBuildPhaseShips; observers get no ship.
			for (var i = 0; i < Init.MPPlayers.Count; i++)
			{
				if (!Init.MPPlayers[i].IsObserver)
				{
					var buildArea = GetBuildAreaForPlayer(i);
					Vector2 location = buildArea.Circle.Center;
					var ship = SpawnInitialShip(Rules.ShipRules, Strings.GetText("Misc/DefaultShipName"), i, location);
					shipsOut.Add(ship);
				}
			}
			// Each ship was first placed at its area's center; this lays teammates out together in
			// the spawn pattern.
			PositionBuildShips(shipsOut);

			// The build countdown depends on the round number; the income timer starts at one full
			// interval.
			_timeToNextPhase = Init.GetBuildTotalTime(GameMode.CurrentRoundNumber);
			_timeToNextCapturePointIncome = Rules.CapturePointIncomeInterval;
		}

		override public void FixedUpdate()
		{
			// Once the match is over, nothing here advances again.
			if (GameMode.IsBattleEnded)
			{
				return;
			}

			// The timer runs down on every tick in every phase; each branch below reads it
			// differently.
			_timeToNextPhase -= Sim.FixedUpdater.Interval;

			if (!GameMode.IsBuildPhase)
			{
				// This is the pause after a round's winner is known. When it runs out, the game
				// mode advances and capture points are reset for the next round.
				if (_postBattlePhase)
				{
					if (_timeToNextPhase <= Time.Zero)
					{
						GameMode.AdvancePhase();
						_postBattlePhase = false;
						ResetCapturePoints();
					}
				}
				else
				{
					base.FixedUpdate();

					UpdateMoneyForPlayers();

					int team;
					// IsBattlePhaseOver also returns true when no team survives, with int.MaxValue
					// as the team, and that value is passed to AddVictoryPoint as is.
					if (IsBattlePhaseOver(out team))
					{
						GameMode.AddVictoryPoint(team);
						// If that victory point ended the match, the pause is skipped and the
						// early return above applies from then on.
						if (!GameMode.IsBattleEnded)
						{
							_postBattlePhase = true;
							GameMode.PostBattlePhase(team);
							// The 5 second pause is scaled by the confirmed clock scale, which
							// InitSimRoot sets to 1.
							_timeToNextPhase = 5f * Sim.ClockScale.Confirmed;
						}
					}

					// Teams holding a capture point (team -1 means unowned) are paid once per
					// interval. Adding the interval instead of resetting keeps the overshoot: with
					// a 10 s interval and a timer at -0.02, the next payout comes 9.98 s later.
					_timeToNextCapturePointIncome -= Sim.FixedUpdater.Interval;
					if (_timeToNextCapturePointIncome <= Time.Zero)
					{
						foreach (var capturePoint in _capturePoints)
						{
							if (capturePoint.Team != -1)
							{
								GameMode.AddTeamIncome(capturePoint.Team, Init.CapturePointIncome);
							}
						}
						_timeToNextCapturePointIncome += Rules.CapturePointIncomeInterval;
					}
				}
			}
			else
			{
				// Build phase: the perimeter factor stays at 1, ships are refilled from remaining
				// money, nuggets are cleared and ships are kept inside their areas.
				UpdatePerimeterCircle();

				RestockShipsToCapacity(true);

				Sim.Nuggets.Clear();

				UpdateMoneyForPlayers();

				ContainShipsToBuildCircle();

				// When every player is ready, the timer is set to 5.9 s once, whatever build time
				// was left; the flag stops this from repeating each tick.
				if (!IsPreBattleCountdown && GameMode.AllPlayersReady)
				{
					IsPreBattleCountdown = true;
					_timeToNextPhase = 5.9f;
				}

				// The switch waits while a local jump is in progress, so the timer can go below
				// zero first.
				if (_timeToNextPhase <= Time.Zero && !Sim.Ships.IsDoingLocalJump)
				{
					IsPreBattleCountdown = false;
					GameMode.AdvancePhase();
				}
			}
		}

		override public float GetNuggetDropChance(ResourceRules rr, NuggetDropSource dropSource, float salvageFraction, bool isPlayer, Ship sourceShip)
		{
			if (GameMode.IsBuildPhase)
			{
				return 0;  // no nuggets during build phase
			}

			return base.GetNuggetDropChance(rr, dropSource, salvageFraction, isPlayer, sourceShip);
		}

		public void PositionShipsAndCamerasForBattle()
		{
			// Only ships with a player index of 0 or more are moved. Team fleets go to shuffled
			// slots on a circle, junk overlapping them is removed, thrusters are zeroed, and the
			// local player's camera and selection are set.
			using (var playerFleets = TempList<Ship>.Alloc())
			{
				playerFleets.AddRange(Sim.Ships.Where((s) => s.Metadata.PlayerIndex >= 0));

				var shipsPerTeam = new Dictionary<int, List<Ship>>();
				foreach (var ship in playerFleets)
				{
					var playerIndex = ship.Metadata.PlayerIndex;
					var team = Game.GetPlayerState(playerIndex).Team;
					List<Ship> ships;
					if (!shipsPerTeam.TryGetValue(team, out ships))
					{
						shipsPerTeam.Add(team, ships = new List<Ship>());
					}
					ships.Add(ship);
				}

				// Slot indices 0..Teams.Count-1 are shuffled, and each team, in ascending key
				// order, takes the first one left. With 3 teams, slot 2 gives 240 degrees, and
				// (-FleetDistance, 0) is rotated by that angle.
				var remainingTeams = new List<int>();
				for (int i = 0; i < GameMode.Teams.Count; i++)
				{
					remainingTeams.Add(i);
				}
				Sim.Rand.RandomizeOrder(remainingTeams);
				foreach (var ships in shipsPerTeam.OrderBy((kvp) => kvp.Key).Select((kvp) => kvp.Value))
				{
					var angle = (Angle)(Halfling.Geometry.Angle.ThreeSixty / GameMode.Teams.Count * remainingTeams[0]);
					var loc = new Vector2(-Init.FleetDistance, 0);
					loc = loc.RotateAroundOrigin(angle);
					PositionShipsInPattern(ships, Rules.SpawnPatterns, angle, loc, Rules.DistBetweenPlayersOnTeam, out Rect bounds);
					remainingTeams.RemoveAt(0);
				}

				// Junk ships whose bounds intersect a placed ship are deleted outright.
				foreach (var ship in playerFleets)
				{
					using (var intersectingJunk = TempList<Ship>.Alloc())
					{
						Sim.Ships.DetFindIntersectingWith(ship.DetWorldBoundingCircle, intersectingJunk, true,
							predicate: (s) => s.IsJunk && s != ship);
						foreach (var intersectingShip in intersectingJunk)
						{
							Sim.Ships.Remove(intersectingShip, dispose: true, handleLostShip: false);
						}
					}

					// Activation levels are cleared so no thrust carries over from before the
					// move.
					foreach (var thruster in ship.Thrusters)
					{
						thruster.ActivationLevel = 0;
						thruster.ActivationRecoveryLevel = 0;
					}

					// The jump-in animation runs on the next draw, and only if the ship is still
					// in the sim by then.
					if (ship.Metadata.PlayerIndex == Game.LocalPlayerIndex || ship.Metadata.PlayerIndex == Game.LocalPlayerIndex + 100)    // plus 100 for AI
					{
						Sim.Camera.WorldLocation = ship.WorldCenter;
						Sim.Camera.ViewController.ZoomToFit(new Vector2(ship.WorldBoundingRadius * 2), false);

						Sim.AddOneTimePreDrawCallback((a, b, c, d, e) =>
						{
							if (ship.ExistsInSim(Sim))
							{
								ship.Renderer.AnimateFtlJumpIn(ship.TransformRotationToWorld(ship.FlightDirection));
							}
						});

						Sim.PlayerInput.SelectSingleShip(ship, false);
					}
				}
			}
		}

		public void RestockShipsToCapacity(bool ignoreManualReceiveToggles)
		{
			// For each human player's ship, the budget is total money earned minus the ship's base
			// value and crew value. Both passes go from the most to the least expensive stackable
			// resource.
			using (var sortedResources = TempList<ResourceRules>.Alloc(GameApp.Rules.Resources))
			{
				// see BuyFlexResourceButton
				sortedResources.Sort((rr1, rr2) => rr2.BuyPrice.CompareTo(rr1.BuyPrice));  // descending order

				foreach (var ship in Sim.Ships.HumanPlayerShips)
				{
					var moneyRemaining = GameMode.PlayerTotalMoneyEarned[ship.Metadata.PlayerIndex] - (ship.BasePhysicalValue + ship.Crew.TotalMoneyValue);
					foreach (var frg in FlexResourceGrid.GetAllOnShip(ship))
					{
						foreach (var tile in frg)
						{
							// Tiles holding something other than their confirmed preferred type
							// are emptied first.
							if (tile.ResourceType != tile.PreferredResourceType.Confirmed)
							{
								tile.ClearResources();
							}
						}
					}

					// Pass one keeps only as much stock as capacity and budget allow and removes
					// the rest. With a budget of 300, price 50, capacity 10 and 8 held:
					// enoughMoney is 6, count is min(min(10, 6), 8) = 6, 2 are removed and 0 money
					// is left.
					foreach (var rr in sortedResources)
					{
						if (rr.IsStackable)
						{
							var maxMatchingResources = ship.Resources.GetResourceTotal(rr.ID, true, true, false, false, false, MPValueType.Confirmed);
							var maxCapacity = ship.Resources.GetCapacityTotal(rr.ID, false, false, true, null, MPValueType.Confirmed);
							var enoughMoney = moneyRemaining / rr.BuyPrice;
							var count = Mathx.Min(Mathx.Min(maxCapacity, enoughMoney), maxMatchingResources);
							if (count < maxMatchingResources)
							{
								ship.Resources.RemoveResources(rr.ID, maxMatchingResources - count);
							}
							moneyRemaining -= count * rr.BuyPrice;
						}
					}

					// Pass two spends what is left on free capacity. With 100 left, price 20,
					// capacity 10 and 7 held: min(3, 5) = 3 are added and 40 remains.
					foreach (var rr in sortedResources)
					{
						if (rr.IsStackable)
						{
							var maxMatchingResources = ship.Resources.GetResourceTotal(rr.ID, true, true, false, false, false, MPValueType.Confirmed);
							var maxCapacity = ship.Resources.GetCapacityTotal(rr.ID, false, false, true, null, MPValueType.Confirmed);
							var enoughMoney = moneyRemaining / rr.BuyPrice;
							var count = Mathx.Min(maxCapacity - maxMatchingResources, enoughMoney);
							if (count > 0)
							{
								ship.Resources.AddResources(rr.ID, count, ignoreManualReceiveToggles);
							}
							moneyRemaining -= count * rr.BuyPrice;
						}
					}
				}
			}
		}

		override public bool AllowCullShip(Ship ship)
		{
			// Build ships are never culled during the build phase, whatever the base rules say.
			if (GameMode.IsBuildPhase && PlayersBuildPhaseShips.ContainsValue(ship))
			{
				return false;
			}
			return base.AllowCullShip(ship);
		}

		override public bool TeamHasUnlimitedSight(int team)
		{
			// Outside the build phase, a team sees everything during the post-battle pause,
			// without fog of war, or once it has no significant ships. Team -5 always sees
			// everything, and so does everyone after the match ends.
			return
				(!GameMode.IsBuildPhase && (_postBattlePhase || !Init.FogOfWar || IsTeamDefeatedInBattle(team))) ||
				team == -5 ||
				GameMode.IsBattleEnded;
		}

		override public void UpdatePerimeterCircle()
		{
			if (GameMode.IsBuildPhase)
			{
				_circleRadiusFactor.Set(1);
				return;
			}

			// In battle the factor is remaining time over total battle time, clamped at 0; 30 s
			// left of 120 s gives 0.25.
			_circleRadiusFactor.Update(Mathx.Max(_timeToNextPhase / Init.GetBattleTotalTime, 0f));
		}

		/// <summary>
		/// Deterministic callers get the exact phase-time ratio, while drawing uses the factor
		/// interpolated between ticks. In battle the radius is PerimeterDistance; with 8000 and 30
		/// of 120 s left, a shrinking perimeter is 2000.
		/// </summary>
		override protected Circle GetPerimeterCircle(bool deterministic)
		{
			var circle = InitialPerimeter.Value;

			if (!GameMode.IsBuildPhase)
			{
				circle.Radius = Init.PerimeterDistance;
			}

			if (Init.ShrinkingPerimeter)
			{
				if (deterministic)
				{
					if (!GameMode.IsBuildPhase)
					{
						circle.Radius *= PhaseTimeRemaining / Init.GetBattleTotalTime;
					}
				}
				else
				{
					circle.Radius *= _circleRadiusFactor.Lerp(Sim.FixedUpdater.TValue);
				}
			}
			return circle;
		}

		public void ResetCapturePoints()
		{
			foreach (var capturePoint in _capturePoints)
			{
				capturePoint.Reset();
			}
		}

		public void SetNewPhaseTime()
		{
			// Loads the timer for whichever phase is current; build time depends on the round
			// number.
			_timeToNextPhase = GameMode.IsBuildPhase ? Init.GetBuildTotalTime(GameMode.CurrentRoundNumber) : Init.GetBattleTotalTime;
		}

		override public ConstructionLegality GetConstructionLegality(Ship ship)
		{
			if (ship == null)
			{
				throw new ArgumentNullException(nameof(ship));
			}

			// The checks run in order: self-destructing first, then junk, then battle phase or a
			// player already marked ready.
			if (ship.IsSelfDestructing)
			{
				return ConstructionLegality.IllegalSelfDestructing;
			}
			else if (ship.IsJunk)
			{
				return ConstructionLegality.IllegalUnknown;
			}
			else if (!GameMode.IsBuildPhase || GameMode.IsPlayerReady(ship.Metadata.PlayerIndex))
			{
				return ConstructionLegality.IllegalInCombat;
			}

			return ConstructionLegality.Legal;
		}

		override public ConstructionMode GetConstructionMode(Ship ship)
		{
			if (ship == null)
			{
				throw new ArgumentNullException(nameof(ship));
			}

			// Building is paid with instant credits in the build phase, and with crew and
			// resources in battle.
			if (!GameMode.IsBuildPhase)
			{
				return ConstructionMode.CrewResources;
			}
			else
			{
				return ConstructionMode.InstantCredits;
			}
		}

		override public bool AllowAddCrew(Ship ship, bool automatic)
		{
			return true;
		}

		/// <summary>
		/// Crew removal is always allowed and always refunds.
		/// </summary>
		override public bool AllowRemoveCrew(Ship ship, bool automatic, out bool givesRefund)
		{
			givesRefund = true;
			return true;
		}

		override public bool TeamHasUnlimitedRadar(int team)
		{
			// Every team gets unlimited radar in battle; in the build phase, only where sight is
			// unlimited.
			return !GameMode.IsBuildPhase || TeamHasUnlimitedSight(team);
		}

		override public void GetCustomSightCircles(int team, ICollection<(Circle, object)> sightCircles)
		{
			// In the build phase, a team sees the sight circle of each build area it owns.
			if (GameMode.IsBuildPhase)
			{
				foreach (var buildArea in _buildAreas)
				{
					if (buildArea.Team == team)
					{
						sightCircles.Add((buildArea.SightCircle, buildArea));
					}
				}
			}
		}

		public BuildBattleGameModeManager GameMode => (BuildBattleGameModeManager)Game.Mode;

		public BuildBattleInit Init => GameMode.Init;

		override public IEnumerable<RotRect> GetMinimapViewRects(Direction minimapRot)
		{
			// In battle the minimap frames the interpolated perimeter, if one exists, and each
			// capture point; in the build phase it yields nothing.
			if (!GameMode.IsBuildPhase)
			{
				if (InitialPerimeter != null)
				{
					yield return GetPerimeterCircle(false).BoundingRect.RotateAroundCenter((float)minimapRot);
				}
				foreach (var capturePoint in _capturePoints)
				{
					yield return capturePoint.Circle.BoundingRect.RotateAroundCenter((float)minimapRot);
				}
			}
		}

		override public void DrawMinimapObjects(Color colorScale, RotRect viewRect, float pixelScale, RotRect minimapWorldBounds)
		{
			base.DrawMinimapObjects(colorScale, viewRect, pixelScale, minimapWorldBounds);

			// Capture points are drawn in every phase; build areas only in the build phase.
			foreach (var capturePoint in _capturePoints)
			{
				capturePoint.DrawForMinimap(pixelScale);
			}

			if (GameMode.IsBuildPhase)
			{
				foreach (var buildArea in _buildAreas)
				{
					buildArea.DrawForMinimap(pixelScale);
				}
			}
		}

		public IReadOnlyList<BuildBattleCapturePoint> CapturePoints => _capturePoints;
		public IReadOnlyList<BuildBattleBuildArea> BuildAreas => _buildAreas;
		public Dictionary<int, Ship> PlayersBuildPhaseShips => _playersBuildPhaseShips;

		override public void OnPlayerForfeited(int playerIndex)
		{
			// In battle with AI-controlled fleets, the forfeiting player's AI ships (index plus
			// 100) are moved to player index -3 after their crew assignments are cleared.
			if (!GameMode.IsBuildPhase)
			{
				base.OnPlayerForfeited(playerIndex);

				if (Init.AIControlledBattles)
				{
					var ships = Sim.Ships.AllShips.Where((s) => s.Metadata.PlayerIndex == playerIndex + 100);     // 100 enables AI control
					foreach (var ship in ships)
					{
						ship.Crew.DeleteAllAssigned();   // clear cached assignments first
						ship.Metadata.PlayerIndex = -3;
					}
				}
			}
			else
			{
				// In the build phase the player's ships are deleted, walking from the end, which
				// stays correct even if removal shortens the list.
				var ships = Sim.Ships.GetShipsForPlayer(playerIndex);
				for (var i = ships.Count - 1; i >= 0; i--)
				{
					var ship = ships[i];
					Sim.Ships.Remove(ship, dispose: true, handleLostShip: false);
				}
			}
		}

		override public int GetAllegianceForReducedShip(Ship ship, Ship originalShip, out int? updateCrewAllegiance)
		{
			// In the build phase, a piece split from a ship keeps the original's owner, or its own
			// if there is no original, and crew allegiance is left alone.
			if (GameMode.IsBuildPhase)
			{
				updateCrewAllegiance = null;
				return originalShip?.Metadata.PlayerIndex ?? ship.Metadata.PlayerIndex;
			}
			return base.GetAllegianceForReducedShip(ship, originalShip, out updateCrewAllegiance);
		}

		override public int GetSpawnedResourceCost(PartRules part, Func<ID<PartToggleGuiRules>, int?> getToggleMode)
		{
			return part.GetStoredResourcesCost(getToggleMode);
		}

		override public int GetSpawnedFlexResourceCost(ResourceRules resourceType)
		{
			// Price of a full stack: buy price 5 with a stack size of 20 costs 100.
			return resourceType.BuyPrice * resourceType.MaxStackSize;
		}

		override public bool IsInvulnerable(Ship ship)
		{
			// In battle, this override makes no ship invulnerable.
			return GameMode.IsBuildPhase;
		}

		/// <summary>
		/// Never negative, even when _timeToNextPhase is.
		/// </summary>
		public Time PhaseTimeRemaining => Mathx.Max(_timeToNextPhase, 0f);

		/// <summary>
		/// The perimeter's share of its full radius, stepped each tick and smoothed between ticks
		/// for drawing (see <see cref="GetPerimeterCircle(bool)"/>).
		/// </summary>
		private Interpolated<float> _circleRadiusFactor;

		/// <summary>
		/// Places the build ships in their team's build area: each team's ships in the mode's spawn
		/// pattern at the area's center, facing the area's spawn orientation (toward the center of
		/// the map).
		/// </summary>
		public void PositionBuildShips(List<Ship> ships)
		{
			// Teammates share one pattern. Ships of a negative player index, or of a team with no
			// area, fall under the null key and are left where they are.
			foreach (var areaShips in ships.GroupBy(s => GetBuildAreaForPlayer(s.Metadata.PlayerIndex)))
			{
				if (areaShips.Key == null)
					continue;
				PositionShipsInPattern(areaShips.ToList(), Rules.SpawnPatterns, (Angle)(float)areaShips.Key.SpawnOrientation,
					areaShips.Key.Circle.Center, Rules.DistBetweenPlayersOnTeam, out _);
			}
		}

		/// <summary>
		/// Keeps each player's ships inside their build area during the build phase: a ship that
		/// has drifted (even partly) out is moved back in, toward the area's center, and stopped.
		/// </summary>
		private void ContainShipsToBuildCircle()
		{
			foreach (var ship in Sim.Ships)
			{
				var area = GetBuildAreaForPlayer(ship.Metadata.PlayerIndex);
				if (area == null)
					continue;
				Circle areaCircle = area.Circle;
				Circle shipCircle = ship.WorldBoundingCircle;
				// This is how far the bounding circle's center may be from the area center with
				// the ship fully inside. An area radius of 500 and a ship radius of 100 give 400;
				// a ship wider than the area gets 0 and goes to the center.
				float maxDistance = Mathx.Max(areaCircle.Radius - shipCircle.Radius, 0f);
				if (shipCircle.Center.DistanceTo(areaCircle.Center) > maxDistance)
				{
					// Keeps the gap between the ship's center and its bounding circle's center, so
					// it is the bounding circle that lands on the limit.
					Vector2 offset = ship.WorldCenter - shipCircle.Center;
					Vector2 fromCenter = shipCircle.Center - areaCircle.Center;
					// Getting here means the distance exceeds maxDistance, which is at least 0, so
					// fromCenter never has zero length.
					ship.WorldCenter = areaCircle.Center + fromCenter / fromCenter.Length * maxDistance + offset;
					ship.Physics.PhysicsWrapper.LinearVelocity = Vector2.Zero;
				}
			}
		}

		/// <summary>
		/// Where the targeting asteroids go: one for each build area, <paramref name="distance"/> in
		/// front of it (along its spawn orientation), at a random rotation.
		/// </summary>
		private List<(Vector2 pos, Direction dir)> GetBuildAreaAsteroidLocations(Halfling.Random.Rand rand, float distance)
		{
			var locations = new List<(Vector2 pos, Direction dir)>();
			foreach (var area in _buildAreas)
				locations.Add((area.Location + Vector2.FromAngle((float)area.SpawnOrientation) * distance, rand.Direction()));
			return locations;
		}

		public BuildBattleBuildArea GetBuildAreaForPlayer(int playerIndex)
		{
			// A negative index has no area. Otherwise this returns the first area on the player's
			// team, or null if there is none.
			if (playerIndex < 0)
			{
				return null;
			}

			var team = Game.GetPlayerState(playerIndex).Team;
			var buildArea = BuildAreas.FirstOrDefault((sp) => sp.Team == team);
			return buildArea;
		}

		public void ApplyDefaultRolesToBuildShip()
		{
			if (Settings.DefaultRoles == null)
			{
				return;
			}

			// Throws if the local player has no entry in PlayersBuildPhaseShips.
			var ship = PlayersBuildPhaseShips[Game.LocalPlayerIndex];
			using (var update = RoleUpdateInfo.Alloc(ship))
			{
				update.AddRoles(Settings.DefaultRoles, App.Rand);
				ship.RoleHistory.RegisterUpdate(update);
				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
			}
		}

		override protected IEnumerable<Circle> GetPerimeterDistanceObjects()
		{
			// Feeds the capture point circles to the base class's perimeter distance handling.
			foreach (var cp in CapturePoints)
			{
				yield return cp.Circle;
			}
		}

		private Ship SpawnInitialShip(ID<ShipRules> rulesID, string shipName, int playerIndex, Vector2 location)
		{
			var shipRules = GameApp.Rules.GetShipRules(rulesID);
			var ship = new Ship(shipRules, shipName, playerIndex);
			ship.Location = location;
			// The ship is recorded as the player's build ship before it is added to the sim.
			_playersBuildPhaseShips[playerIndex] = ship;

			Sim.Ships.Add(ship, false);

			// For the local player, default roles are applied in the next pre-draw callback rather
			// than right away.
			if (playerIndex == Game.LocalPlayerIndex && Settings.DefaultRoles != null)
			{
				Sim.AddOneTimePreDrawCallback((a, b, c, d, e) =>
				{
					using (var update = RoleUpdateInfo.Alloc(ship))
					{
						update.AddRoles(Settings.DefaultRoles, App.Rand);
						ship.RoleHistory.RegisterUpdate(update);
						Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
					}
				});
			}

			return ship;
		}

		private void InitBuildBattleMap(bool initDoodads)
		{
			// Every position comes from one FastRand seeded with Init.RandSeed, so repeated calls
			// with the same seed build the same areas and capture point. Build areas face the
			// origin, and the single capture point sits at the origin owned by team -1.
			var rand = new Halfling.Random.FastRand(Init.RandSeed);

			var doodadIndex = 0;

			var baRules = Rules.BuildAreaRules;
			foreach (var (pos, team) in GetBuildAreaLocations(rand, GameMode.Teams))
			{
				var buildArea = new BuildBattleBuildArea(baRules, pos, pos.DirectionTo(Vector2.Zero), team);
				_buildAreas.Add(buildArea);
				Sim.Components.Add(buildArea);
			}

			var cpRules = Rules.CapturePointRules;
			var cp = new BuildBattleCapturePoint(cpRules, Vector2.Zero, -1, Init, doodadIndex++);
			_capturePoints.Add(cp);
			Sim.Components.Add(cp);

			if (initDoodads)
			{
				var tgtAsteroid = GameApp.Rules.GetDoodadRules(Rules.BuildAreaRules.TargetingAsteroidRules);

				var taLocsDirs = GetBuildAreaAsteroidLocations(rand, Rules.BuildAreaRules.TargetingAsteroidDistance);
				// Every asteroid gets a fresh rand seeded with this same value, so each one sees
				// the same random sequence.
				var tgtSeed = rand.UInt64();
				foreach (var (pos, dir) in taLocsDirs)
				{
					using (var doodadRand = TempFastRand.Alloc(tgtSeed))
					{
						tgtAsteroid.SpawnAt(Sim, pos, dir, doodadRand, null, null, null, true);
					}
				}
			}
		}

		/// <summary>
		/// Build areas sit on a circle of radius 10000 around the origin. The first is at a random
		/// direction and the rest follow in even steps, so 4 teams are 90 degrees apart; teams[i]
		/// gets the i-th position.
		/// </summary>
		private static List<(Vector2 loc, int team)> GetBuildAreaLocations(Halfling.Random.Rand rand, ReadOnlyCollection<int> teams)
		{
			var centerLocs = new List<(Vector2 loc, int team)>();

			const float spawnAreaThreshold = 10000;

			// this just puts the first area somewhere random
			var initialCircle = new Circle(Vector2.Zero, spawnAreaThreshold);
			var loc = initialCircle.FindPointAtDirection(rand.Direction());

			var angle = (Angle)(Halfling.Geometry.Angle.ThreeSixty / teams.Count);
			for (var i = 0; i < teams.Count; i++)
			{
				centerLocs.Add((loc.RotateAroundOrigin(angle * i), teams[i]));
			}
			return centerLocs;
		}

		override protected void GetExtraTagLocs(Dictionary<ID<SimObjectSpawner>, List<Circle>> extraTagLocs)
		{
			base.GetExtraTagLocs(extraTagLocs);

			// Adds a "capture_point" tag location for each capture point, and a zero-radius
			// "spawn_point" circle at each battle fleet slot.
			var capturePointLocs = new List<Circle>();
			extraTagLocs.Add(new ID<SimObjectSpawner>("capture_point"), capturePointLocs);
			foreach (var cp in _capturePoints)
			{
				capturePointLocs.Add(cp.Circle);
			}

			var spawnPointLocs = new List<Circle>();
			extraTagLocs.Add(new ID<SimObjectSpawner>("spawn_point"), spawnPointLocs);
			foreach (var team in GameMode.Teams)
			{
				// Uses the team value as the slot index, with the same formula as
				// PositionShipsAndCamerasForBattle.
				var angle = (Angle)(Halfling.Geometry.Angle.ThreeSixty / GameMode.Teams.Count * team);
				var loc = new Vector2(-Init.FleetDistance, 0);
				loc = loc.RotateAroundOrigin(angle);
				var spawnLoc = new Circle(loc.X, loc.Y, 0);
				spawnPointLocs.Add(spawnLoc);
			}
		}

		override protected void InitializeCamera()
		{
			Rect? bounds = null;
			// Team -5 frames every capture point and build area in one rectangle. Any other player
			// centers on their team's build area, and with no rectangle the camera is left as it
			// is.
			if (Game.LocalPlayerState.Team == -5)
			{
				foreach (var capturePoint in _capturePoints)
				{
					var r = capturePoint.Circle.BoundingRect;
					if (bounds == null)
					{
						bounds = r;
					}
					else
					{
						bounds = Rect.BoundRects(bounds.Value, r);
					}
				}
				foreach (var buildArea in _buildAreas)
				{
					var r = buildArea.Circle.BoundingRect;
					if (bounds == null)
					{
						bounds = r;
					}
					else
					{
						bounds = Rect.BoundRects(bounds.Value, r);
					}
				}
			}
			else
			{
				bounds = GetBuildAreaForPlayer(Game.LocalPlayerIndex)?.Circle.BoundingRect;
			}
			if (bounds.HasValue)
			{
				Sim.Camera.WorldLocation = bounds.Value.Center;
				Sim.Camera.ViewController.ZoomToFit(Vector2.Zero, true);
			}
		}

		private void UpdateMoneyForPlayers()
		{
			// Money is lifetime earnings minus the build ship's current physical value. Each index
			// in GameMode.Players must have a build ship.
			foreach (var index in GameMode.Players)
			{
				var playerState = Game.GetPlayerState(index);
				var ship = PlayersBuildPhaseShips[index];
				playerState.Money = GameMode.PlayerTotalMoneyEarned[index] - ship.TotalPhysicalValue;
			}
		}

		private bool IsBattlePhaseOver(out int winningTeam)
		{
			// One surviving team wins. No survivors also ends the phase, with int.MaxValue as the
			// team, and two or more survivors keep it going.
			var aliveTeams = 0;
			var team = int.MaxValue;
			foreach (var playerTeam in GameMode.Teams)
			{
				var defeated = IsTeamDefeatedInBattle(playerTeam);
				if (!defeated)
				{
					++aliveTeams;
					team = playerTeam;
				}
			}
			if (aliveTeams == 1)
			{
				winningTeam = team;
				return true;
			}
			else if (aliveTeams == 0)
			{
				winningTeam = int.MaxValue;
				return true;
			}

			winningTeam = int.MaxValue;
			return false;
		}

		private bool IsTeamDefeatedInBattle(int team)
		{
			// A team is defeated when none of its ships is significant; while a local jump is in
			// progress, no team counts as defeated.
			return !Sim.Ships.Any((s) => s.Metadata.Team == team && s.IsSignificant) && !Sim.Ships.IsDoingLocalJump;
		}

		override protected void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			// Capture points are written here, and the reader constructor reads them back by index
			// once InitBuildBattleMap has recreated them.
			writer.WriteToPath("CapturePoints", _capturePoints);
		}

		/// <summary>
		/// Does nothing; this mode creates player ships in InitSimRoot.
		/// </summary>
		override protected void SpawnPlayer(int playerIndex, bool setControlGroups, bool addToSim = true, List<Ship> ships = null)
		{
		}

		override protected PvpModeRules GetPvpModeRules()
		{
			return Rules;
		}

		override protected string GetKeyStringGroup()
		{
			return "BuildBattleMode";
		}

		/// <summary>
		/// Counts down the current phase; during the post-battle pause it holds the pause length.
		/// </summary>
		[Serialize] private Time _timeToNextPhase;
		[Serialize] private Time _timeToNextCapturePointIncome;
		[Serialize] private bool _postBattlePhase;

		public BuildBattleModeRules Rules => GameApp.Rules.BuildBattleMode;

		/// <summary>
		/// Set when all players are ready, and cleared when the build phase ends.
		/// </summary>
		[Serialize] public bool IsPreBattleCountdown { get; private set; } = false;
		/// <summary>
		/// Maps each player index to that player's build ship; filled by SpawnInitialShip.
		/// </summary>
		[Serialize] private readonly Dictionary<int, Ship> _playersBuildPhaseShips = new Dictionary<int, Ship>();

		/// <summary>
		/// Both lists are rebuilt from the seed rather than serialized by attribute; capture point
		/// state goes through WriteTo and the reader constructor.
		/// </summary>
		private readonly List<BuildBattleCapturePoint> _capturePoints = new List<BuildBattleCapturePoint>();
		private readonly List<BuildBattleBuildArea> _buildAreas = new List<BuildBattleBuildArea>();
	}
}
