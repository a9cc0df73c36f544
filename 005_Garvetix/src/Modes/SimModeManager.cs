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

		public SimModeManager(SimRoot sim)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));

			Sim = sim;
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
		public virtual int GetResourceBuyCost(Data.ID<Resources.ResourceRules> resourceType, int? sourcePlayerIndex)
		{
			return GameApp.Rules.GetResourceRules(resourceType).BuyPrice;
		}

		/// <summary>
		/// What selling one unit of a resource gives back: its price, through
		/// <see cref="GetSaleRefund"/>.
		/// </summary>
		public virtual int GetResourceSellRefund(Data.ID<Resources.ResourceRules> resourceType, int? destPlayerIndex)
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
			ship.Metadata.PlayerIndex = GetAllegianceForReducedShip(ship);
		}

		public virtual void OnShipSplit(Ship oldShip, List<Ship> newShips)
		{
			if (oldShip == null)
				throw new ArgumentNullException(nameof(oldShip));
			if (newShips == null)
				throw new ArgumentNullException(nameof(newShips));

			// Both the remnant and each fragment are reassigned, since any piece may have lost its
			// crew or command parts.
			oldShip.Metadata.PlayerIndex = GetAllegianceForReducedShip(oldShip);
			foreach (Ship newShip in newShips)
				newShip.Metadata.PlayerIndex = GetAllegianceForReducedShip(newShip);
		}

		public virtual void OnCrewKilled(Ship ship, Ships.Crew.Crewman crewman)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			if (crewman == null)
				throw new ArgumentNullException(nameof(crewman));

			ship.Metadata.PlayerIndex = GetAllegianceForReducedShip(ship);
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

		public virtual void GetCustomSightCircles(int team, ICollection<Circle> sightCircles) { }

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
