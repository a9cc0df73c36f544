/*
 * Tracks which factions want the human players' ships and sends police after them. A faction
 * starts wanting the players through WarTriggeredByPlayer and stops through
 * RemoveFactionFromWanting, or when its list is empty after an update. FixedUpdate runs the cycle
 * in order. It ages and drops entries, then refreshes the entry of each human player ship a
 * faction's radar can see. Next it forgets the police lists of factions that no longer want
 * anyone, and then tops up each faction's police to its reputation's count. Police spawn either
 * into stasis or physically after a delay; delayed spawns are counted in _asyncPoliceSpawns until
 * they register their IDs. Other code reads the state through the search-area and time-fraction
 * queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Career
{
	[ReflectiveSerialization(Explicit = true)]
	partial class WantedManager : CareerSimComponent
	{
		/// <summary>
		/// One wanted ship as one faction knows it. LastSeenTime is null while the faction can see
		/// the ship; otherwise it holds the moment the ship was lost, and the entry expires once
		/// the wanted duration has passed since then. IsSearching marks that searchers found nobody
		/// at LastKnownLocation.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		private class WantedInfo
		{
			[Serialize]
			public readonly Ships.Ship Ship;

			[Serialize]
			public Vector2 LastKnownLocation;

			[Serialize(Optional = true)]
			public Time? LastSeenTime;

			[Serialize(Optional = true)]
			public bool IsSearching;

			public WantedInfo(Ships.Ship ship)
			{
				Ship = ship;
			}

			public void GetIntegrityHash(IntegrityHash iHash)
			{
				Ship.UniqueID.GetIntegrityHash(iHash);
				LastKnownLocation.GetIntegrityHash(iHash);
				// A null LastSeenTime, meaning the ship is in sight, is hashed as the default
				// Time.
				LastSeenTime.GetValueOrDefault().GetIntegrityHash(iHash);
				IsSearching.GetIntegrityHash(iHash);
			}
		}
		
		/// <summary>
		/// Maps each faction to the ships it wants. A key with an empty list still counts as
		/// wanting, because WarTriggeredByPlayer adds such keys and IsLocalPlayerWanted and
		/// IsPlayerWantedBy test only for keys.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true)]
		private readonly SortedDictionary<ID<FactionRules>, List<WantedInfo>> _wantedShips = new SortedDictionary<ID<FactionRules>, List<WantedInfo>>();

		[Serialize(Optional = true, ReadContentOnly = true)]
		private readonly SortedDictionary<ID<FactionRules>, List<ObjectID>> _policeShips =
			new SortedDictionary<ID<FactionRules>, List<ObjectID>>();

		/// <summary>
		/// Counts physical police spawns still waiting in SpawnPhysicalAfterPreload, shared by all
		/// factions; it is not serialized.
		/// </summary>
		private int _asyncPoliceSpawns;

		public bool IsLocalPlayerWanted => _wantedShips.Count > 0;
		
		public WantedManager(SimRoot sim) : base(sim)
		{
			FixedUpdateBucket = 23;
		}

		/// <summary>
		/// Each count is hashed before its run of items, and the sorted dictionaries visit keys in
		/// key order, so equal states give equal hashes.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			_wantedShips.Count.GetIntegrityHash(iHash);
			foreach (var (id, wantedInfos) in _wantedShips)
			{
				id.GetIntegrityHash(iHash);
				wantedInfos.Count.GetIntegrityHash(iHash);
				foreach (var wantedInfo in wantedInfos)
					wantedInfo.GetIntegrityHash(iHash);
			}

			_policeShips.Count.GetIntegrityHash(iHash);
			foreach (var (id, policeShips) in _policeShips)
			{
				id.GetIntegrityHash(iHash);
				policeShips.Count.GetIntegrityHash(iHash);
				foreach (var policeShip in policeShips)
					policeShip.GetIntegrityHash(iHash);
			}
		}
		
		public void WarTriggeredByPlayer(Ships.Ship hitShip)
		{
			// A hit ship with no player index makes every faction present on the current map node
			// want the players. Otherwise only the hit ship's own faction does, if its index maps
			// to one. Existing keys are left untouched, so their entries survive.
			if (hitShip.Metadata.PlayerIndex == -1)
			{
				foreach (var faction in GameApp.Rules.Factions)
				{
					if (Sim.MapNode.GetFactionStrength(faction.ID) > 0 && !_wantedShips.ContainsKey(faction.ID))
						_wantedShips.Add(faction.ID, new List<WantedInfo>());
				}
			}
			else
			{
				var faction = FactionRules.GetFaction(hitShip.Metadata.PlayerIndex);
				if (faction != null && !_wantedShips.ContainsKey(faction.ID))
					_wantedShips.Add(faction.ID, new List<WantedInfo>());
			}
		}

		public void RemoveFactionFromWanting(ID<FactionRules> factionID)
		{
			_wantedShips.Remove(factionID);

			// Besides the wanted list, the aggressive acts recorded to and from every ship on that
			// faction's team are cleared.
			foreach (var enemyShip in Sim.Ships
				.Where(s => FactionRules.GetFaction(s.Metadata.Team)?.ID == factionID))
			{
				SimMode.ClearAggressivePlayerActsToAndFromShip(enemyShip);
			}
		}

		public bool IsPlayerWantedBy(int player, int wantedByPlayerIndex)
		{
			// Only human player indices can be wanted, and a wantedByPlayerIndex with no faction
			// gives false.
			if (GameMode.IsHumanPlayerIndex(player) &&
				FactionRules.GetFaction(wantedByPlayerIndex) is {} faction)
				return _wantedShips.ContainsKey(faction.ID);
			else
				return false;
		}

		/// <summary>
		/// Gets how close the player is to not being wanted, as a fraction.
		/// 1.0 = got spotted just now, 0.5 = totally outside sensor radius, expiry timer half elapsed.
		/// </summary>
		public float GetLocalPlayerWantedTimeFractionRemaining()
		{
			Time minTimeLeft = Time.Zero;
			Time timeTotal = Time.Zero;
			foreach (KeyValuePair<ID<FactionRules>, List<WantedInfo>> kvp in _wantedShips)
			{
				var wantedBy = kvp.Key;
				var wantedInfos = kvp.Value;
				foreach (var wantedInfo in wantedInfos)
				{
					// If any wanting faction can see a ship right now, the fraction is 1 at once.
					if (wantedInfo.LastSeenTime is not { } lastSeenTime)
						return 1;

					var wantedDuration = GetWantedDuration(wantedBy);
					var expireTime = lastSeenTime + wantedDuration;
					var timeLeft = expireTime - Sim.LogicalTime;
					// The entry with the most time left wins, and its own duration is the divisor.
					// For example, a 60 s duration last seen 15 s ago leaves 45 s, giving 0.75.
					// With no entries, or all past expiry, the result is 0.
					if (timeLeft > minTimeLeft)
					{
						minTimeLeft = timeLeft;
						timeTotal = wantedDuration;
					}
				}
			}

			return minTimeLeft > Time.Zero
				? minTimeLeft / timeTotal
				: 0;
		}

		public Time GetWantedDuration(ID<FactionRules> wantedBy)
		{
			var wantedByFaction = GameApp.Rules.GetFactionRules(wantedBy);
			var reputation = GameMode.GetCurrentReputationTitle(wantedByFaction.ID);
			// For example, a SearchingExpireTime of 120 s and a WantedDurationFactor of 0.5 give
			// 60 s.
			return (Time) ((float)Rules.Wanted.SearchingExpireTime * reputation.WantedDurationFactor);
		}
		
		public Circle? GetClosestWantedSearchArea(int wantedBy, Vector2 loc)
		{
			var wantedByFaction = FactionRules.GetFaction(wantedBy);
			
			if (wantedByFaction == null)
				return null;

			return GetClosestWantedSearchArea(wantedByFaction.ID, loc);
		}
		
		public Circle? GetClosestWantedSearchArea(ID<FactionRules> wantedBy, Vector2 loc)
		{
			var wantedByFaction = GameApp.Rules.GetFactionRules(wantedBy);
			var reputation = GameMode.GetCurrentReputationTitle(wantedByFaction.ID);
			WantedInfo? closest = null;
			if (_wantedShips.TryGetValue(wantedBy, out var shipsWantedBy))
			{
				// Only entries strictly inside the aggro radius of loc count, and the nearest one
				// gives the circle's center. For example, with a radius of 1000, entries 300 and
				// 1200 away give the one 300 away; no entry within 1000 gives null.
				float minDistSqrd = Rules.Wanted.AggroRadius.Squared();
				foreach (var info in shipsWantedBy)
				{
					float thisDistSqrd = info.LastKnownLocation.DistanceSquaredTo(loc);
					if (thisDistSqrd < minDistSqrd)
					{
						closest = info;
						minDistSqrd = thisDistSqrd;
					}
				}
			}

			if (closest != null)
			{
				// A ship not yet searched for gives a zero-radius circle at the exact spot where
				// it was last known.
				var radius = closest.IsSearching
					? Rules.Wanted.SearchRadius *
						reputation.WantedSearchRadiusFactor
					: 0f;
				return new Circle(closest.LastKnownLocation, radius);
			}
			else
				return null;
		}
		
		public void SwitchToSearching(int wantedBy, Vector2 lastKnownLoc)
		{
			// Player indices with no faction are ignored.
			var wantedByFaction = FactionRules.GetFaction(wantedBy);
			if (wantedByFaction != null)
				SwitchToSearching(wantedByFaction.ID, lastKnownLoc);
		}

		/// <summary>
		/// The faction's searchers have looked at <paramref name="lastKnownLoc"/> and found nobody:
		/// the wanted entry last known nearest that spot widens into a search area around it.
		/// </summary>
		public void SwitchToSearching(ID<FactionRules> wantedBy, Vector2 lastKnownLoc)
		{
			if (!_wantedShips.TryGetValue(wantedBy, out var shipsWantedBy))
				return;
			WantedInfo? closest = null;
			// Unlike GetClosestWantedSearchArea, any distance counts here. An absent faction or an
			// empty list changes nothing.
			float minDistSqrd = float.MaxValue;
			foreach (var info in shipsWantedBy)
			{
				float thisDistSqrd = info.LastKnownLocation.DistanceSquaredTo(lastKnownLoc);
				if (thisDistSqrd < minDistSqrd)
				{
					closest = info;
					minDistSqrd = thisDistSqrd;
				}
			}
			if (closest != null)
				closest.IsSearching = true;
		}

		protected override void FixedUpdate(Halfling.Timing.FixedUpdater fixedUpdater, Halfling.Scene2D.SceneRoot root)
		{
			if (_wantedShips.Count > 0)
			{
				// Takes a pooled snapshot of all human player ships, which is disposed when the
				// block ends.
				using var aggressivePlayerShips = TempList<Ships.Ship>.Alloc(Sim.Ships.HumanPlayerShips);
				#region Remove expired Wanted entries, check for new ones
				TempList<ID<FactionRules>>? removeFactionIDs = null;
				foreach (var (wantedByFactionID, wantedEntries) in _wantedShips)
				{
					// Walks backwards so that RemoveAt does not skip the entry after a removed
					// one.
					for (int i = wantedEntries.Count - 1; i >= 0; i--)
					{
						WantedInfo info = wantedEntries[i];
						// Remove if expired
						if (!info.Ship.ExistsInSim(Sim) || !info.Ship.IsHumanPlayerShip)
						{
							// A ship gone from the sim, or no longer a human player ship, starts
							// its expiry clock; ??= keeps an earlier start time.
							info.LastSeenTime ??= Sim.LogicalTime;
						}

						if (info.LastSeenTime is { } lastSeenTime)
						{
							// For example, an entry lost at 100 s with a 60 s duration goes on the
							// first update after 160 s.
							if (Sim.LogicalTime > lastSeenTime + GetWantedDuration(wantedByFactionID))
								wantedEntries.RemoveAt(i);
						}
					}

					// The faction's key already exists here, so CreateOrUpdateWantedInfo only
					// grows this list, never the dictionary being enumerated.
					foreach (var ship in aggressivePlayerShips)
						CreateOrUpdateWantedInfo(wantedByFactionID, ship);

					// A list still empty after this pass ends the faction's wanting, including one
					// just added by WarTriggeredByPlayer while no player ship is on that faction's
					// radar. The keys are collected and removed after the loop because the
					// dictionary cannot change while it is enumerated.
					if (wantedEntries.Count == 0)
					{
						removeFactionIDs ??= TempList<ID<FactionRules>>.Alloc();
						removeFactionIDs.Add(wantedByFactionID);
					}
				}

				if (removeFactionIDs != null)
				{
					foreach (var factionID in removeFactionIDs)
						_wantedShips.Remove(factionID);
					
					removeFactionIDs.Dispose();
				}
				#endregion
			}

			if (_policeShips.Count > 0)
			{
				TempList<ID<FactionRules>>? removeFactionIDs = null;
				foreach (var factionID in _policeShips.Keys)
				{
					// Only the ID list is forgotten; the police ships themselves are not touched
					// here.
					if (!_wantedShips.ContainsKey(factionID))
					{
						removeFactionIDs ??= TempList<ID<FactionRules>>.Alloc();
						removeFactionIDs.Add(factionID);
					}
				}

				if (removeFactionIDs != null)
				{
					foreach (var factionID in removeFactionIDs)
						_policeShips.Remove(factionID);

					removeFactionIDs.Dispose();
				}
			}
			
			#region Spawn police
			foreach (var (wantedByFaction, wantedInfos) in _wantedShips)
			{
				if (wantedInfos.Count == 0)
					continue;
				
				if (!_policeShips.TryGetValue(wantedByFaction, out var policeShips))
					_policeShips.Add(wantedByFaction, policeShips = new List<ObjectID>());
				
				int maxPoliceForReputation = GameMode.GetCurrentReputationTitle(wantedByFaction).WantedPoliceCount;
				// Pending physical spawns count toward the cap, and since the counter is shared,
				// one faction's pending spawns also count against another's cap. Each call either
				// adds a stasis ID here or raises _asyncPoliceSpawns before its first await, which
				// moves the loop toward the cap. For example, a cap of 3 with one listed ship and
				// none pending spawns two.
				while (policeShips.Count + _asyncPoliceSpawns < maxPoliceForReputation)
				{
					// Each spawn heads for the last known location of a randomly chosen wanted
					// entry.
					var nearLoc = Rand.SelectElement(wantedInfos).LastKnownLocation;
					var spawnedID = SpawnPoliceShipNear(wantedByFaction, nearLoc);
					// A physical spawn returns a default ID here, and SpawnPhysicalAfterPreload
					// adds the real ID later. Until then it is counted by _asyncPoliceSpawns, so
					// the default ID is not added.
					if (!EqualityComparer<ObjectID>.Default.Equals(spawnedID, default))
						policeShips.Add(spawnedID);
				}
			}
			#endregion
		}

		/// <summary>
		/// Where a police ship hunting near <paramref name="nearLoc"/> comes in: at a random distance
		/// in the rules' police spawn range from it, tried in eight directions evenly spread from a
		/// random one; of the spots clear (by the rules' buffer) of the doodads police avoid, the
		/// outermost (farthest from the center of the simulation), else the outermost of all.
		/// </summary>
		private Vector2 GetPoliceSpawnLoc(Vector2 nearLoc)
		{
			var rules = Rules.Wanted;
			FastRand rand = Rand;
			float distance = rand.Single(rules.PoliceSpawnDistance);
			float startAngle = (float)rand.Direction();
			Vector2? best = null, bestClear = null;
			for (int i = 0; i < 8; i++)
			{
				// The eight tries are 45 degrees apart, all at the same distance from nearLoc.
				Vector2 loc = nearLoc + Vector2.FromAngle(startAngle + Mathx.TwoPi * i / 8) * distance;
				if (best == null || loc.LengthSquared > best.Value.LengthSquared)
					best = loc;
				if (IsClearOfAvoidableDoodads(loc) && (bestClear == null || loc.LengthSquared > bestClear.Value.LengthSquared))
					bestClear = loc;
			}
			// best is set on the first try, so it is never null here.
			return bestClear ?? best!.Value;

			bool IsClearOfAvoidableDoodads(Vector2 loc)
			{
				// With no avoid tags set, every spot counts as clear, and doodads without tags
				// never block one.
				if (rules.PoliceSpawnAvoidableDoodadTags == null)
					return true;
				foreach (var doodad in Sim.Doodads)
				{
					if (doodad.Tags != null && doodad.Tags.Overlaps(rules.PoliceSpawnAvoidableDoodadTags)
						&& doodad.WorldLocation.DistanceTo(loc) < rules.PoliceSpawnAvoidableDoodadBuffer)
						return false;
				}
				return true;
			}
		}

		private ObjectID SpawnPoliceShipNear(ID<FactionRules> faction, Vector2 nearLoc)
		{
			BuiltinShipsDatabase allShips = GameApp.Rules.BuiltinShips;

			FastRand rand = Rand;
			BuiltinShipRules? shipRules = allShips.GetRandomMatchingShip(
				rand,
				factions: new[] {faction},
				tier: new Range<int>(GameMode.GetCurrentFameTitle().WantedPoliceTier),
				tags: Rules.Wanted.PoliceShipTags);

			if (shipRules == null)
				throw new InvalidOperationException("No police ships matching spawn criteria found.");

			FactionRules factionRules = GameApp.Rules.GetFactionRules(faction);

			var outermost = GetPoliceSpawnLoc(nearLoc);

			// The ship comes in facing nearLoc, flown by the police AI and owned by the faction's
			// military player.
			var reverseDir = outermost.DirectionTo(nearLoc);
			var spawner = new StasisShipSpawner(Sim, shipRules.ID, outermost, SpawnedShipFeatures.None, rand.UInt64(), null)
			{
				AI = Rules.Wanted.PoliceAIType,
				Direction = reverseDir,
				ObjectAllegiance = factionRules.MilitaryPlayerIndex
			};

			// A stasis spawn has its ID reserved at once and returns it for listing. A physical
			// spawn returns default and registers itself later.
			if (Sim.Stasis.ShouldSpawnIntoStasis(outermost))
			{
				Sim.Stasis.AddStasisSpawner(spawner);
				return spawner.ReservedObjectID;
			}
			else
			{
				SpawnPhysicalAfterPreload(spawner, faction);
				return default;
			}
		}

		private async void SpawnPhysicalAfterPreload(StasisShipSpawner sss, ID<FactionRules> faction)
		{
			// This runs synchronously up to the await, so the counter rises before the caller's
			// while loop checks it again.
			_asyncPoliceSpawns++;
			sss.Preload(Sim);
			// Game saving is blocked during the wait, because the spawner lives only in this
			// method and _asyncPoliceSpawns is not serialized. The wait grows with the pending
			// count: with a delay of 0.5 s, the first spawn waits 0.5 s, the second 1 s and the
			// third 1.5 s.
			using (var savingBlocker = Game?.BlockGameSaving())
				await Sim.UntilLogicalTimeElapsed((Time)((float)Rules.Wanted.MultiThreadedPoliceSpawnDelay * _asyncPoliceSpawns));
			_asyncPoliceSpawns--;
			sss.Spawn(Sim);
			// FixedUpdate may have dropped this faction's list during the wait, so it is created
			// again if needed.
			if (!_policeShips.TryGetValue(faction, out var policeShips))
				_policeShips.Add(faction, policeShips = new List<ObjectID>());
			
			policeShips.Add(sss.ReservedObjectID);

			var ship = Sim.Ships[sss.ReservedObjectID];
			ship.Renderer.AnimateFtlJumpIn(ship.WorldFlightDirection);
		}

		private void CreateOrUpdateWantedInfo(ID<FactionRules> wantedBy, Ships.Ship ship)
		{
			#region Get the info
			WantedInfo? thisInfo = null;
			List<WantedInfo>? shipsWantedBy;
			
			if (_wantedShips.TryGetValue(wantedBy, out shipsWantedBy))
			{
				for (int i = 0; i < shipsWantedBy.Count; i++)
				{
					var info = shipsWantedBy[i];
					if (info.Ship == ship)
					{
						thisInfo = info;
						break;
					}
				}
			}
			#endregion

			var wantedByFaction = GameApp.Rules.GetFactionRules(wantedBy);
			// A sighting by the faction's military player, its civilian player or team -1 counts
			// as seen.
			if (ship.IsWithinRadarOfTeam(wantedByFaction.MilitaryPlayerIndex) ||
				ship.IsWithinRadarOfTeam(wantedByFaction.CivilianPlayerIndex) ||
				ship.IsWithinRadarOfTeam(-1))
			{
				if (thisInfo == null)
				{
					thisInfo = new WantedInfo(ship);
					if (shipsWantedBy == null)
						_wantedShips.Add(wantedByFaction.ID, shipsWantedBy = new List<WantedInfo>());
					
					shipsWantedBy.Add(thisInfo);
				}
				// Seen now: the entry moves to the ship's position, its expiry clock is cleared
				// and any search ends.
				thisInfo.LastKnownLocation = ship.DetWorldCenter;
				thisInfo.LastSeenTime = null;
				thisInfo.IsSearching = false;
			}
			else if (thisInfo != null)
			{
				// Out of sight: the clock starts at the first update without a sighting and is not
				// reset by later ones. A ship with no entry that is not seen gets none.
				thisInfo.LastSeenTime ??= Sim.LogicalTime;
			}
		}
	}
}
