using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Halfling.Network;

namespace Garvetix.Modes
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true, TypeFieldName = "Class", ValueFieldName = "ID")]
	[SerialDerivedType(TypeName = "None")]
	internal class SimModeManager : IDisposable, IGenericSerializable
	{
		// Core properties
		public SimRoot Sim { get; }
		public GameRoot Game => Sim.Game;

		// Descendant-controlled properties
		public virtual bool AllowLastPartDeletion => false;

		public virtual Time? TimeRemaining => null;

		/// <summary>
		/// The ship each player keeps from being culled, by messenger ID (set through
		/// MPSetCullLockInput and when a player starts a new ship).
		/// </summary>
		public Dictionary<MessengerID, Ship> CullLocks { get; } = new Dictionary<MessengerID, Ship>();

		public SimModeManager(SimRoot sim)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));

			Sim = sim;
			// The mode hears of every ship of the sim that turns junk, whatever turned it.
			Sim.Ships.Added += ship => ship.Metadata.PlayerIndexChanged += OnShipPlayerIndexChanged;
			Sim.Ships.Removed += ship => ship.Metadata.PlayerIndexChanged -= OnShipPlayerIndexChanged;
		}

		// Timekeeping
		public virtual void Dispose() { }
		public virtual void Update() { }
		public virtual void FixedUpdate() { }

		// Initialization
		public virtual void InitSimRoot() { }
		public virtual void OnSimStarting(bool loaded) { }

		// Input
		public virtual void Input() { }
		public virtual void OnInputTick(Time dt) { }
		public virtual void Draw() { }

		// Multiplayer
		public virtual void GetIntegrityHash(IntegrityHash iHash) { }

		// Allegiance management
		/// <remarks>
		/// Must be fully deterministic.
		/// </remarks>
		public virtual bool AreEnemies(int player1, int player2)
		{
			// -3 is checked first, so it is never an enemy, even of -2.
			if (player1 == -3 || player2 == -3)
				return false;
			// -2 is an enemy of every player except -3.
			if (player1 == -2 || player2 == -2)
				return true;
			// -1 is neither enemy nor ally of anyone.
			if (player1 == -1 || player2 == -1)
				return false;

			// Without a Game, the player index is used as its own team.
			int team1 = Game?.GetPlayerState(player1).Team ?? player1;
			int team2 = Game?.GetPlayerState(player2).Team ?? player2;
			return team1 != team2;
		}

		/// <summary>
		/// Any negative index (-1, -2 or -3) is never an ally, not even of itself.
		/// </summary>
		public virtual bool AreAllies(int player1, int player2)
		{
			if (player1 == -3 || player2 == -3)
				return false;
			if (player1 == -2 || player2 == -2)
				return false;
			if (player1 == -1 || player2 == -1)
				return false;

			int team1 = Game?.GetPlayerState(player1).Team ?? player1;
			int team2 = Game?.GetPlayerState(player2).Team ?? player2;
			return team1 == team2;
		}

		public virtual bool CanDamage(int sourcePlayer, int targetPlayer, HealthType? healthType, bool isExplicitlyTargeted, bool isSameShip)
		{
			// Enemies and -3 can be hit by another ship; explicit targeting also allows hits on
			// non-enemies and one's own ship when CanAttack agrees.
			return
				(!isSameShip && AreEnemies(sourcePlayer, targetPlayer)) ||
				(targetPlayer == -3 && !isSameShip) ||
				(isExplicitlyTargeted && CanAttack(sourcePlayer, targetPlayer));
		}

		public virtual bool CanAttack(int sourcePlayer, int targetPlayer)
		{
			return true;
		}

		public virtual bool IsShipSignificant(Ship ship)
		{
			return ship.Commands.HasCommandParts && ship.Crew.Count > 0;
		}

		public virtual bool IsConstructionLegalFor(Ship ship)
		{
			return true;
		}

		public virtual int GetSaleRefund(int baseCost)
		{
			return baseCost;
		}

		/// <summary>
		/// The refund for selling <paramref name="ware"/>, by a player or not; by default the same
		/// as for its cost.
		/// </summary>
		public virtual int GetSaleRefund(IRefundable ware, bool isPlayer)
		{
			return GetSaleRefund(ware.Cost);
		}

		/// <summary>
		/// Whether <paramref name="playerIndex"/> may start a new ship at <paramref name="worldLoc"/>;
		/// when not, <paramref name="errorText"/> says why.
		/// </summary>
		public virtual bool AllowStartNewShip(int playerIndex, Vector2 worldLoc, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(true)] out string errorText)
		{
			errorText = null;
			return true;
		}

		/// <summary>
		/// Whether <paramref name="playerIndex"/> may salvage the parts of <paramref name="ship"/>:
		/// by default any ship that is not an enemy's.
		/// </summary>
		public virtual bool CanSalvage(int playerIndex, Ship ship, bool deterministic)
		{
			return !AreEnemies(playerIndex, ship.Metadata.PlayerIndex);
		}

		/// <summary>
		/// The team of <paramref name="playerIndex"/>; without a game, the index itself.
		/// </summary>
		public virtual int GetTeamFromPlayerIndex(int playerIndex)
		{
			return Game?.GetPlayerState(playerIndex).Team ?? playerIndex;
		}

		/// <summary>
		/// How many of <paramref name="quantity"/> units of <paramref name="rr"/> it takes to repair a
		/// part that has lost <paramref name="damageFraction"/> of its health (salvage damage not
		/// counted): the resource's repair cost rate (the player's own, where the data gives it),
		/// rounded up, so any damage to a part with a repair cost needs at least one unit.
		/// </summary>
		public virtual int GetRepairCost(Resources.ResourceRules rr, int quantity, float damageFraction, bool isPlayer)
		{
			var rates = rr.DropRates;
			float rate = isPlayer ? rates.PlayerPartRepairCost ?? rates.PartRepairCost : rates.PartRepairCost;
			return (int)Math.Ceiling(quantity * damageFraction * rate);
		}

		/// <summary>
		/// The money value of the resources a part spawns with; free unless the mode charges for them.
		/// </summary>
		public virtual int GetSpawnedResourceCost(PartRules part, Func<Data.ID<PartToggleGuiRules>, int?> getToggleMode)
		{
			return 0;
		}

		/// <summary>
		/// The money value of a flex storage stack of <paramref name="resourceType"/> spawned with a
		/// ship; free unless the mode charges for it.
		/// </summary>
		public virtual int GetSpawnedFlexResourceCost(Resources.ResourceRules resourceType)
		{
			return 0;
		}

		/// <summary>
		/// Whether crew who can't reach an airlock may drop the resource they carry on the spot
		/// rather than walk it out; by default they walk it out.
		/// </summary>
		public virtual bool AllowDeleteCarriedResource(Crew.CrewSoul crew)
		{
			return false;
		}

		/// <summary>
		/// How construction on <paramref name="ship"/> is paid for and carried out. Unless a mode
		/// says otherwise, parts are bought with credits and appear at once.
		/// </summary>
		public virtual ConstructionMode GetConstructionMode(Ship ship)
		{
			return ConstructionMode.InstantCredits;
		}

		/// <summary>
		/// Whether construction on <paramref name="ship"/> may go ahead now, and if not why.
		/// </summary>
		public virtual ConstructionLegality GetConstructionLegality(Ship ship)
		{
			return IsConstructionLegalFor(ship) ? ConstructionLegality.Legal : ConstructionLegality.IllegalUnknown;
		}

		/// <summary>
		/// Ships of allied players help build each other.
		/// </summary>
		public virtual bool CanShipHelpWithConstruction(Ship helper, Ship underConstruction)
		{
			return AreAllies(helper.Metadata.PlayerIndex, underConstruction.Metadata.PlayerIndex);
		}

		/// <summary>
		/// The price of one unit of a resource; <paramref name="sourcePlayerIndex"/> is the
		/// player buying it, when there is one.
		/// </summary>
		public virtual int GetResourceBuyCost(Data.ID<Resources.ResourceRules> resourceType, int? sourcePlayerIndex = null)
		{
			return GameApp.Rules.GetResourceRules(resourceType).BuyPrice;
		}

		/// <summary>
		/// What selling one unit of a resource gives back: its price, through
		/// <see cref="GetSaleRefund"/>.
		/// </summary>
		public virtual int GetResourceSellRefund(Data.ID<Resources.ResourceRules> resourceType, int? destPlayerIndex = null)
		{
			return GetSaleRefund(GameApp.Rules.GetResourceRules(resourceType).BuyPrice);
		}

		public virtual bool IsInvulnerable(Ship ship)
		{
			return false;
		}

		public virtual bool CanStartFire(Ship ship)
		{
			return true;
		}

		public virtual bool TeamHasUnlimitedRadar(int team)
		{
			return false;
		}

		/// <summary>
		/// Scales damage from <paramref name="sourcePlayer"/> to <paramref name="hitPlayer"/>; a
		/// null player is no player's (debris, the environment).
		/// </summary>
		public virtual float GetDamageFactor(int? sourcePlayer, int? hitPlayer)
		{
			return 1f;
		}

		public virtual float GetFireChanceFactor(int? sourcePlayer, int hitPlayer)
		{
			return 1f;
		}

		public virtual float GetResourceDrainFactor(int? sourcePlayer, int hitPlayer)
		{
			return 1f;
		}

		public virtual bool AllowFreeBuild => false;

		public virtual void OnShipSpawned(Ship ship, bool isInitSpawn) { }

		protected virtual void OnShipJunked(Ship ship, int oldAllegiance) { }

		/// <summary>
		/// A ship that turns junk (-3) is handed to <see cref="OnShipJunked"/> with the allegiance
		/// it had.
		/// </summary>
		private void OnShipPlayerIndexChanged(object? sender, Halfling.Events.ValueChangedEventArgs<int> e)
		{
			if (e.NewValue == -3)
				OnShipJunked(((ShipMetadata)sender!).Ship, e.OldValue);
		}

		/// <summary>
		/// The text shown over a ship under the mouse: its name, in <paramref name="nameColor"/>
		/// when given. Modes add their lines below it.
		/// </summary>
		public virtual string GetShipMouseOverText(Ship ship, Halfling.Graphics.Color? nameColor)
		{
			string name = Halfling.StringTools.EscapeForXml(ship.Metadata.ShipName ?? "");
			if (nameColor is { } color)
			{
				// The markup takes channels from 0 to 255, as elsewhere in the game's text.
				int r = (int)Math.Round(color.R * 255f), g = (int)Math.Round(color.G * 255f),
					b = (int)Math.Round(color.B * 255f), a = (int)Math.Round(color.A * 255f);
				return $"<color r='{r}' g='{g}' b='{b}' a='{a}'><b>{name}</b></color>";
			}
			return $"<b>{name}</b>";
		}

		/// <summary>
		/// The same text at a font size, for modes that add lines of their own size.
		/// </summary>
		public virtual string GetShipMouseOverText(Ship ship, int fontSize)
		{
			return GetShipMouseOverText(ship, null);
		}

		/// <summary>
		/// The chance that a unit of <paramref name="rr"/> is left behind as a nugget, from the
		/// resource's drop rates: for parts and storage between the destroyed rate (nothing
		/// salvaged) and the salvaged rate (<paramref name="salvageFraction"/> 1); a player's
		/// own rates, where the data gives them, apply to the player's ships.
		/// </summary>
		public virtual float GetNuggetDropChance(Resources.ResourceRules rr, NuggetDropSource dropSource, float salvageFraction, bool isPlayer, Ship sourceShip)
		{
			var rates = rr.DropRates;
			switch (dropSource)
			{
				case NuggetDropSource.Part:
					return Halfling.Mathx.Lerp(
						isPlayer ? rates.PlayerPartDestroyed ?? rates.PartDestroyed : rates.PartDestroyed,
						isPlayer ? rates.PlayerPartSalvaged ?? rates.PartSalvaged : rates.PartSalvaged,
						salvageFraction);
				case NuggetDropSource.Storage:
					return Halfling.Mathx.Lerp(
						isPlayer ? rates.PlayerStorageDestroyed ?? rates.StorageDestroyed : rates.StorageDestroyed,
						isPlayer ? rates.PlayerStorageSalvaged ?? rates.StorageSalvaged : rates.StorageSalvaged,
						salvageFraction);
				case NuggetDropSource.Crew:
					return (isPlayer ? rates.PlayerCrewKilled ?? rates.CrewKilled : rates.CrewKilled) ?? 0f;
				default:
					throw new ArgumentOutOfRangeException(nameof(dropSource));
			}
		}

		public virtual bool AllowAddCrew(Ship ship, bool automatic)
		{
			return true;
		}

		/// <summary>
		/// Whether crew may leave <paramref name="ship"/>, and whether their cost comes back.
		/// </summary>
		public virtual bool AllowRemoveCrew(Ship ship, bool automatic, out bool givesRefund)
		{
			givesRefund = true;
			return true;
		}

		/// <summary>
		/// Whether crew with no ship left to live on may be removed from the game.
		/// </summary>
		public virtual bool AllowCullHomelessCrew(Crew.CrewSoul crew)
		{
			return true;
		}

		public virtual int GetMaxAdditionalPlayerCrew(int playerIndex)
		{
			return int.MaxValue;
		}

		public virtual bool AllowO2Refill(Ship ship, Crew.CrewSoul crew)
		{
			return AreAllies(ship.Metadata.PlayerIndex, crew.PlayerIndex);
		}

		public virtual bool AllowResourceTrade(Ship caller, Ship callee)
		{
			return AreAllies(caller.Metadata.PlayerIndex, callee.Metadata.PlayerIndex);
		}

		public virtual bool DontUsePlayerNuggetsForConstruction(Ship ship)
		{
			return false;
		}

		public virtual bool IsPartialDeconstructionRefund(Part part)
		{
			return false;
		}

		public virtual bool IsHumanPlayerAllegiance(int playerIndex)
		{
			return Game.Mode.IsHumanPlayerIndex(playerIndex);
		}

		/// <summary>
		/// Whether a landmark shows on a team's radar; null leaves it to the usual sight rules.
		/// </summary>
		public virtual bool? IsLandmarkOnRadarOfTeam(bool isDiscovered, int team)
		{
			return null;
		}

		public virtual Simulation.Stasis.StasisMode GetShipStasisMode(Ship ship)
		{
			return Simulation.Stasis.StasisMode.Normal;
		}

		public virtual void OnShieldDamaged(Ship ship, Ships.Parts.Defenses.ArcShield shield, int damage) { }

		public virtual void OnResourceTradePickup(Ships.Crew.Jobs.TradeType tradeType, Data.ID<Resources.ResourceRules> resourceType, int amount, Crew.CrewSoul crew, Ship sourceShip, Ship sinkShip) { }

		public virtual void OnResourceTradeDelivery(Ships.Crew.Jobs.TradeType tradeType, Data.ID<Resources.ResourceRules> resourceType, int amount, Crew.CrewSoul crew, Ship sourceShip, Ship sinkShip) { }

		/// <summary>
		/// Used for all determinism-related slots.
		/// </summary>
		public virtual bool DoesShipHaveSight(Ship ship)
		{
			// Junk ships still see if they are significant.
			return !ship.IsJunk || ship.IsSignificant;
		}

		public virtual bool IsShipOnRadar(Ship ship, int team)
		{
			return true;
		}

		public virtual bool AllowCullShip(Ship ship)
		{
			return true;
		}

		public virtual void OnPartDamaged(Ship ship, Part part, int damage)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			if (part == null)
				throw new ArgumentNullException(nameof(part));
		}

		public virtual void OnPartDestroyed(Ship ship, Part part)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			// Damage can leave a ship insignificant, so its owner is recomputed after each loss.
			SetReducedAllegiance(ship, null);
		}

		/// <summary>
		/// A ship split into <paramref name="oldShip"/> and <paramref name="newShips"/>; by default
		/// as <see cref="OnShipSplit(Ship, List{Ship})"/>.
		/// </summary>
		public virtual void OnShipSplit(Ship oldShip, IReadOnlyList<Ship> newShips)
		{
			OnShipSplit(oldShip, newShips as List<Ship> ?? new List<Ship>(newShips));
		}

		public virtual void OnShipSplit(Ship oldShip, List<Ship> newShips)
		{
			if (oldShip == null)
				throw new ArgumentNullException(nameof(oldShip));
			if (newShips == null)
				throw new ArgumentNullException(nameof(newShips));

			// Both the remnant and each fragment are reassigned, since any piece may have lost its
			// crew or command parts.
			SetReducedAllegiance(oldShip, null);
			foreach (Ship newShip in newShips)
				SetReducedAllegiance(newShip, oldShip);
		}

		/// <summary>
		/// A crew member died at <paramref name="worldLoc"/>, aboard <paramref name="wasOnShip"/>
		/// (null when out in space); the ship's allegiance is worked out again, since it may have
		/// lost the last of its crew.
		/// </summary>
		public virtual void OnCrewKilled(Crew.CrewSoul crew, Vector2 worldLoc, Ship wasOnShip, Ship wasAssignedToShip)
		{
			if (crew == null)
				throw new ArgumentNullException(nameof(crew));

			if (wasOnShip != null)
				SetReducedAllegiance(wasOnShip, null);
		}

		/// <summary>
		/// Gives <paramref name="ship"/>, reduced from <paramref name="originalShip"/> (null: from
		/// itself), its reduced allegiance, and its assigned crew theirs when the mode gives one.
		/// </summary>
		private void SetReducedAllegiance(Ship ship, Ship originalShip)
		{
			ship.Metadata.PlayerIndex = GetAllegianceForReducedShip(ship, originalShip, out int? crewAllegiance);
			if (crewAllegiance != null)
				foreach (Crew.CrewSoul crew in ship.Crew.Assigned)
					crew.PlayerIndex = crewAllegiance.Value;
		}

		/// <summary>
		/// The allegiance of <paramref name="ship"/>, reduced from <paramref name="originalShip"/>
		/// (by damage or a split); <paramref name="updateCrewAllegiance"/> is the allegiance its crew
		/// take on, or null to leave them. By default as <see cref="GetAllegianceForReducedShip(Ship)"/>,
		/// crew left alone.
		/// </summary>
		public virtual int GetAllegianceForReducedShip(Ship ship, Ship originalShip, out int? updateCrewAllegiance)
		{
			updateCrewAllegiance = null;
			return GetAllegianceForReducedShip(ship);
		}

		/// <summary>
		/// Returns -3 for a ship that has lost significance and has no crew, or has no command
		/// parts and only defensive weapons (or none, since All is true on empty); otherwise keeps
		/// the owner.
		/// </summary>
		public virtual int GetAllegianceForReducedShip(Ship ship)
		{
			if (ship.IsSignificant) return ship.Metadata.PlayerIndex;
			if (ship.Crew.Count == 0 ||
				(!ship.Commands.HasCommandParts && ship.Weapons.All(w => w.Rules.IsDefensiveOnly)))
				return -3;
			else
				return ship.Metadata.PlayerIndex;
		}

		public virtual Vector2 GetFtlJumpInLocation()
		{
			return Vector2.Zero;
		}

		public virtual bool TeamHasUnlimitedSight(int team)
		{
			return false;
		}

		/// <summary>
		/// Adds the sight circles the mode gives <paramref name="team"/> besides its ships': by
		/// default those of <see cref="GetCustomSightCircles(int, ICollection{ValueTuple{Circle, object}})"/>.
		/// </summary>
		public virtual void GetCustomSightCircles(int team, ICollection<Circle> sightCircles)
		{
			var withSources = new List<(Circle, object)>();
			GetCustomSightCircles(team, withSources);
			foreach (var (circle, _) in withSources)
				sightCircles.Add(circle);
		}

		/// <summary>
		/// Adds the sight circles the mode gives <paramref name="team"/>, each with the object it
		/// comes from.
		/// </summary>
		public virtual void GetCustomSightCircles(int team, ICollection<(Circle, object)> sightCircles) { }

		public virtual void ClampAIDestination(Ship ship, ref Vector2 avoidanceLoc) { }

		public virtual bool AllowAIToAttack(Ship sourceShip, Ship targetShip)
		{
			return true;
		}

		public virtual void ModifyAIAttackValue(Ship sourceShip, Ship targetShip, ref float value) { }

		public virtual bool AllowUnlimitedSelfDestruct()
		{
			return false;
		}

		public virtual bool AllowRepairDebt(int playerIndex, out ITextProvider message)
		{
			message = null;
			return false;
		}
		/// <summary>
		/// Convenience overload that drops the message.
		/// </summary>
		public bool AllowRepairDebt(int playerIndex)
			=> AllowRepairDebt(playerIndex, out _);

		public virtual bool AllowBuyFuelDebt(int playerIndex)
		{
			return false;
		}

		/// <returns>Center-aligned</returns>
		public virtual IEnumerable<RotRect> GetMinimapViewRects(Direction minimapRot)
		{
			return Enumerable.Empty<RotRect>();
		}
		public virtual void DrawMinimapObjects(float pixelScale) { }

		/// <summary>
		/// Draws the mode's objects on the minimap showing <paramref name="minimapWorldBounds"/>,
		/// with <paramref name="viewRect"/> the part of the world in view; by default as
		/// <see cref="DrawMinimapObjects(float)"/>.
		/// </summary>
		public virtual void DrawMinimapObjects(Halfling.Graphics.Color colorScale, RotRect viewRect, float pixelScale, RotRect minimapWorldBounds)
		{
			DrawMinimapObjects(pixelScale);
		}

		/// <summary>
		/// The texture that covers the unexplored parts of the simulation on the minimap, and the
		/// transform from world to its UV space; none by default.
		/// </summary>
		public virtual void GetUnexploredTexture(out Halfling.Graphics.Texture tex, out Halfling.Graphics.Matrix worldToUVTransform)
		{
			tex = null;
			worldToUVTransform = Halfling.Graphics.Matrix.Identity;
		}

		public virtual void OnPlayerLeft(int playerIndex, MessengerID playerID) { }

		public virtual void OnDebugMenus(QuickGui gui) { }

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
			=> WriteTo(writer);
		/// <summary>
		/// Serializes reflectively; the class is marked Explicit, so only members opted in are
		/// written.
		/// </summary>
		protected virtual void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.ReflectiveWrite(this);
		}
	}
}
