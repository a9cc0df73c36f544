using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation.MediaEffects;
using Halfling.Collections;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Ships.Parts;

namespace Garvetix.Simulation
{
	internal partial class SimShipsManager :
		SceneComponent
		, IReadOnlyCollection<Ship>
	{
		private class TeamSightCircles
		{
			public bool NeedsRefresh = true;
			public readonly List<(Circle Circle, Ship Ship)> Circles = new List<(Circle, Ship)>();
			public readonly ReadOnlyCollection<(Circle Circle, Ship Ship)> ReadOnlyCircles;

			public TeamSightCircles() =>
				ReadOnlyCircles = Circles.AsReadOnly();
		}

		private const float MAX_DIST_FROM_CENTER = 100000;

		private readonly List<Ship> _ships = new();
		private readonly Dictionary<ObjectID, Ship> _shipsById = new();
		private readonly GeoTree<Ship, Circle> _shipsTree = new();
		private readonly Dictionary<Ship, int> _geoKeys = new();
		private readonly Dictionary<int, TeamSightCircles> _sightCirclesByTeam = new();

		public event Action<Ship> Adding, Added, Removing, Removed;

		public SimRoot Sim { get; }
		public GameRoot Game => Sim.Game;
		public int Count => _ships.Count;
		public Ship this[int index] => _ships[index];

		/// <summary>
		/// The ship of this sim with <paramref name="id"/>; null when no ship has it.
		/// </summary>
		public Ship this[ObjectID id] => Sim[id] as Ship;
		public IEnumerable<Ship> SignificantShips => _ships.Where(s => s.IsSignificant);
		public IEnumerable<Ship> LocalPlayerShips => _ships.Where(s => s.IsLocalPlayerShip);
		public IEnumerable<Ship> LocalPlayerSignificantShips => _ships.Where(s => s.IsLocalPlayerShip && s.IsSignificant);
		public IEnumerable<Ship> HumanPlayerShips => _ships.Where(s => s.IsHumanPlayerShip);
		public IEnumerable<Ship> HumanPlayerSignificantShips => _ships.Where(s => s.IsHumanPlayerShip && s.IsSignificant);

		/// <summary>
		/// Every ship of the sim, in the order they were added.
		/// </summary>
		public IReadOnlyList<Ship> AllShips => _ships;

		/// <summary>
		/// Whether any ship is in the middle of a local FTL jump (see
		/// <see cref="FtlLocalJumpCommand.GetJumpingShips"/>).
		/// </summary>
		public bool IsDoingLocalJump => FtlLocalJumpCommand.GetJumpingShips(Sim).Count > 0;

		public SimShipsManager(SimRoot sim) : base()
		{
			if(sim is null)
				throw new ArgumentNullException(nameof(sim));

			this.Sim = sim;

			// The bucket number is matched in GetIntegrityHash to choose when sight circles are
			// hashed.
			this.FixedUpdateBucket = 9;
			var _AddUpdate = new CustomUpdateProxy(3, this.UploadCrewQuads);
			sim.Components.Add(_AddUpdate);
			var _AddFixedUpdate = new CustomFixedUpdateProxy(10, this.UpdateShipsTree);
			sim.Components.Add(_AddFixedUpdate);
			sim.Components.Add(this);
		}

		public void GetIntegrityHash(IntegrityHash iHash)
		{
			_ships.Count.GetIntegrityHash(iHash);

			foreach(var ship in _ships)
			{
				ship.GetIntegrityHash(iHash);
			}

			// Sight circles are hashed only in this manager's own fixed-update bucket. Each real
			// team (not -1) is hashed once, so ships, circle order and radii must match across
			// peers.
			if(iHash.Phase == IntegrityHashPhase.FixedUpdate && iHash.Bucket == FixedUpdateBucket)
			{
				using(var playerTeams = TempHashSet<int>.Alloc())
				{
					foreach(var playerState in Game.PlayerStates)
					{
						if(playerState.Team != -1 && playerTeams.Add(playerState.Team))
						{
							playerState.Team.GetIntegrityHash(iHash);
							var teamSightCircles = GetSightCirclesForTeam(playerState.Team);
							var teamSightCirclesCount = teamSightCircles.Count;
							teamSightCirclesCount.GetIntegrityHash(iHash);
							for(var i = 0; i < teamSightCirclesCount; i++)
							{
								(teamSightCircles[i].Ship?.UniqueID ?? default).GetIntegrityHash(iHash);
								teamSightCircles[i].Circle.GetIntegrityHash(iHash);
							}
						}
					}
				}
			}
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			if(writer is null)
				throw new ArgumentNullException(nameof(writer));

			writer.Write(_ships);
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if(reader is null)
				throw new ArgumentNullException(nameof(reader));

			var ships = reader.Read<Ship[]>();

			foreach(var ship in ships)
			{
				Add(ship, false, false);
			}
		}

		public void Add(Ship ship, bool giveDefaultCommand = false, bool reseedShipRand = true)
		{
			if(ship is null)
				throw new ArgumentNullException(nameof(ship));
			if(ship.Root is not null)
				throw new InvalidOperationException("The specified ship is already part of another scene.");

			// The ship's ID is made unique within the sim as the ship joins it (SimObject), drawn
			// from the sim's random source. This advances Sim.Rand, so every peer must add ships
			// in the same order.

			// Ships read from a save pass false here to keep their stored random state.
			if(reseedShipRand)
				ship.Rand.Reseed(Sim.Rand.UInt64());
		
			ship.ShipThread = null;

			Adding?.Invoke(ship);

			_ships.Add(ship);
			ship.Parent = this.Sim;
			_shipsById.Add(ship.UniqueID, ship);
			// The geo key is kept so Remove can take the ship out of the tree. UpdateShipsTree
			// refreshes the position on each fixed update.
			_geoKeys.Add(ship, _shipsTree.AddGetKey(ship, ship.Physics.WorldBoundingCircle));

			if(giveDefaultCommand)
			{
				var newMoveCommand = new MoveCommand(ship, Sim.AllocGlobalCommandID(), ship.Physics.WorldCenter, ship.Physics.Rotation);
				ship.Commands.EnqueueCommand(newMoveCommand);
			}

			ship.Physics.ForceUpdateFixtures();
			// Any added or removed ship can change every team's sight, so all cached circles are
			// marked stale.
			this.InvalidateAllSightCircles();

			// The returned value is ignored. The call is made only for any effect GetPlayerState
			// has for this player index.
			Game?.GetPlayerState(ship.Metadata.PlayerIndex);

			Added?.Invoke(ship);
		}

		public void Remove(Ship ship, bool dispose, bool handleLostShip)
		{
			if(ship is null)
				throw new ArgumentNullException(nameof(ship));
			if(ship.Root != this.Sim)
				throw new InvalidOperationException("The specified ship is not part of this scene.");

			Removing?.Invoke(ship);
			// The ship is dropped from selection before it leaves the lists, so no selected ship
			// or part points at a ship that is gone.
			Sim.PlayerInput.SelectedShips.Remove(ship);
			Sim.PlayerInput.SelectedParts.RemoveWhere((p) => p.Ship == ship);

			_ships.Remove(ship);
			_shipsById.Remove(ship.UniqueID);
			_shipsTree.Remove(_geoKeys[ship]);
			_geoKeys.Remove(ship);
			ship.Parent = null;
			ship.Physics.ForceUpdateFixtures();
			this.InvalidateAllSightCircles();

			Removed?.Invoke(ship);

			// When handleLostShip is set, LostShipSaver receives the dispose flag instead of this
			// method disposing the ship itself.
			if(handleLostShip)
				LostShipSaver.OnShipPotentiallyLost(ship, dispose, true);
			else if(dispose)
				ship.Dispose();
		}

		/// <summary>
		/// The ships of <paramref name="playerIndex"/>, in the order they were added.
		/// </summary>
		public IReadOnlyList<Ship> GetShipsForPlayer(int playerIndex)
		{
			var ships = new List<Ship>();
			foreach(var ship in _ships)
			{
				if(ship.Metadata.PlayerIndex == playerIndex)
					ships.Add(ship);
			}
			return ships;
		}

		/// <summary>
		/// Puts <paramref name="ship"/> at its current bounding circle in the lookup tree, at once
		/// rather than at the next fixed update (after a ship was moved by hand).
		/// </summary>
		public void RefreshShipPosition(Ship ship)
		{
			if(ship is null)
				throw new ArgumentNullException(nameof(ship));

			if(_geoKeys.TryGetValue(ship, out var key))
				_shipsTree.Move(key, ship.Physics.WorldBoundingCircle);
		}

		public Ship GetShipByID(ObjectID uniqueID)
		{
			_shipsById.TryGetValue(uniqueID, out var ship);
			return ship;
		}

		IEnumerator IEnumerable.GetEnumerator() => _ships.GetEnumerator();
		public IEnumerator<Ship> GetEnumerator() => _ships.GetEnumerator();

		public void FindIntersectingWith(RotRect worldRect, bool usePhysicsLocation, ICollection<Ship> found, Predicate<Ship> condition = null)
		{
			if(found is null)
				throw new ArgumentNullException(nameof(found));

			using(var temp = TempList<Geo<Ship, Circle>>.Alloc())
			{
				_shipsTree.FindIntersectsWith(worldRect, temp);
				for(var i = 0; i < temp.Count; i++)
				{
					var ship = temp[i].Object;

					if(condition is not null && !condition(ship))
						continue;

					if(usePhysicsLocation)
					{
						if(ship.Parts.IntersectsWithPhysicsWorldShape(worldRect))
							found.Add(ship);
					}
					else // true location
					{
						// A ship with no parts counts as hit whenever its bounding circle is hit,
						// so empty ships can still be found.
						if(ship.Parts.Count == 0 || ship.Parts.IntersectsWithWorldShape(worldRect))
							found.Add(ship);
					}
				}
			}
		}

		public void FindIntersectingWith(I2DShape worldShape, bool usePhysicsLocation, ICollection<Ship> found
			, bool approximate = false, Predicate<Ship> condition = null)
		{
			if(found is null)
				throw new ArgumentNullException(nameof(found));

			using(var temp = TempList<Geo<Ship, Circle>>.Alloc())
			{
				_shipsTree.FindIntersectsWith(worldShape, temp);
				for(var i = 0; i < temp.Count; i++)
				{
					var ship = temp[i].Object;

					if(condition is not null && !condition(ship))
						continue;

					// Approximate mode trusts the tree's bounding-circle test alone and skips the
					// exact per-part test.
					if(approximate)
					{
						found.Add(ship);
					}
					else if(usePhysicsLocation)
					{
						if(ship.Parts.IntersectsWithPhysicsWorldShape(worldShape))
							found.Add(ship);
					}
					else // true location
					{
						if(ship.Parts.IntersectsWithWorldShape(worldShape))
							found.Add(ship);
					}
				}
			}
		}

		public bool HasIntersectingWith(I2DShape worldShape, bool usePhysicsLocation, bool approximate = false, Predicate<Ship> condition = null)
		{
			using(var temp = TempList<Geo<Ship, Circle>>.Alloc())
			{
				_shipsTree.FindIntersectsWith(worldShape, temp);
				for(var i = 0; i < temp.Count; i++)
				{
					var ship = temp[i].Object;

					if(condition is not null && !condition(ship))
						continue;

					if(approximate)
					{
						return true;
					}
					else if(usePhysicsLocation)
					{
						if(ship.Parts.IntersectsWithPhysicsWorldShape(worldShape))
							return true;
					}
					else // true location
					{
						if(ship.Parts.IntersectsWithWorldShape(worldShape))
							return true;
					}
				}

				return false;
			}
		}

		public Ship FindUnderPoint(Vector2 worldPoint, bool usePhysicsLocation, Predicate<Ship> condition = null)
		{
			using(var temp = TempList<Geo<Ship, Circle>>.Alloc())
			{
				_shipsTree.FindIntersectsWith(worldPoint, temp);

				for(var i = 0; i < temp.Count; i++)
				{
					var ship = temp[i].Object;

					if(condition is not null && !condition(ship))
						continue;

					if(usePhysicsLocation)
					{
						if(ship.Parts.IntersectsWithPhysicsWorldShape(worldPoint))
							return ship;
					}
					else // true location
					{
						if(ship.Parts.IntersectsWithWorldShape(worldPoint))
							return ship;
					}
				}

				return null;
			}
		}

		/// <summary>
		/// The deterministic form of <see cref="FindIntersectingWith(I2DShape, bool, ICollection{Ship}, bool, Predicate{Ship})"/>:
		/// it tests the ships' physics locations, which every peer shares, never the drawn ones.
		/// Every ship of this sim is simulated and its sensors are always on, so
		/// <paramref name="onlyAlwaysSimulating"/> and <paramref name="detIncludeSensorPassiveOrSearchLight"/>
		/// leave no ship out here.
		/// </summary>
		public void DetFindIntersectingWith<TShape>(TShape worldShape, ICollection<Ship> found, bool onlyAlwaysSimulating = true
			, bool detIncludeSensorPassiveOrSearchLight = true, Predicate<Ship> predicate = null)
			where TShape : I2DShape =>
			FindIntersectingWith(worldShape, usePhysicsLocation: true, found, approximate: false, predicate);

		/// <summary>
		/// The deterministic form of <see cref="HasIntersectingWith"/> (see
		/// <see cref="DetFindIntersectingWith{TShape}"/>).
		/// </summary>
		public bool DetHasIntersectingWith<TShape>(TShape worldShape, bool onlyAlwaysSimulating = true, Predicate<Ship> predicate = null)
			where TShape : I2DShape =>
			HasIntersectingWith(worldShape, usePhysicsLocation: true, approximate: false, predicate);

		/// <summary>
		/// The deterministic form of <see cref="FindUnderPoint"/>.
		/// </summary>
		public Ship DetFindUnderPoint(Vector2 worldPoint, bool onlyAlwaysSimulating = true, Predicate<Ship> predicate = null) =>
			FindUnderPoint(worldPoint, usePhysicsLocation: true, predicate);

		public (Ship Ship, float Distance) GetClosest(Vector2 worldPoint, Predicate<Ship> condition = null)
		{
			if(condition is null)
			{
				// With no condition, only the single nearest ship is needed. With a condition,
				// FindClosest is walked in distance order and the first ship that passes is taken.
				if(_shipsTree.FindSingleClosest(worldPoint) is var hit && hit.HasValue)
					return (hit.Value.Item1.Object, hit.Value.Item2);
			}
			else
			{
				foreach(var hit in _shipsTree.FindClosest(worldPoint))
				{
					if(condition(hit.Item1.Object))
						return (hit.Item1.Object, hit.Item2);
				}
			}

			// When nothing is found, the distance comes back as NaN, so check the ship for null
			// rather than comparing distances.
			return (null, float.NaN);
		}

		public void GetOnScreen(ICollection<Ship> found, Predicate<Ship> condition = null) =>
			FindIntersectingWith(Sim.WorldViewRect, usePhysicsLocation: false, found, approximate: true, condition);

		/// <summary>
		/// Whether a ship that meets <paramref name="condition"/> is on screen (by its bounding
		/// circle, as <see cref="GetOnScreen"/>).
		/// </summary>
		public bool HasOnScreen(Predicate<Ship> condition = null) =>
			HasIntersectingWith(Sim.WorldViewRect, usePhysicsLocation: false, approximate: true, condition);

		public void GetOffScreen(ICollection<Ship> found, Predicate<Ship> condition = null)
		{
			for(var i = 0; i < _ships.Count; i++)
			{
				var ship = _ships[i];
				if(condition is not null && !condition(ship))
					continue;

				// This uses the bounding circle, so GetOffScreen is the inverse of GetOnScreen's
				// approximate test.
				if(!ship.WorldBoundingCircle.IntersectsWith(Sim.WorldViewRect))
					found.Add(ship);
			}
		}

		public void GetInControlGroup(int group, ICollection<Ship> found, Predicate<Ship> condition = null)
		{
			if(found is null)
				throw new ArgumentNullException(nameof(found));

			foreach(var ship in _ships)
			{
				if(!ship.Metadata.ControlGroups.Contains(group))
					continue;

				if(condition is not null && !condition(ship))
					continue;

				found.Add(ship);
			}
		}

		public bool HasControlGroup(int group, Predicate<Ship> condition = null)
		{
			foreach(var ship in _ships)
			{
				if(!ship.Metadata.ControlGroups.Contains(group))
					continue;

				if(condition is not null && !condition(ship))
					continue;

				return true;
			}

			return false;
		}

		public void ClearControlGroup(int group)
		{
			foreach(var ship in _ships)
			{
				ship.Metadata.ControlGroups.Remove(group);
			}
		}

		public ReadOnlyCollection<(Circle Circle, Ship Ship)> GetSightCirclesForLocalPlayer() =>
			GetSightCirclesForTeam(Game?.LocalPlayerState.Team ?? 0);

		public ReadOnlyCollection<(Circle Circle, Ship Ship)> GetSightCirclesForTeam(int team)
		{
			// The lock guards both the per-team cache and its lazy rebuild, so callers on other
			// threads never see a half-built list. The returned read-only view still wraps the
			// live list, so a later rebuild changes what it shows.
			lock(_sightCirclesByTeam)
			{
				if(!_sightCirclesByTeam.TryGetValue(team, out var teamSightCircles))
					_sightCirclesByTeam.Add(team, teamSightCircles = new TeamSightCircles());

				if(teamSightCircles.NeedsRefresh)
				{
					if(Sim.Mode is not null && Sim.Mode.TeamHasUnlimitedSight(team))
					{
						teamSightCircles.Circles.Clear();
						// Unlimited sight is one infinite circle with no ship. The Contains and
						// IntersectsWith helpers test for the infinite radius first instead of
						// relying on geometry with infinity.
						teamSightCircles.Circles.Add((new Circle(Vector2.Zero, float.PositiveInfinity), null));
					}
					else
					{
						var circles = teamSightCircles.Circles;

						void _AddCircle(Circle m, Ship ship)
						{
							// Sight circles stay sorted by radius, largest first, so a new circle
							// only needs checking against larger ones until its slot is found. The
							// i == Count pass appends it at the end.
							for(var i = 0; i <= circles.Count; i++)
							{
								if(i == circles.Count)
								{
									circles.Add((m, ship));
									break;
								}

								var c = circles[i].Circle;
								// A strictly larger circle goes in front of the first smaller one.
								// Only the circles after it can be swallowed by it, so the cleanup
								// scans only the tail.
								if(m.Radius > c.Radius)
								{
									circles.Insert(i, (m, ship));
									// Remove any circles that the new one completely contains
									for(var l2 = i + 1; l2 < circles.Count;)
									{
										if(m.Contains(circles[l2].Circle))
											circles.RemoveAt(l2);
										else
											l2++;
									}
									break;
								}
								else if(c.Contains(m))
									break; // it's inside this circle, so don't do anything
							}
						}

						// The rebuild clears and refills the same list, which keeps the
						// ReadOnlyCircles wrapper valid. Mode circles go in before ship circles.
						circles.Clear();
						using(var circlesRes = TempList<Circle>.Alloc())
						{
							Sim.Mode?.GetCustomSightCircles(team, circlesRes);
							for(var i = 0; i < circlesRes.Count; i++)
							{
								_AddCircle(circlesRes[i], null);
							}

							foreach(var ship in _ships)
							{
								// With no mode set, a ship that gives sight for the team always
								// has sight, matching the custom-circles call above.
								if(ship.GivesSightFor(team) && (Sim.Mode?.DoesShipHaveSight(ship) ?? true))
								{
									var circle = ship.Physics.WorldSightCircle;
									_AddCircle(circle, ship);
								}
							}
						}
					}

					teamSightCircles.NeedsRefresh = false;
				}

				return teamSightCircles.ReadOnlyCircles;
			}
		}

		public bool LocalPlayerSightCirclesContains(Vector2 p) =>
			TeamSightCirclesContains(Game?.LocalPlayerState.Team ?? 0, p);

		public bool TeamSightCirclesContains(int team, Vector2 p) =>
			TeamSightCirclesContains(team, p, true, null);

		/// <summary>
		/// Whether <paramref name="p"/> lies in the sight of <paramref name="team"/>. A point hidden
		/// in the nebula region <paramref name="isHiddenToSight"/> is seen only by the ships inside
		/// that region. Without <paramref name="createIfDoesntExist"/>, a team whose sight was never
		/// asked for sees nothing (the sight is not worked out for it here).
		/// </summary>
		public bool TeamSightCirclesContains(int team, Vector2 p, bool createIfDoesntExist, int? isHiddenToSight)
		{
			var teamSightCircles = this.GetSightCirclesForTeam(team, createIfDoesntExist);
			if(teamSightCircles is null)
				return false;
			for(int i = teamSightCircles.Count, j = 0; j < i; j++)
			{
				var c = teamSightCircles[j].Circle;
				if((c.Radius == float.PositiveInfinity || c.Contains(p)) && SeesInto(teamSightCircles[j].Ship, isHiddenToSight))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Whether the sight circle of <paramref name="ship"/> (null: a circle of the mode) sees into
		/// the nebula region <paramref name="isHiddenToSight"/>: a hidden object is seen from inside
		/// its region only.
		/// </summary>
		private bool SeesInto(Ship ship, int? isHiddenToSight) =>
			isHiddenToSight is null || ship is null || Sim.Nebulas.GetHiddenToSight(ship.DetWorldCenter) == isHiddenToSight;

		private ReadOnlyCollection<(Circle Circle, Ship Ship)> GetSightCirclesForTeam(int team, bool createIfDoesntExist)
		{
			if(!createIfDoesntExist)
			{
				lock(_sightCirclesByTeam)
				{
					if(!_sightCirclesByTeam.ContainsKey(team))
						return null;
				}
			}
			return GetSightCirclesForTeam(team);
		}

		/// <summary>
		/// Whether <paramref name="c"/> lies wholly in the sight of the team of
		/// <paramref name="playerIndex"/>.
		/// </summary>
		public bool SightCirclesContains(int playerIndex, Circle c) =>
			TeamSightCirclesContains(Game?.GetPlayerState(playerIndex).Team ?? 0, c);

		public bool LocalPlayerSightCirclesContains(Circle c) =>
			TeamSightCirclesContains(Game?.LocalPlayerState.Team ?? 0, c);

		public bool TeamSightCirclesContains(int team, Circle c)
		{
			var teamSightCircles = this.GetSightCirclesForTeam(team);
			for(int i = teamSightCircles.Count, j = 0; j < i; j++)
			{
				var c2 = teamSightCircles[j].Circle;
				// Shrinking each sight circle by c's radius turns "does the sight circle hold all
				// of c" into a point test on c's center. For example, sight radius 10 and c radius
				// 3 means c's center must lie within 7. An infinite sight radius stays infinite.
				c2.Radius -= c.Radius;
				if(c2.Radius == float.PositiveInfinity || c2.Contains(c.Center))
					return true;
			}

			return false;
		}

		public bool LocalPlayerSightCirclesIntersectWith<TShape>(TShape s)
			where TShape : I2DShape =>
			this.TeamSightCirclesIntersectWith(Game?.LocalPlayerState.Team ?? 0, s);

		public bool TeamSightCirclesIntersectWith<TShape>(int team, TShape s)
			where TShape : I2DShape =>
			TeamSightCirclesIntersectWith(team, s, true, null);

		/// <summary>
		/// Whether the local player's team sees any of <paramref name="s"/> (see
		/// <see cref="TeamSightCirclesIntersectWith{TShape}(int, TShape, bool, int?)"/>).
		/// </summary>
		public bool LocalPlayerSightCirclesIntersectWith<TShape>(TShape s, bool createIfDoesntExist, int? isHiddenToSight)
			where TShape : I2DShape =>
			TeamSightCirclesIntersectWith(Game?.LocalPlayerState.Team ?? 0, s, createIfDoesntExist, isHiddenToSight);

		/// <summary>
		/// Whether <paramref name="team"/> sees any of <paramref name="s"/>, hidden in the nebula
		/// region <paramref name="isHiddenToSight"/> (see
		/// <see cref="TeamSightCirclesContains(int, Vector2, bool, int?)"/>).
		/// </summary>
		public bool TeamSightCirclesIntersectWith<TShape>(int team, TShape s, bool createIfDoesntExist, int? isHiddenToSight)
			where TShape : I2DShape
		{
			var teamSightCircles = this.GetSightCirclesForTeam(team, createIfDoesntExist);
			if(teamSightCircles is null)
				return false;
			for(int i = teamSightCircles.Count, j = 0; j < i; j++)
			{
				var c = teamSightCircles[j].Circle;
				if((c.Radius == float.PositiveInfinity || s.IntersectsWith(c)) && SeesInto(teamSightCircles[j].Ship, isHiddenToSight))
					return true;
			}

			return false;
		}

		public bool LocalPlayerSightCirclesIntersectWith(ICustomEffectShape s) =>
			TeamSightCirclesIntersectWith(Game?.LocalPlayerState.Team ?? 0, s);

		public bool TeamSightCirclesIntersectWith(int team, ICustomEffectShape s)
		{
			var teamSightCircles = this.GetSightCirclesForTeam(team);
			for(int i = teamSightCircles.Count, j = 0; j < i; j++)
			{
				var c = teamSightCircles[j].Circle;
				if(c.Radius == float.PositiveInfinity || s.IntersectsWith(c))
					return true;
			}

			return false;
		}

		public void InvalidateAllSightCircles()
		{
			lock(_sightCirclesByTeam)
			{
				foreach(var teamSightCircles in _sightCirclesByTeam.Values)
				{
					teamSightCircles.NeedsRefresh = true;
				}
			}
		}

		/// <summary>
		/// Makes every team's sight be worked out again; radar circles are worked out on each
		/// request (<see cref="GetRadarCirclesForTeam"/>), so they follow at once.
		/// </summary>
		public void InvalidateAllSightAndRadarCircles() => InvalidateAllSightCircles();

		/// <summary>
		/// The radar circles of <paramref name="team"/>: one for each ship that gives the team
		/// sight, or a single endless circle when the mode gives the team unlimited radar. With
		/// <paramref name="deterministic"/> they stand at the ships' physics locations, which every
		/// peer shares; otherwise at the drawn ones.
		/// </summary>
		public IEnumerable<SightCircle> GetRadarCirclesForTeam(int team, bool deterministic)
		{
			var circles = new List<SightCircle>();
			if(Sim.Mode is not null && Sim.Mode.TeamHasUnlimitedRadar(team))
			{
				circles.Add(new SightCircle(new Circle(Vector2.Zero, float.PositiveInfinity), null, Sim, Time.Zero));
				return circles;
			}

			foreach(var ship in _ships)
			{
				if(!ship.GivesSightFor(team))
					continue;

				var circle = ship.Sensors.DetWorldRadarCircle;
				if(!deterministic)
					circle = new Circle(ship.Physics.ConvertWorldPointFromPhysics(circle.Center), circle.Radius);
				circles.Add(new SightCircle(circle, null, ship, Time.Zero));
			}
			return circles;
		}

		/// <summary>
		/// Whether <paramref name="c"/> touches the radar of the local player's team.
		/// </summary>
		public bool LocalPlayerRadarCirclesIntersectWith(Circle c)
		{
			foreach(var radarCircle in GetRadarCirclesForTeam(Game?.LocalPlayerState.Team ?? 0, true))
			{
				if(radarCircle.Circle.Radius == float.PositiveInfinity || radarCircle.Circle.IntersectsWith(c))
					return true;
			}

			return false;
		}

		public void InvalidateTeamSightCircles(int team)
		{
			lock(_sightCirclesByTeam)
			{
				if(_sightCirclesByTeam.TryGetValue(team, out var teamSightCircles))
				{
					teamSightCircles.NeedsRefresh = true;
				}
			}
		}

		private void UpdateShipsTree(FixedUpdater fixedUpdater, SceneRoot _)
		{
			for(var i = 0; i < _ships.Count; i++)
			{
				var ship = _ships[i];
				this.RefreshShipPosition(ship);
			}
		}

		private void UploadCrewQuads(SceneRoot _)
		{
			for(int i = _ships.Count, j = 0; j < i; j++)
			{
				_ships[j].Renderer.CrewQuadsStatic.UploadHint();
				_ships[j].Renderer.CrewQuadsDynamic.UploadHint();
			}
		}
	}
}
