/*
 * Carries one ship's surrender to another for a price as a serialized multiplayer input, and
 * applies it only after checking it again on execution. Execute takes whichever of the pair is not
 * the human ship as the AI side, requires its dialogue comms module, then asks the career sim mode
 * manager for the current surrender price and drops the input if the sent price strays too far
 * from it. A human surrendering pays, and is cleared of wanted status or given truces; an AI
 * surrendering gets a truce and a protection agreement. A human receiving the surrender has the
 * price split among all human players.
 */
using System;
using System.Linq;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.AI.CommsModules;
using Garvetix.Ships.AI.StrategyModules;
using Halfling;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Modes.Career;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ShipSurrendered")]
internal class MPShipSurrenderedInput : MPInput
{
	[Serialize]
	public Ship Surrenderer { get; private set; }

	[Serialize]
	public Ship SurrenderingTo { get; private set; }

	[Serialize]
	public int SurrenderPrice { get; private set; }

	public MPShipSurrenderedInput(Ship surrenderer, Ship surrenderingTo, int surrenderPrice)
	{
		// Only positive prices can be built here; Execute checks the received values again before
		// using them.
		if (surrenderPrice <= 0)
		{
			throw new ArgumentOutOfRangeException("surrenderPrice");
		}
		Surrenderer = surrenderer;
		SurrenderingTo = surrenderingTo;
		SurrenderPrice = surrenderPrice;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		if (SurrenderPrice < 0 || Surrenderer == null || SurrenderingTo == null)
		{
			return;
		}
		// When the surrenderer is human, the AI side is the ship surrendered to; otherwise it is
		// the surrenderer itself, and target is the other ship.
		Ship ship = (Surrenderer.IsHumanPlayerShip ? SurrenderingTo : Surrenderer);
		Ship target = (Surrenderer.IsHumanPlayerShip ? Surrenderer : SurrenderingTo);
		if (ship.AI == null)
		{
			return;
		}
		AIDialogueModule commModule = ship.AI.GetCommsModule<AIDialogueModule>();
		if (commModule == null)
		{
			return;
		}
		// The cast assumes the surrenderer's sim runs in career mode.
		CareerSimModeManager careerSimModeManager = (CareerSimModeManager)Surrenderer.Sim.Mode;
		// A null price means the manager offers no surrender between these two ships, so the input
		// does nothing.
		int? surrenderForPrice = careerSimModeManager.GetSurrenderForPrice(Surrenderer, SurrenderingTo);
		if (!surrenderForPrice.HasValue)
		{
			return;
		}
		// Relative gap between expected and sent price, e.g. expected 1000 and sent 900 gives
		// |100/1000| = 0.1, which must not exceed the rules' buffer.
		float priceDeviation = Mathx.Abs((float)(surrenderForPrice.Value - SurrenderPrice) / (float)surrenderForPrice.Value);
		if (priceDeviation > careerSimModeManager.Rules.Dialogue.SurrenderValidCheckBufferMult)
		{
			return;
		}
		if (Surrenderer.IsHumanPlayerShip)
		{
			careerSimModeManager.SurrenderedToAIs.Add(ship.UniqueID);
			// The executing player pays, so the price comes off their money as a negative amount.
			game.GetPlayerState(playerIndex, true).AddMoney(-SurrenderPrice);
			// A faction team only loses its wanted status against the player; a team with no
			// faction instead gets a truce with each of its ships.
			FactionRules faction = FactionRules.GetFaction(SurrenderingTo.Metadata.Team);
			if (faction != null)
			{
				careerSimModeManager.Wanted.RemoveFactionFromWanting(faction.ID);
			}
			else
			{
				foreach (Ship teamShip in careerSimModeManager.Sim.Ships.Where((Ship s) => s.Metadata.Team == ship.Metadata.Team))
				{
					careerSimModeManager.AddTruce(teamShip, careerSimModeManager.Rules.Dialogue.PlayerSurrenderDuration);
				}
			}
		}
		else
		{
			// Stops this AI from offering to surrender to the player again.
			commModule.WouldConsiderSurrenderingToPlayer = false;
			if (ship.AI != null)
			{
				FactionRules factionRules = FactionRules.GetFaction(ship.Metadata.Team);
				if (factionRules == null)
				{
					// AI ships with no faction are given a module to exit the sector after
					// surrendering.
					ship.AI.AddModule(new AIExitSectorModule());
				}
			}
			careerSimModeManager.SurrenderedAIs.Add(ship.UniqueID);
			careerSimModeManager.AddTruce(ship, careerSimModeManager.Rules.Dialogue.AISurrenderDuration);
			careerSimModeManager.AddProtectionAgreement(ship, target, careerSimModeManager.Rules.Dialogue.AISurrenderDuration);
		}
		if (SurrenderingTo.IsHumanPlayerShip)
		{
			using TempList<PlayerState> tempList = TempList<PlayerState>.Alloc();
			game.GetHumanPlayerStates(tempList, true);
			// Integer division drops the remainder, e.g. 100 among 3 players pays 33 each.
			int share = SurrenderPrice / tempList.Count;
			foreach (PlayerState playerState in (System.Collections.Generic.List<PlayerState>)tempList)
			{
				playerState.AddMoney(share);
			}
		}
		else
		{
			// Stops this AI from accepting another surrender from the player.
			commModule.WouldConsiderAcceptingSurrenderFromPlayer = false;
		}
	}
}
