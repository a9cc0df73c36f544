using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Garvetix.Bullets;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Gui.Resources;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Career.Comms;
using Garvetix.Modes.Career.Map;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.Encounter;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Modes.Career.Missions.Rewards;
using Garvetix.Modes.Career.TradeRoutes;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.AI.CommsModules;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Async;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Gui.Components;
using Garvetix.Localization;

namespace Garvetix.Modes.Career
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CareerMode")]
    class CareerSimModeManager : SimModeManager
    {
		public CareerModeRules Rules
		{
			get { return GameApp.Rules.CareerMode; }
		}

		public CombatDifficultyRules CombatDifficulty
		{
			get { return GameMode.CombatDifficulty; }
		}
		
		public EconDifficultyRules EconDifficulty
		{
			get { return GameMode.EconDifficulty; }
		}

		public CareerGameModeManager GameMode
		{
			get
			{
				return (CareerGameModeManager)Game.Mode;
			}
		}

		public CareerGameModeManager.MapNodeData MapNodeData
		{
			get { return GameMode.GetMapNodeData(Sim.MapNode); }
		}
		
		public SectorTypeRules SectorType
		{
			get
			{
				return p_sectorType ?? (p_sectorType = MapNodeData.SectorType);
			}
		}
		
		[Serialize(ReadContentOnly = true, Optional = true)]
		public ExplorationManager Exploration { get; private set; }
		
		[Serialize(ReadContentOnly = true, Optional = true)]
		public TradeRoutesManager TradeRoutes { get; private set; }

		[Serialize(ReadContentOnly = true, Optional = true)]
		public TierFieldManager TierFields { get; private set; }

		[Serialize(ReadContentOnly = true, Optional = true)]
		public WantedManager Wanted { get; private set; }

		[Serialize(ReadContentOnly = true, Optional = true)]
		public EncounterManager Encounters { get; private set; }

		public override bool AllowFreeBuild
		{
			get { return EconDifficulty.ConstructionMode == ConstructionMode.InstantFree; }
		}
		
		[Serialize(ReadContentOnly = true, Optional = true)]
		public MissionList SimGlobalAvailableMissions { get; private set; } = new MissionList();
		public MissionList SimGlobalPendingRewards { get; } = new MissionList ();

		public Dictionary<Ship, HashSet<Ship>> OpenComms { get; } = new Dictionary<Ship, HashSet<Ship>>();


		[Serialize(ReadContentOnly = true, Optional = true)]
		public Dictionary<int, List<(Ship, Time)>> ShipsHailingPlayer { get; } = new Dictionary<int, List<(Ship, Time)>>();

		[Serialize(Optional = true)]
		public HashSet<ObjectID> SurrenderedAIs = new HashSet<ObjectID> ();

		[Serialize(Optional = true)]
		public HashSet<ObjectID> SurrenderedToAIs = new HashSet<ObjectID> ();

		/// <summary>
		/// Starts high so that indexes handed out here, once negated by a truce, land at or below
		/// -100, the threshold AreTruced and HasProtectionAgreement check for.
		/// </summary>
		[Serialize( Optional = true)]
		private int _nextUniquePlayerIndex = 100000;

		[Serialize(Optional = true)]
		private List<Truce> _truces = new List<Truce> ();

		[Serialize(Optional = true)]
		private Dictionary<int, ProtectionAgreement> _protectionAgreements =  new Dictionary<int, ProtectionAgreement>();

		[Serialize(Optional = true)]
		private Time? _nextDeliveryMissionRefresh;

		private SectorTypeRules p_sectorType;

	    public CareerSimModeManager(SimRoot sim) : base(sim)
	    {
		    SetupSimComponents();
	    }

	    [GenericConstructor]
	    protected CareerSimModeManager(GenericSerialReader reader)
		    : base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
	    {
			SetupSimComponents();

			using (var ss = SerialState.BeginOperation())
			{
				ss.SetCustomObject((SimModeManager)this);
				reader.ReflectiveRead(this);
			}
		}
		
		public override void Dispose ()
		{
			base.Dispose ();
			
			// TradeRoutes, Wanted and TierFields are not disposed here.
			Exploration.Dispose();
		}

		public override void GetIntegrityHash (IntegrityHash iHash)
		{
			base.GetIntegrityHash (iHash);
			
			TradeRoutes.GetIntegrityHash(iHash);
			Wanted.GetIntegrityHash(iHash);
			TierFields.GetIntegrityHash(iHash);
		}

		public override void InitSimRoot ()
		{
			Sim.Stasis.SelfActive = true;
			
			var mapNodeData = MapNodeData;
			Sim.Rand.Reseed(mapNodeData.RandomSeed);

			var generator = SectorType.SystemGenerator;
			generator.Generate(Sim, Sim.Rand, true, spawnFlags: GetSpawnFlags());

			TradeRoutes.InitSimRoot();

			AddResourceDeliveryMissions(Sim.Rand, SectorType.ResourceDeliveryMissions.SimultaneousMissionsPerStation);
		}

		public HashSet<ID<SimSpawner.SpawnFlag>> GetSpawnFlags()
		{
			HashSet<ID<SimSpawner.SpawnFlag>> flags = new HashSet<ID<SimSpawner.SpawnFlag>>();
			if (SectorType.SpawnFlags != null)
			{
				flags.AddRange(SectorType.SpawnFlags);
			}
			if (GameMode.DisableNebulas.Confirmed)
			{
				flags.Add(new ID<SimSpawner.SpawnFlag>("disable_nebulas"));
			}

			return flags;
		}

	    public override void OnSimStarting (bool loaded)
	    {
		    Sim.Stasis.SelfActive = true;
		    
		    RedistributeOrphanedPlayerShips();
		    Encounters.OnSimStarting(loaded);
	    }

		public override void FixedUpdate ()
		{
			base.FixedUpdate ();
			
	        foreach (var sightCircle in Sim.Ships.GetSightCirclesForTeam(0))
	        {
		        POIDoodad.MarkAllDiscovered(Sim, sightCircle.Circle);
	        }

	        ValidateTruces();

	        ValidateShipHailing();
	        
	        _protectionAgreements.RemoveAll(pd => pd.Value.ProtectionEndTime < Sim.LogicalTime);
	        
	        // Keep track of open comms until one of the Ships close them
			if (OpenComms.Count > 0)
			{
				using (var removables = TempList<Ship>.Alloc())
				{
					foreach (var (shipWhoOpenedComms, shipsInComms) in OpenComms)
					{
						// Tick the comm modules for more interesting behavior
						if (shipWhoOpenedComms.AI != null)
						{
							foreach (var commsModule in shipWhoOpenedComms.AI.CommsModules)
							{
								commsModule.OnAITick(shipWhoOpenedComms, shipWhoOpenedComms.AI);
							}
						}
						
						// Close comms with ships that left comm distance
						using (var shipsOutOfRange = TempList<Ship>.Alloc())
						{
							foreach (var shipInComms in shipsInComms)
							{
								// Gather the ships that are no longer in range of comms, as we need to remove it from the OpenComms HashSet 
								// while iterating through OpenComms
								if (!shipWhoOpenedComms.ExistsInSim(Sim) || !CanShipCallShip(shipInComms, shipWhoOpenedComms) || !WillShipAnswerCall(shipInComms, shipWhoOpenedComms))
								{
									shipsOutOfRange.Add(shipInComms);
								}
							}
							
							// Remove the accumulated ships whose comms have been closed
							foreach (var removable in shipsOutOfRange)
							{
								shipsInComms.Remove(removable);
							}
							
							// If there's no longer any ships in comms with the opener, close comms
							if (shipsInComms.Count == 0)
							{
								removables.Add(shipWhoOpenedComms);
							}
						}
					}
	
					// Remove the accumulated ships that had comms closed or were destroyed. 
					foreach (var removable in removables)
					{
						OpenComms.Remove(removable);
					}
				}	
			}
			
	        //Refresh resource deliveries periodically
	        if (_nextDeliveryMissionRefresh != null)
	        {
				// This won't iterate over multiple times per FixedUpdate unless someone else forgave time like crazy, but we're being safe.
				// Doing it this way means that this future tick time is directly related to the simultaneous mission count,
				// and thus will give us our exact expected mission cadence in the long run.
				var timeToRefresh = _nextDeliveryMissionRefresh.Value;
				// Catch-up loop. If several refresh points were passed, each one is stepped over.
				// A new mission is only added if its slot would still be inside the time limit.
				// Example: TimeLimit 600s with 3 per station gives a step of 200s; after a 700s
				// jump, only the slots still within 600s of now add missions.
				while (Sim.LogicalTime >= timeToRefresh)
				{
					if (timeToRefresh + SectorType.ResourceDeliveryMissions.TimeLimit > Sim.LogicalTime)
					{
						AddResourceDeliveryMissions(Sim.Rand, 1);
					}
					// Advancing from the scheduled time rather than from now keeps the long-run
					// cadence at exactly SimultaneousMissionsPerStation missions per TimeLimit.
					timeToRefresh += SectorType.ResourceDeliveryMissions.TimeLimit / SectorType.ResourceDeliveryMissions.SimultaneousMissionsPerStation;
				}
				_nextDeliveryMissionRefresh = timeToRefresh;
	        }
	        else
	        {
		        // First tick only: schedules the first refresh one interval out. InitSimRoot
		        // already filled each station with its full set of missions.
		        _nextDeliveryMissionRefresh = Sim.LogicalTime + SectorType.ResourceDeliveryMissions.TimeLimit / SectorType.ResourceDeliveryMissions.SimultaneousMissionsPerStation;
	        }
		}

		private void ValidateShipHailing ()
		{
			// When a player is being hailed, it only lasts a little while, and if the enemy dies, should stop hailing
			if (ShipsHailingPlayer.Count > 0)
			{
				using (var tempRemovables = TempList<int>.Alloc())
				{
					foreach (var (playerIndex, hailingShips) in ShipsHailingPlayer)
					{
						using (var removables = TempList<(Ship, Time)>.Alloc())
						{
							foreach (var hs in hailingShips)
							{
								// Item2 is the absolute expiry time set in AddAIHailer.
								if (Sim.LogicalTime > hs.Item2 || 
								    !hs.Item1.ExistsInSim(Sim))
								{
									removables.Add(hs);
									// Only one expired hailer is removed per player per tick,
									// because of this break. Any others are removed on later
									// ticks.
									break;
								}
								else
								{
									var removeHailing = true;
									foreach (var s in Sim.Ships.GetShipsForPlayer(playerIndex))
									{
										if (CanShipCallShip(s, hs.Item1) && WillShipAnswerCall(s, hs.Item1))
										{
											// Stops hailing if any of the player ships can talk to it (ship still exists,
											// close enough for comms, willing to talk with player, etc.)
											removeHailing = false;
											break;
										}
									}
									if (removeHailing)
									{
										removables.Add(hs);
										// Same as above: at most one hailer is dropped per player
										// per tick when no player ship can reach it.
										break;
									}
								}
							}
							
							foreach (var removable in removables)
							{
								hailingShips.Remove(removable);
							}

							if (hailingShips.Count == 0)
							{
								tempRemovables.Add(playerIndex);
							}
						}
					}
					foreach (var removableKey in tempRemovables)
					{
						ShipsHailingPlayer.Remove(removableKey);
					}
				}
			}
		}

		public override void OnShipSpawned (Ship ship, bool isInitSpawn)
		{
			if (ship == null) throw new ArgumentNullException(nameof(ship));
			
			if (isInitSpawn && !ship.IsHumanPlayerShip)
			{
				// Scale the starting amount of resources on NPC ships.
				// This makes later spawning within the same system economically tight and more interesting.
				foreach (var rr in GameApp.Rules.Resources)
				{
					if (Rules.NpcSpawnedResourceFractions.TryGetValue(rr.ID, out var fractionRange))
					{
						void _AdjustResources (ISimpleResourceStorage storage)
						{
							// Each storage draws its own factor from the range, so two tanks on
							// the same ship can be scaled differently.
							var factor = ship.Rand.Single(fractionRange);
							storage.Resources = (int)Mathx.Round(storage.Resources * factor);
						}
						
						foreach (var storage in BaseResourceStorage.GetAllSuppliersOnShip(ship))
						{
							// Typed grids also appear as suppliers. They are skipped here so they
							// aren't scaled twice, and are handled by the next loop.
							if (storage.ResourceType == rr.ID && !(storage is TypedResourceGrid))
							{
								_AdjustResources(storage);
							}
						}
						foreach (var typedGrid in TypedResourceGrid.GetAllOnShip(ship))
						{
							if (typedGrid.ResourceType == rr.ID)
							{
								_AdjustResources(typedGrid);
							}
						}
						foreach (var grid in FlexResourceGrid.GetAllOnShip(ship))
						{
							foreach (var rt in grid)
							{
								if (rt.ResourceType == rr.ID)
								{
									_AdjustResources(rt);
								}
							}
						}
					}
				}
			}
		}
		
		public override StasisMode GetShipStasisMode (Ship ship)
		{
			bool _ShipExists ()
			{
				if (ship.ExistsInSim(Sim, true))
					return true;

				if (ship.Sim == Sim)
				{
					// A ship that has left the sim but still has construction queued stays
					// root-stasis, so its build can finish.
					if (ship.OptionalConstructionManager?.HasAnyQueued ?? false)
						return true;
				}
				return false;
			}

			if (!ship.IsJunk && ship.IsHumanPlayerShip && _ShipExists())
				return StasisMode.Root;

			return StasisMode.Normal;
		}

		public override string GetShipMouseOverText (Ship ship, Color? overrideColor = null)
		{
			using (var ss = TempStringBuilder.Alloc(out var sb))
			{
				// Add the faction and tier to the beginning of the text (if seen)
				if (ship.IsWithinSightOfLocalPlayer)
				{
					var fr = FactionRules.GetShipFaction(ship);
					if (fr != null)
						sb.Append(fr.TextIconXml);
						
					var tier = GetShipTier(ship);
					if (tier != null)
					{
						sb.Append(tier.Value.ToXmlTierString());
						sb.Append(' ');
					}
				}

				sb.Append(base.GetShipMouseOverText(ship, overrideColor));

                // Fame
                if (ship.IsWithinSightOfLocalPlayer)
                {
	                var fameReward = GetShipFameReward(ship, true);
	                if (fameReward > 0)
	                {
		                sb.Append($"<nostyle>\n<s14><fame>{fameReward}</fame></s14></nostyle>");
	                }
                }

				// Mission associations
				ship.GetMissionAssociation(out var mission);
				if (mission != null)
				{
					sb.Append($"\n<gray>{mission.Name}</gray>");
				}
				return sb.ToString();
			}
		}
		
		public override ConstructionMode GetConstructionMode (Ship ship)
		{
			// A null ship counts as a human player here, which AllowStartNewShip relies on.
			if (ship?.IsHumanPlayerShip == false)
			{
				// NPCs are always able to construct on site, using the resources they were spawned with
				return ConstructionMode.CrewResources;
			}
			if (AllowFreeBuild)
				return ConstructionMode.InstantFree;
			
			if (GameMode.IsSalvagingDisabled)
			{
				return ConstructionMode.InstantCredits;
			}
			if (GameMode.DisableCrewConstruction.Confirmed)
			{
				return ConstructionMode.InstantResources;
			}
			
			return EconDifficulty.ConstructionMode;
		}

		public override ConstructionLegality GetConstructionLegality (Ship ship)
		{
			if (ship == null) throw new ArgumentNullException(nameof(ship));
			
			var val = base.GetConstructionLegality(ship);
			if (val != ConstructionLegality.Legal)
				return val;
			
			var cm = GetConstructionMode(ship);
			if (cm == ConstructionMode.CrewResources || cm == ConstructionMode.NuggetResources)
			{
				// Check to see if recent combat or combat budget has hit its limits
				var data = CachedShipData.GetFor(ship);
				// The cache rules differ by result. A legal result is rechecked on any later tick.
				// An illegal result is reused until EnemyCombatNoBuildDuration has passed since
				// the check, so a blocked ship stays blocked for at least that long. Time.MinValue
				// in a fresh cache forces the first check.
				if ((data.ConstructionLegalCheckResult && Sim.LogicalTime > data.LastConstructionLegalCheckTime) || // can only use cache if under the time limit
				    (!data.ConstructionLegalCheckResult && Sim.LogicalTime >= data.LastConstructionLegalCheckTime + CombatDifficulty.EnemyCombatNoBuildDuration)) // can only use cache if laying off of some time
				{
					// Need to recheck
					var center = ship.DetWorldCenter;
					var circ = new Circle(ref center, CombatDifficulty.EnemyCombatNoBuildRadius);
					using (var nearEnemies = TempList<Ship>.Alloc())
					{
						Sim.Ships.DetFindIntersectingWith(circ, nearEnemies, true, predicate: s =>
						{
							// An enemy only counts if it fired within the no-build duration;
							// enemies that are merely nearby don't block construction.
							return s.IsEnemiesWith(ship) && s.Weapons.LastWeaponFireTime + CombatDifficulty.EnemyCombatNoBuildDuration >= Sim.LogicalTime;
						});
						
						data.ConstructionLegalCheckResult = nearEnemies.Count == 0;
						data.LastConstructionLegalCheckTime = Sim.LogicalTime;
					}
				}
				// Check new or cached result
				if (!data.ConstructionLegalCheckResult)
				{
					return ConstructionLegality.IllegalInCombat;
				}
				else
				{
					return ConstructionLegality.Legal;
				}
			}
			else
			{
				return ConstructionLegality.Legal;
			}
		}

		public override bool CanShipHelpWithConstruction (Ship helper, Ship underConstruction)
		{
			return base.CanShipHelpWithConstruction(helper, underConstruction) ||
				   (helper.AI?.WillHelpWithConstruction(underConstruction) ?? false);
		}
		
		#region
		
		public override bool AllowStartNewShip(int playerIndex, Vector2 worldLoc, [MaybeNullWhen(true)] out string errorText)
		{
			// Basic rules look like:
			//    - They need to be close to friendlies,
			//    - They can't be close to enemies if doing a construction mode with no delay

			var team = Game.GetPlayerState(playerIndex).Team;
			
			if (!Sim.Ships.TeamSightCirclesContains(team, worldLoc) ||
				!Sim.Ships.Any (s =>
				{
					// If in comms range of friendly ship..
					// ..make sure we can merge back
					if (s.IsAlliesWith(playerIndex))
					{
						var circ = s.DetWorldBoundingCircle;
						circ = circ.Inflate(s.Crew.Rules.LoseHomeShipDistance);
						return circ.Contains(worldLoc);
					}
					return false;
				}))
			{
				errorText = Strings.GetText("Hud/NewShipTooFar");
				return false;
			}

			var cm = GetConstructionMode(null);
			if (cm == ConstructionMode.CrewResources || cm == ConstructionMode.NuggetResources)
			{
				// Make sure we're not close to enemies
				var circ = new Circle(ref worldLoc, CombatDifficulty.EnemyCombatNoBuildRadius);
				if (Sim.Ships.DetHasIntersectingWith(circ, predicate: s =>
				{
					return s.IsEnemiesWith(playerIndex);
				}))
				{
					errorText = Strings.GetText("Hud/NewShipNearEnemies");
					return false;
				}
			}

			errorText = null;
			return true;
		}

		public override int GetSaleRefund(IRefundable ware, bool isPlayer)
		{
			if (!isPlayer)
			{
				// NPCs trade less at a direct loss, we assume.
				return (int)Mathx.Floor(ware.Cost * ware.FractionalNonPlayerRefund);
			}
			else
			{
				return ware.Cost;
			}
		}
		
		public override int GetResourceBuyCost (ID<ResourceRules> resourceType, int? sourcePlayerIndex)
		{
			var buyBonus = 1f;
			
			if (sourcePlayerIndex != null)
			{
				var sourceFaction = FactionRules.GetFaction(sourcePlayerIndex.Value);
				if (sourceFaction != null)
				{
					buyBonus *= GameMode.GetCurrentReputationTitle(sourceFaction.ID).ResourceBuyCostFactor;
				}
			}
			
			// Ceiling rounds against the buyer; the sale refund below truncates, also against the
			// seller.
			return (int)Mathx.Ceiling(base.GetResourceBuyCost(resourceType, sourcePlayerIndex) * buyBonus);
		}

		public override int GetResourceSellRefund (ID<ResourceRules> resourceType, int? destPlayerIndex)
		{
			var sellBonus = EconDifficulty.ResourceSaleRefund;

			if (destPlayerIndex != null)
			{
				var destFaction = FactionRules.GetFaction(destPlayerIndex.Value);
				if (destFaction != null)
				{
					sellBonus *= GameMode.GetCurrentReputationTitle(destFaction.ID).ResourceSellCostFactor;
				}
			}

			return (int)(base.GetResourceSellRefund(resourceType, destPlayerIndex) * sellBonus);
		}

		public override bool AllowRepairDebt (int playerIndex, out ITextProvider message)
		{
			message = null;
			return true;
		}

		public override bool AllowAddCrew (Ship ship, bool automatic)
		{
			// For now, only allow in the free-build mode
			return AllowFreeBuild;
		}

		public override bool AllowRemoveCrew (Ship ship, bool automatic, out bool givesRefund)
		{
			givesRefund = false;
			
			// For now, only allow automatic removal in the free-build mode
			return AllowFreeBuild || !automatic;
		}

		public override bool AllowCullHomelessCrew (CrewSoul crew)
		{
			// Only cull non-human-player crew on the junked ships
			return !GameMode.IsHumanPlayerIndex(crew.PlayerIndex) &&
			       (crew.CurrentShip?.IsJunk ?? true);
		}

		public override int GetMaxAdditionalPlayerCrew (int playerIndex)
		{
			var curTotal = GameMode.GetTotalPlayerCrew(playerIndex);
			var maxTotal = GameMode.GetCurrentMaxCrew();
			// New crews are limited to the difference. 
			return Mathx.Max(maxTotal - curTotal, 0);
		}

		public override bool IsHumanPlayerAllegiance (int playerIndex)
		{
			// Any index from 0 to MaxPlayers-1 counts, whether or not a human is present at that
			// index.
			return playerIndex >= 0 && playerIndex < Rules.MaxPlayers;
		}
		
		public override bool DontUsePlayerNuggetsForConstruction (Ship ship)
		{
			return !IsHumanPlayerShip(ship);
		}

		/// <summary>
		/// Whether <paramref name="ship"/> belongs to a human player's allegiance; no ship (null)
		/// does not.
		/// </summary>
		private bool IsHumanPlayerShip (Ship ship)
		{
			return ship != null && IsHumanPlayerAllegiance(ship.Metadata.PlayerIndex);
		}

		public override bool CanAttack (int sourcePlayer, int targetPlayer)
		{
			if (sourcePlayer == targetPlayer)
				return true;
			
			// Human players can't attack each other's ships
			return !GameMode.IsHumanPlayerIndex(sourcePlayer) ||
				!GameMode.IsHumanPlayerIndex(targetPlayer);
		}

		public void AddTruce(Ship aiShip, Time duration)
		{
			var truce = GetTruce(aiShip); 
			if (truce != null)
				truce.TruceEndTime = Sim.LogicalTime + duration;
			else
			{
				var newTruce = new Truce(aiShip.UniqueID, Sim.LogicalTime + duration);
				_truces.Add(newTruce);
			}
			
			ClearAggressivePlayerActsToAndFromShip(aiShip);

			// Change the ship so it belongs to some other player index
			if (aiShip.Metadata.PlayerIndex > -100)
			{
				Game.GetPlayerState(-aiShip.Metadata.PlayerIndex, true).Team = aiShip.Metadata.Team;
				aiShip.Metadata.PlayerIndex = -aiShip.Metadata.PlayerIndex; // Flipped back once the truce has ended
			}
		}

		public void AddProtectionAgreement(Ship aiShip, Ship playerShip, Time duration)
		{
			int attackerIndex = aiShip.Metadata.PlayerIndex;
			var center = playerShip.DetWorldCenter;
			var circ = new Circle(ref center, playerShip.Sensors.RadarRadius);
			
			using (var ps = TempList<Ship>.Alloc())
			{
				// The protected set is every ship within the player's radar radius that isn't
				// hostile to the player but is hostile to the attacker.
				Sim.Ships.DetFindIntersectingWith(circ, ps, true, true, ship => !AreEnemies(playerShip.Metadata.PlayerIndex, ship.Metadata.PlayerIndex) && AreEnemies(attackerIndex, ship.Metadata.PlayerIndex));

				var allyPlayerIndexes = new HashSet<int>(ps.Select(s => s.Metadata.PlayerIndex));

				if (_protectionAgreements.TryGetValue(attackerIndex, out var pa))
				{
					pa.ProtectionEndTime = Sim.LogicalTime + duration;

					// Renewing an agreement extends the end time and adds new defenders; earlier
					// defenders stay covered.
					pa.DefenderPlayerIndexs.UnionWith(allyPlayerIndexes);
				}
				else
				{
					var newPa = new ProtectionAgreement(allyPlayerIndexes, Sim.LogicalTime + duration);
					_protectionAgreements[attackerIndex] = newPa;
				}
			}
		}
		
		public void ClearAggressivePlayerActsToAndFromShip(Ship aiShip)
		{
			using (var humanPlayerStates = TempList<PlayerState>.Alloc())
			{
				Game.GetHumanPlayerStates(humanPlayerStates);
				
				foreach (var playerState in humanPlayerStates)
				{
					// Clear any ongoing fires the player has with the ship
					aiShip.Fires.ClearAllFireSourcePlayer(playerState.Index);

					// Clear any current targeting the AI Ship has at player
					aiShip.Weapons.ClearAllWeaponTargetsAtPlayerIndex(playerState.Index);
					
					foreach (var playerShip in Sim.Ships.GetShipsForPlayer(playerState.Index))
					{
						// Clear player fires
						playerShip.Fires.ClearAllFireSourcePlayer(aiShip.Metadata.PlayerIndex);

						// Clear player targets
						playerShip.Weapons.ClearAllWeaponTargetsAtPlayerIndex(aiShip.Metadata.PlayerIndex);
						
						// Clear all player attack commands
						foreach (var c in playerShip.Commands.Where(c => c is IAttackCommand {Target: var t} && t == aiShip).ToList())
							playerShip.Commands.RemoveCommand(c);
					}
				}
				
				// Bullets flying between the ship and the players lose their targets
				foreach (var bullet in Sim.Bullets.Where(b => b.TargetShip != null && b.SourceShip != null))
				{
					if (bullet.TargetShip == aiShip && IsHumanPlayerShip(bullet.SourceShip) ||
						bullet.SourceShip == aiShip && IsHumanPlayerShip(bullet.TargetShip))
					{
						bullet.TargetShip = null;
					}
				}
			}
		}
		
		public void RemoveTruce(Ship aiShip)
		{
			var truce = GetTruce(aiShip); 
			if (truce != null)
			{
				RemoveTruce(truce);
			}
		}

		public override bool AreEnemies (int player1, int player2)
		{
			// Truces and protection agreements take priority over everything, including Wanted
			// status. The Wanted checks then take priority over the civilian and military
			// exemptions below.
			if (AreTruced(player1, player2) ||
				HasProtectionAgreement(player1, player2))
			{
				return false;
			}

			if (Wanted.IsPlayerWantedBy(player1, player2) ||
				Wanted.IsPlayerWantedBy(player2, player1))
			{
				return true;
			}

			// Special case, civilians and humanplayers are never enemies
			var player1HumanCiv = GameMode.IsHumanPlayerIndex(player1) || player1.IsFactionCivilian();
			var player2HumanCiv = GameMode.IsHumanPlayerIndex(player2) || player2.IsFactionCivilian();
			if (player1HumanCiv && player2HumanCiv)
				return false;
			
			// Special case, faction military and humans or civilians aren't enemies
			if (player1.IsFactionMilitary() && player2HumanCiv)
				return false;
			if (player2.IsFactionMilitary() && player1HumanCiv)
				return false;
			
			return base.AreEnemies(player1, player2);
		}

		public override bool? IsLandmarkOnRadarOfTeam (bool isDiscovered, int team)
		{
			if (!isDiscovered && team == 0)
				return null;
			
			return true;
		}

		#endregion

		#region
		
		public override bool CanStartFire (Ship ship)
		{
			return !ship.IsJunk;
		}

		public override void OnPartDamaged (Ship ship, Part part, int damage)
		{
			base.OnPartDamaged (ship, part, damage);
			
			CheckIfWarTriggered(ship);
			AccumulateReputationLoss(ship);
		}

		public override void OnPartDestroyed (Ship ship, Part part)
		{
			base.OnPartDestroyed (ship, part);
			
			CheckIfWarTriggered(ship);
			AccumulateReputationLoss(ship);
		}

		public override void OnShieldDamaged (Ship ship, ArcShield shield, int damage)
		{
			base.OnShieldDamaged (ship, shield, damage);
			
			CheckIfWarTriggered(ship);
		}

		public override void OnCrewKilled (CrewSoul crew, Vector2 worldLoc, Ship wasOnShip, Ship wasAssignedToShip)
		{
			base.OnCrewKilled (crew, worldLoc, wasOnShip, wasAssignedToShip);

			if (wasAssignedToShip != null)
			{
				AccumulateReputationLoss(wasAssignedToShip);
			}
		}

		public override void OnShipSplit (Ship oldShip, IReadOnlyList<Ship> newShips)
		{
			base.OnShipSplit (oldShip, newShips);

			AccumulateReputationLoss(oldShip);
		}

		public override int GetAllegianceForReducedShip (Ship ship, Ship originalShip, out int? updateCrewAllegiance)
		{
			if (ship.IsHumanPlayerShip)
			{
				updateCrewAllegiance = null;
				
				if (ship.Crew.Assigned.Count == 0 ||
					(!ship.Commands.HasCommandParts && ship.Crew.OnShip.Count == 0 && ship.Crew.TotalCrewCapacityWithConstruction == 0))
				{
					// -3 marks the unassigned allegiance. GetDamageFactor treats hits on it as
					// neutral.
					return -3;
				}
				return ship.Metadata.PlayerIndex;
			}

			bool _ShipHasNonJunkCategories()
			{
				foreach (var categories in Rules.NonJunkShipCategorySets)
				{
					// If 1 or more of the categories in this set are available on the base ship,
					// make sure this derived ship has at least one of the categories in the set
					// (this is an OR not an AND check within the category set)
					if (HasAnyBlueprintPartsInCategories(categories, originalShip ?? ship))
					{
						if (!HasAnyPartsInCategories(categories, ship))
						{
							return false;
						}
					}
				}
				return true;
			}

			// An NPC becomes unassigned and its crew goes to -1 once it has no assigned crew, or
			// it lost every part of a category set that its base blueprint had.
			if (ship.Crew.Assigned.Count == 0 || !_ShipHasNonJunkCategories())
			{
				updateCrewAllegiance = -1;
				return -3;
			}

			updateCrewAllegiance = null;
			return ship.Metadata.PlayerIndex;
		}

		internal static bool HasAnyPartsInCategories(HashSet<ID<PartCategory>> categories, Ship ship)
		{
			foreach (var category in categories)
			{
				if (ship.Parts.HasPartsInCategory(category))
				{
					return true;
				}
			}
			return false;
		}

		internal static bool HasAnyBlueprintPartsInCategories(HashSet<ID<PartCategory>> categories, Ship ship)
		{
			foreach (var category in categories)
			{
				if (ship.BlueprintParts.HasPartsInCategory(category))
				{
					return true;
				}
			}
			return false;
		}

		#endregion

		#region
		
		public bool CanShipCallShip (Ship caller, Ship callee, bool acceptOutOfRange = false)
		{
			if (caller == null) throw new ArgumentNullException(nameof(caller));
			if (callee == null) throw new ArgumentNullException(nameof(callee));
			
			if (caller.IsHumanPlayerShip && caller != callee &&
			    (acceptOutOfRange || caller.Sensors.DetWorldCommsCircle.IntersectsWith(callee.DetWorldBoundingCircle)))
			{
				// Ships without an AI can only be called if they are significant.
				return callee.AI?.CanBeCalledBy(caller) ?? callee.IsSignificant;
			}
			
			return false;
		}
		
		public bool WillShipAnswerCall (Ship caller, Ship callee)
		{
			if (caller.IsHumanPlayerShip && caller != callee &&
			    caller.Sensors.DetWorldCommsCircle.IntersectsWith(callee.DetWorldBoundingCircle) &&
			    callee.Commands.CanExecuteCrewCommandsFrom(callee.Metadata.PlayerIndex) && // AIs that can't execute crew commands (i.e. the crew are all dead) can't call or respond, because they can't be crewed
			    (!callee.TryGetSpecialComponent<SpaceStation>(out var statComp) || statComp.IsOperating)) // AI Stations can't respond if they are still setting up (i.e. unfolding)
			{
				if (!callee.IsHumanPlayerShip)
				{
					return callee.AI?.WillAnswerCallFrom(caller) ?? false;
				}
				return true; // playerIndex is the main player, so always willing to handle comms on player ships
			}
			return false;
		}

		public override bool AllowResourceTrade (Ship caller, Ship callee)
		{
			var circle = caller.DetWorldBoundingCircle;
			circle = circle.Inflate(caller.Crew.Rules.LoseHomeShipWarningDistance);
			
			if (circle.IntersectsWith(callee.DetWorldBoundingCircle))
				return callee.AI?.WillTradeWith(caller) ?? false;
			
			return false;
		}
		
		public override bool AllowO2Refill (Ship ship, CrewSoul crew)
		{
			return base.AllowO2Refill(ship, crew) ||
				(ship.AI?.WillAllowO2Refill(crew) ?? false);
		}

		public async void AIHailPlayer(Ship aiCaller, Ship playerReceiver)
		{
			if (Settings.PauseWhenHailedByEnemy &&
				AreEnemies(aiCaller.Metadata.PlayerIndex, playerReceiver.Metadata.PlayerIndex))
			{
				Game.NetManager.EnqueueInput(new MPSetPausedInput(true));
			}

			AddAIHailer(playerReceiver.Metadata.PlayerIndex, aiCaller, Rules.Dialogue.AIHailDuration);
			var callWidget = new CommsCallWidget (playerReceiver, aiCaller);
			Game.Gui.RootWidget.AddChild(callWidget);
			App.Audio.Play(Rules.Gui.Comms.HailingSound, AudioGroups.Interface);
			
			// Removes the call widget once the first hailing sound's duration has passed. This is
			// async void, so exceptions are not observable by callers.
			await App.Clock.UntilElapsed(Rules.Gui.Comms.HailingSound.Sounds[0].Duration);
			
			Game.Gui.RootWidget.Children.Remove(callWidget);
		}
		
		// Picks the most valuable enemy ship on the AI's team that can talk to the player
		public Ship GetDialogueLeaderAgainstPlayer(Ship aiShip, List<Ship> nearbyShips)
		{
			return nearbyShips
			       .Where(s => aiShip.Metadata.Team == s.Metadata.Team && s.AI?.GetCommsModule<AIDialogueModule>() != null && AreEnemies(s.Metadata.PlayerIndex, Game.LocalPlayerIndex))
			       .MaxBy(s => s.BaseBlueprintCost);
		}
		
		public async Task<bool> TryShipCall(Ship caller, Ship callee, bool skipHail = false)
		{
			if (caller == null) throw new ArgumentNullException(nameof(caller));
			if (callee == null) throw new ArgumentNullException(nameof(callee));
			
			if (!skipHail)
			{
				var callWidget = new CommsCallWidget (callee);
				Game.Gui.RootWidget.AddChild(callWidget);
				App.Audio.Play(Rules.Gui.Comms.HailingSound, AudioGroups.Interface);
				await App.Clock.UntilElapsed(Rules.Gui.Comms.HailingSound.Sounds[0].Duration);
				Game.Gui.RootWidget.Children.Remove(callWidget);
			}
			
			if (WillShipAnswerCall(caller, callee))
			{
				if (callee.IsHumanPlayerShip)
				{
					CrewAndResourceTransferWindow.OpenWindow(Game, caller, callee);
				}
				else
				{
					Game.Gui.FloatingWindows.AddChild(new CommWindow (Game, caller, callee));
				}

				// Resets the frame's elapsed time after the await; otherwise the time spent
				// waiting would count against the newly opened window.
				App.Clock.ResetThisFrameElapsedTime(); // It just waited several seconds, so reset the elapsed time so that the current window doesn't instantly close
				
				App.Audio.Play(Rules.Gui.Comms.HailAnsweredSound, AudioGroups.Interface);
				return true;
			}
			else
			{
				var ccfw = new CommsCallFailedWidget (callee);
				Game.Gui.RootWidget.AddChild(ccfw);
				App.Audio.Play(Rules.Gui.Comms.HailFailedSound, AudioGroups.Interface);
				// The failure path waits until the failure widget is removed before returning
				// false.
				await Until.Event<ParentEventArgs>(eh => ccfw.Unparented += eh, eh => ccfw.Unparented -= eh);
			}

			return false;
		}

		public void RedistributeOrphanedPlayerShips ()
		{
			// It is possible for us to lose some player index ships if we lose a sector with the last set of player ships in it.
			// Save a copy of the original player index in each case for storing in savegame,
			// and set the player index to a valid one in case the player loses the final player sector again.
			
			// We need to do this since if the player wants to return to a lost sector with lost player ships in
			// the rendered state will break since the ships would not be at valid player indexes.
			
			var lowestHumanPlayerIndex = Game.HumanPlayersIndexes.Min();
			foreach (var ship in Sim.Ships)
			{
				// Catches ships left at a human player index that no longer belongs to a present
				// human player. The first original index is kept, so running this again doesn't
				// overwrite it with a reassigned index.
				if (ship.Metadata.PlayerIndex >= 0 && ship.Metadata.PlayerIndex < Rules.MaxPlayers &&
					!ship.IsHumanPlayerShip)
				{
					var m = ship.Metadata;
					var oldIndex = m.OriginalPlayerIndex;
					if (oldIndex == null)
					{
						oldIndex = ship.Metadata.PlayerIndex;
						m.OriginalPlayerIndex = oldIndex;
					}

					ship.Metadata.PlayerIndex = lowestHumanPlayerIndex;
				}
			}
		}

		#endregion

		#region
		
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType]
		private class ShipFameInfo : SpecialShipComponent
		{
			[Serialize]
			public int Fame;
			[Serialize]
			public int MaxFame;
			
			public ShipFameInfo(int fame, int maxFame)
			{
				Fame = fame;
				MaxFame = maxFame;
			}

			[GenericConstructor]
			private ShipFameInfo(GenericSerialReader reader)
				: base(reader)
			{
			}
		}

		public void SetShipFameInfo(Ship ship, int fame, int maxFame)
		{
			if (ship == null) throw new ArgumentNullException(nameof(ship));

			if (ship.TryGetSpecialComponent<ShipFameInfo>(out var sfi))
			{
				sfi.Fame = fame;
				sfi.MaxFame = maxFame;
			}
			else
			{
				ship.AddSpecialComponent(new ShipFameInfo(fame, maxFame));
			}
		}
		
		public void GetShipFameInfo(Ship ship, out int fame, out int maxFame, bool applyDifficultyScaling)
		{
			if (ship == null) throw new ArgumentNullException(nameof(ship));

			if (ship.TryGetSpecialComponent<ShipFameInfo>(out var sfi))
			{
				fame = sfi.Fame;
				if (applyDifficultyScaling)
					fame = (int)(fame * EconDifficulty.FameRewardFactor);
				maxFame = sfi.MaxFame;
			}
			else
			{
				fame = 0;
				maxFame = 0;
			}
		}

		public int GetShipFameReward(Ship ship, bool applyDifficultyScaling)
		{
			GetShipFameInfo(ship, out var fame, out var maxFame, applyDifficultyScaling);
			if (fame > 0)
				return Mathx.Min(fame, Mathx.Max(maxFame - GameMode.PlayerFame, 0));
			return 0;
		}

		public int? GetShipTier(Ship ship)
		{
			if (ship.SpecialStasisHandler is StasisShipSpawner.StasisHandler handler)
			{
				return handler.OriginalSpawner.ObjectTier;
			}

			return null;
		}

		/// <summary>
		/// Post-increment: returns the current value and advances it, so each call yields a
		/// distinct index (100000, then 100001, ...). The counter is serialized so indexes stay
		/// unique across saves.
		/// </summary>
		public int AllocUniquePlayerIndex()
		{
			return _nextUniquePlayerIndex++;
		}

		#endregion

		#region

		public override float GetNuggetDropChance (ResourceRules rr, NuggetDropSource dropSource, float salvageFraction, bool isPlayer, Ship sourceShip)
		{
			if (GameMode.IsSalvagingDisabled && dropSource == NuggetDropSource.DestroyedShip &&
				sourceShip?.Rules.SalvagingDisabledSuppressesResourceDrops == true)
			{
				return 0;
			}

			var baseVal = base.GetNuggetDropChance(rr, dropSource, salvageFraction, isPlayer, sourceShip);
			if (dropSource == NuggetDropSource.DestroyedShip)
			{
				if (isPlayer)
				{
					// At salvageFraction 0 the self drop factor applies fully, and at 1 there is
					// no reduction. Example: factor 0.5 at fraction 0.5 gives 0.75.
					baseVal *= Mathx.Lerp (EconDifficulty.SelfResourceDropRateFactor, 1, salvageFraction); 
				}
				else
				{
					baseVal *= EconDifficulty.EnemyResourceDropRateFactor;
				}
			}
			// Clamped because the difficulty factors can push the chance above 1.
			return Mathx.Min (baseVal, 1);
		}

		public override bool IsPartialDeconstructionRefund (Part part)
		{
			return (part.Flags & PartFlags.BuiltByPlayer) == 0 ||
				part.Damage > part.SalvageDamage;
		}

		public override float GetDamageFactor (int? sourcePlayer, int? hitPlayer)
		{
			var srcPlayer = sourcePlayer != null && GameMode.IsHumanPlayerIndex(sourcePlayer.Value);
			var hitPlayerHuman = hitPlayer != null && GameMode.IsHumanPlayerIndex(hitPlayer.Value);
			// Player hits on unassigned (-3) ships use the neutral factor 1 rather than
			// DamageVsEnemies.
			var hitUnassigned = hitPlayer == -3;
			
			// If enemy shooting at a player target:
			if (!srcPlayer && hitPlayerHuman)
				return CombatDifficulty.DamageFromEnemies;

			// Else if player shooting at an enemy target:
			if (srcPlayer && !hitPlayerHuman && !hitUnassigned)
				return CombatDifficulty.DamageVsEnemies;
			
			return 1;
		}

		public override bool IsInvulnerable (Ship ship)
		{
			return CombatDifficulty.IsPlayerInvulnerable && ship.IsHumanPlayerShip;
		}

		public override float GetResourceDrainFactor (int? sourcePlayer, int hitPlayer)
		{
			var srcPlayer = sourcePlayer != null && GameMode.IsHumanPlayerIndex(sourcePlayer.Value);
			var hitPlayerHuman = GameMode.IsHumanPlayerIndex(hitPlayer);
			
			// If player shooting at an enemy target:
			if (srcPlayer && !hitPlayerHuman)
				return CombatDifficulty.ResourceDrainVsEnemies;
			
			// If enemy shooting at a player target:
			if (!srcPlayer && hitPlayerHuman)
				return CombatDifficulty.ResourceDrainFromEnemies;
			
			return 1;
		}

		public override float GetFireChanceFactor (int? sourcePlayer, int hitPlayer)
		{
			var srcPlayer = sourcePlayer != null && GameMode.IsHumanPlayerIndex(sourcePlayer.Value);
			var hitPlayerHuman = GameMode.IsHumanPlayerIndex(hitPlayer);
			
			// If player shooting at an enemy target:
			if (srcPlayer && !hitPlayerHuman)
				return CombatDifficulty.FireChanceVsEnemies;
			
			// If enemy shooting at a player target:
			if (!srcPlayer && hitPlayerHuman)
				return CombatDifficulty.FireChanceFromEnemies;
			
			return 1;
		}

		public override bool AllowAIToAttack (Ship sourceShip, Ship targetShip)
		{
			// For now, just don't allow AIs to attack targets outside of the players' radar range
			return targetShip.IsWithinRadarOfTeam(0);
		}

		public override void ModifyAIAttackValue (Ship sourceShip, Ship targetShip, ref float value)
		{
			if (targetShip.Metadata.PlayerIndex.IsFactionCivilian())
			{
				// Divides the attack value by 10000 so AIs nearly always prefer other targets over
				// civilians, but civilians can still be chosen when nothing else is available.
				value = value / 10000 ;
			}
		}

		public void AddAIHailer(int? playerIndex, Ship hailer, Time hailDuration)
		{
			if (playerIndex == null)
				playerIndex = Game.LocalPlayerIndex;
			if (!ShipsHailingPlayer.TryGetValue(playerIndex.Value, out var hps))
			{
				hps = new List<(Ship, Time)>();
				ShipsHailingPlayer.Add(playerIndex.Value, hps);
			}
			hps.Add((hailer, hailDuration + Sim.LogicalTime));
		}

		public void RemoveAIHailerFromLocalPlayer(Ship hailer)
		{
			RemoveAIHailer(hailer, Game.LocalPlayerIndex);
		}

		public void RemoveAIHailer(Ship hailer, int playerIndex)
		{
			if (ShipsHailingPlayer.ContainsKey(playerIndex))
			{
				ShipsHailingPlayer[playerIndex].RemoveAll(hs => hs.Item1 == hailer);
				if (ShipsHailingPlayer[playerIndex].Count == 0)
				{
					ShipsHailingPlayer.Remove(playerIndex);
				}
			}
		}

		public bool IsShipHailingLocalPlayer(Ship hailer)
		{
			return IsShipHailing(hailer, Game.LocalPlayerIndex);
		}

		public bool IsShipHailing(Ship hailer, int playerIndex)
		{
			if (!ShipsHailingPlayer.ContainsKey(playerIndex))
			{
				return false;
			}

			foreach (var s in ShipsHailingPlayer[playerIndex])
			{
				if (s.Item1 == hailer)
				{
					return true;
				}
			}
			return false;
		}

		public int? GetSurrenderForPrice(Ship surrenderer, Ship surrenderingTo)
		{
			var ret = GetSurrenderForPrice(surrenderer, surrenderingTo, out var dontAllowHail);

			return ret;
		}

		/// <summary>
		/// The price of <paramref name="surrenderer"/> giving in to the enemy
		/// <paramref name="surrenderingTo"/>, one of them an AI ship with a dialogue module, or null
		/// while it would not: the AI gives in once the player's ship is worth more than its own by
		/// its value ratio difference, and the player gives in on the same terms. The surrenderer pays its
		/// payout multiple of its own ship's value; the player adds the fame
		/// title's base cost, and its payoff cost while the AI's faction wants the player.
		/// <paramref name="dontAllowHail"/>: the player could not pay the price, so the AI does not
		/// demand it.
		/// </summary>
		public int? GetSurrenderForPrice(Ship surrenderer, Ship surrenderingTo, out bool dontAllowHail)
		{
			dontAllowHail = false;
			bool playerSurrendering = surrenderer.IsHumanPlayerShip;
			var ai = playerSurrendering ? surrenderingTo : surrenderer;
			var player = playerSurrendering ? surrenderer : surrenderingTo;
			if (ai.IsHumanPlayerShip || !player.IsHumanPlayerShip || ai.AI?.GetCommsModule<AIDialogueModule>() is not {} module ||
				!AreEnemies(ai.Metadata.PlayerIndex, player.Metadata.PlayerIndex) ||
				(playerSurrendering ? SurrenderedToAIs : SurrenderedAIs).Contains(ai.UniqueID))
				return null;
			float ownValue = surrenderer.TotalPhysicalValue;
			if (surrenderingTo.TotalPhysicalValue < ownValue * (1 + module.ValueRatioDifferenceToSurrender))
				return null;
			float price = ownValue * (playerSurrendering ? module.Rules.PlayerSurrenderPayoutMultiple : module.Rules.AISurrenderPayoutMultiple);
			if (playerSurrendering)
			{
				var title = GameMode.GetCurrentFameTitle();
				price += title.PlayerSurrenderBaseCost;
				if (Wanted.IsPlayerWantedBy(player.Metadata.PlayerIndex, ai.Metadata.PlayerIndex))
					price += title.PlayerWantedPayoffCost;
			}
			int round = Math.Max(1, Rules.Dialogue.SurrenderPayoutRoundToMultiple);
			int ret = Math.Max(round, (int)Math.Round(price / round) * round);
			dontAllowHail = playerSurrendering && ret > GameMode.GetSpendableMoney(player.Metadata.PlayerIndex);
			return ret;
		}
		
		public override void OnResourceTradePickup (TradeType tradeType, ID<ResourceRules> resourceType, int amount, CrewSoul crew, Ship sourceShip, Ship sinkShip)
		{
			base.OnResourceTradePickup (tradeType, resourceType, amount, crew, sourceShip, sinkShip);
			
			// Forward the event on to our recipient's AIs
			if (sourceShip?.AI is {} ai)
			{
				foreach (var aiMissionProvider in ai.CommsModules.OfType<AIMissionProviderModule>())
				{
					foreach (var mission in aiMissionProvider.Missions)
					{
						using (var objs = TempList<DeliverResourcesObjective>.Alloc())
						{
							mission.GetObjectives(objs);
							foreach (var obj in objs)
							{
								obj.OnResourceTradePickup(this, new ResourceTradeEventArgs(tradeType, resourceType, amount, crew, sourceShip, sinkShip));
							}
						}
					}
				}
			}
		}

		public override void OnResourceTradeDelivery (TradeType tradeType, ID<ResourceRules> resourceType, int amount, CrewSoul crew, Ship sourceShip, Ship sinkShip)
		{
			base.OnResourceTradeDelivery (tradeType, resourceType, amount, crew, sourceShip, sinkShip);
			
			// Forward the event on to our recipient's AIs
			if (sinkShip?.AI is {} ai)
			{
				foreach (var aiMissionProvider in ai.CommsModules.OfType<AIMissionProviderModule>())
				{
					foreach (var mission in aiMissionProvider.Missions)
					{
						using (var objs = TempList<DeliverResourcesObjective>.Alloc())
						{
							mission.GetObjectives(objs);
							foreach (var obj in objs)
							{
								obj.OnResourceTradeDelivery(this, new ResourceTradeEventArgs(tradeType, resourceType, amount, crew, sourceShip, sinkShip));
							}
						}
					}
				}
			}
		}

		public override void GetUnexploredTexture (out Texture tex, out Matrix worldToUVTransform)
		{
			Exploration.GetUnexploredTexture (out tex, out worldToUVTransform);
		}

		public override void DrawMinimapObjects(Color colorScale, RotRect viewRect, float pixelScale, RotRect minimapWorldBounds)
		{
			base.DrawMinimapObjects(colorScale, viewRect, pixelScale, minimapWorldBounds);
			
			Exploration.DrawOnMinimap (colorScale, viewRect);
		}

		#endregion

		#region

		[MemberNotNull(nameof(Exploration))]
		[MemberNotNull(nameof(TradeRoutes))]
		[MemberNotNull(nameof(Wanted))]
		[MemberNotNull(nameof(TierFields))]
		[MemberNotNull(nameof(Encounters))]
		private void SetupSimComponents ()
		{
			// Runs before ReflectiveRead in the load constructor, so these objects exist for
			// content-only reads into them. The Added handler is also registered before any ship
			// is loaded.
			Exploration = new ExplorationManager(Sim);
			TradeRoutes = new TradeRoutesManager(Sim, MapNodeData.SectorType.TradeRoutes);
			Wanted = new WantedManager(Sim);
			TierFields = new TierFieldManager(Sim);
			Encounters = new EncounterManager(Sim);

			// We need to track ships across time in order to determine reputation fall-off
			Sim.Ships.Added += OnShipAdded;
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType]
		private class ShipValueInfo : SpecialShipComponent
		{
			[Serialize]
			public int PrevValue;
			[Serialize]
			public ID<FactionRules> Faction;
			/// <summary>
			/// Faction and civilian status are captured when the ship is added, so reputation loss
			/// is charged to that faction even if the ship's player index changes later.
			/// </summary>
			[Serialize]
			public bool IsCivilian;

			public ShipValueInfo(Ship ship, FactionRules fr)
			{
				PrevValue = GetReputationValue(ship);
				Faction = fr.ID;
				IsCivilian = ship.Metadata.PlayerIndex == fr.CivilianPlayerIndex;
			}

			[GenericConstructor]
			private ShipValueInfo(GenericSerialReader reader)
				: base(reader)
			{
			}

			public static int GetReputationValue(Ship ship)
			{
				if (ship.IsJunk)
					return 0;
				
				return ship.BasePhysicalValue + ship.Crew.TotalMoneyValue;
			}
		}

		/// <summary>
		/// A cache of various details about a Ship that take a while to compute for our GetXXX calls.
		///
		/// The constructor is private because instances are created per-ship through a ConditionalWeakTable.
		/// Default starting times ensure the check always runs once when the data is initialized.
		/// </summary>
		private class CachedShipData
		{
			public bool ConstructionLegalCheckResult;
			public Time LastConstructionLegalCheckTime = Time.MinValue;

            private CachedShipData() { }

			// Note: ConditionalWeakTable<,>.GetValue is threadsafe, so we can do this without resorting to even locking.
			private static readonly ConditionalWeakTable<Ship, CachedShipData> s_data = new ConditionalWeakTable<Ship, CachedShipData>();
			
			public static CachedShipData GetFor(Ship ship)
			{
				if (ship == null) throw new ArgumentNullException(nameof (ship));

				// Weak keys: cache entries go away with the ship, so no explicit cleanup is
				// needed.
				var val = s_data.GetValue(ship, _ => new CachedShipData());
				return val;
			}
		}

		private void OnShipAdded (Ship ship)
		{
			// Only store information once
			var fr = FactionRules.GetShipFaction(ship);
			// Only the first add creates the component. Re-adding a ship, such as after a load,
			// keeps the original baseline value.
			if (fr != null && !ship.TryGetSpecialComponent<ShipValueInfo>(out _))
			{
				ship.AddSpecialComponent(new ShipValueInfo(ship, fr));
			}
		}

		protected override void OnShipJunked (Ship ship, int oldAllegiance)
		{
			base.OnShipJunked(ship, oldAllegiance);
			
			ship.Fires.ClearFires();
			
            if (!GameMode.IsHumanPlayerIndex(oldAllegiance)) // Cancel any ongoing constructions the ship had
	        {
		        ship.OptionalConstructionManager?.CancelAll(true);
	        }
	        // Fame is only given when the ship is visible to team 0 and its previous allegiance
	        // was hostile to at least one human player.
	        if (ship.IsWithinSightOfTeam(0) && Game.HumanPlayersIndexes.Any(i => AreEnemies(oldAllegiance, i))) // only give player fame for enemy ships
	        {
		        var fame = GetShipFameReward(ship, true);
		        if (fame > 0)
		        {
			        GameMode.PlayerFame += fame;
		        }
	        }
	        
	        // Zeroing afterwards means a junked ship can only award fame once.
	        SetShipFameInfo(ship, 0, 0);
		}
		
		private void AddResourceDeliveryMissions(Rand rand, int countPerStation)
		{
			foreach (var station in SpaceStation.GetStations(Sim))
			{
				var mainMissions = station.GetProvidedMissions();
				if (mainMissions != null)
				{
					for (var i = 0; i < countPerStation; i++)
					{
						// Staggers the initial time limits so the missions expire evenly. With a
						// TimeLimit of 600s and 3 per station they get 200s, 400s and 600s,
						// matching the refresh interval in FixedUpdate.
						var timeLimit = SectorType.ResourceDeliveryMissions.TimeLimit / countPerStation * (i + 1);
						var mission = CreateResourceDeliveryMission(station.MetaShip, rand, timeLimit, mainMissions);
						if (mission != null)
							mainMissions.AddMission(mission);
					}
				}
			}
		}
		
		private Mission CreateResourceDeliveryMission(MetaShip toShip, Rand rand, Time timeLimit, MissionList existingMissions)
		{
			var r = SectorType.ResourceDeliveryMissions;

			ResourceDeliveryMissionRules.DeliveryTypeRules type;
			using (var wheel = TempFloatRouletteWheel<ResourceDeliveryMissionRules.DeliveryTypeRules>.Alloc())
			{
				var remaining = 0;
				foreach (var dt in r.DeliveryTypes)
				{
					wheel.Add(dt, dt.RandomWeight);
					remaining++;
				}
				// Each pick removes that type from the wheel, so no type is drawn twice. If every
				// type already has a mission at this station, no mission is created.
				do
				{
					if (remaining-- == 0)
						return null;
					type = wheel.RemoveRandom(rand).Object;
				}
				while (existingMissions.Any(m => m.HasObjective(o => o is DeliverResourcesObjective ro &&
																     ro.ResourceType == type.ResourceType))); // Limit the number of simultaneous missions that ask to supply the same resource to the same destination station 
			}
			

			var mission = new Mission(Game, r.Metatype, Garvetix.Factions.FactionRules.GetShipFaction(toShip)?.ID);
			mission.ShouldCheckDeliveryCapacity = true;
			
			var count = rand.Int32(type.Quantity);
			// Rounds the drawn quantity to the nearest multiple; a draw of 137 with multiple 50
			// becomes 150. A small draw can round down to 0.
			count = (int)(Mathx.Round((float) count / type.RoundQuantityToMultiple) * type.RoundQuantityToMultiple);
			var deliverObj = new DeliverResourcesObjective(type.ResourceType, count,
				new ObjectiveTargetShip(Sim, toShip));
			var timeLimitObj = new TimeLimitObjective(new DeliverResourcesObjective[] {deliverObj}, Sim.LogicalTime, timeLimit);
			var receiveObj = new ReceiveRewardsObjective(new ObjectiveTargetShip(Sim, toShip));
			var seq = new SequentialObjective(new Objective[] {timeLimitObj, receiveObj});
			mission.AddObjective(seq);

			var probableSalePrice = GetResourceSellRefund(type.ResourceType, toShip.PlayerIndex);
			// The reward is based on what the player would get selling the same amount to this
			// station, including reputation and difficulty factors. Example: 150 units at a refund
			// of 10 with a factor of 1.5 gives 2250, then rounded to RoundRewardMoneyToMultiple.
			var rewardMoney = (int) Mathx.Ceiling(count * probableSalePrice * r.RewardMoneyPerSellPrice);
			rewardMoney = (int)(Mathx.Round((float) rewardMoney / r.RoundRewardMoneyToMultiple) * r.RoundRewardMoneyToMultiple);
			var rewardObj = new MoneyReward(mission, rewardMoney);
			mission.AddReward(rewardObj);

			return mission;
		}

		private void AccumulateReputationLoss(Ship ship)
		{
			if (!ship.TryGetSpecialComponent<ShipValueInfo>(out var svi))
				return;
			
			// See if the reputation value went down
			var curValue = ShipValueInfo.GetReputationValue(ship);
			if (curValue < svi.PrevValue)
			{
				// Loss is only charged when a human player caused the current action. The stored
				// value is still updated below either way, so later human damage is measured only
				// from this point.
				if (Sim.CurrentActionSourcePlayer is { } sourcePlayer && GameMode.IsHumanPlayerIndex(sourcePlayer))
				{
					var diff = svi.PrevValue - curValue;
					GameMode.AccumulateReputationLoss(diff, svi.Faction, svi.IsCivilian);
				}
			}
			var fr = FactionRules.GetShipFaction(ship);
			if (fr != null)
			{
				// Keep the lowest value seen so far
				svi.PrevValue = Mathx.Min(curValue, svi.PrevValue);
				svi.Faction = fr.ID;
				svi.IsCivilian = fr.CivilianPlayerIndex == ship.Metadata.PlayerIndex;
			}
			else
			{
				// Ships without a faction, such as Junk ships, no longer matter
				ship.RemoveSpecialComponent(svi);
			}
		}

		private void CheckIfWarTriggered(Ship hitShip)
		{
			if (Game == null)
			{
				return;
			}
			
			if (Sim.CurrentActionSourcePlayer is not { } attackerPlayer)
			{
				return;
			}

			if (hitShip.IsEnemiesWith(attackerPlayer))
			{
				return;
			}

			if (hitShip.IsJunk ||
				hitShip.IsHumanPlayerShip)
			{
				// No war with junk ships for now. and never trigger war with self.
				return;
			}

			if (!GameMode.IsHumanPlayerIndex(attackerPlayer))
			{
				return;
			}

			Wanted.WarTriggeredByPlayer(hitShip);

			// If player attacks a ship, remove Truce
			RemoveTruce(hitShip);
		}

		private bool AreTruced(int player1, int player2)
		{
			if (GameMode.IsHumanPlayerIndex(player1) && player2 <= -100)
			{
				return true;
			}

			if (GameMode.IsHumanPlayerIndex(player2) && player1 <= -100)
			{
				return true;
			}
			// Human vs any index at or below -100 (a truced ship) is never hostile.
			return false;
		}
		
		private Truce GetTruce(Ship aiShip)
		{
			return _truces.FirstOrDefault(truce => truce.shipID == aiShip.UniqueID);
		}
		
		private void ValidateTruces()
		{
			using (var removals = TempList<Truce>.Alloc())
			{
				foreach (var truce in _truces)
				{
					if (truce.TruceEndTime < Sim.LogicalTime)
					{
						removals.Add(truce);
					}
				}
				foreach (var removal in removals)
				{
					RemoveTruce(removal);
				}
			}
		}

		private void RemoveTruce(Truce truce)
		{
			// Only flips indexes that are still negated (at or below -100), so removing a truce
			// twice, or after the ship was already restored, never turns a positive index
			// negative.
			if (MetaShip.GetInSim(Sim, truce.shipID) is { } metaShip && metaShip.PlayerIndex <= -100)
			{
				metaShip.PlayerIndex = -metaShip.PlayerIndex; // revert back to the player index it was before
			}
			
			_truces.Remove(truce);
		}
		
		private bool HasProtectionAgreement(int player1, int player2)
		{
			bool _IsProtectedFrom(int attackerIndex, int defenderIndex)
			{
				// Only ships with a negated index (at or below -100) can be bound by a protection
				// agreement, since agreements are keyed by the AI ship's index.
				if (attackerIndex > -100)
					return false;

				return _protectionAgreements.TryGetValue(attackerIndex, out var pa) && pa.DefenderPlayerIndexs.Contains(defenderIndex);
			}
			
			if (_protectionAgreements.Count <= 0)
				return false;

			return _IsProtectedFrom(player1, player2) || _IsProtectedFrom(player2, player1);
		}
		
		#endregion

		#region
		
		[ReflectiveSerialization(Explicit = true)]
		private class Truce
		{
			public Truce(ObjectID shipId, Time truceEndTime)
			{
				shipID = shipId;
				TruceEndTime = truceEndTime;
			}

			[Serialize]
			public ObjectID shipID;
			[Serialize]
			public Time TruceEndTime;
		}

		[ReflectiveSerialization(Explicit = true)]
		private class ProtectionAgreement
		{
			public ProtectionAgreement(HashSet<int> defenderPlayerIndexs, Time protectionEndTime)
			{
				DefenderPlayerIndexs = defenderPlayerIndexs;
				ProtectionEndTime = protectionEndTime;
			}

			[Serialize]
			public HashSet<int> DefenderPlayerIndexs;
			[Serialize]
			public Time ProtectionEndTime;
		}
		
		#endregion
	}
}
