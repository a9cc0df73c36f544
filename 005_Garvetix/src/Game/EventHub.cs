using System;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling.Events;

namespace Garvetix.Game
{
	/// <summary>
	/// The game's events that outlive any one simulation: sim ticks, trades, discoveries, fame and
	/// reputation changes. Objectives and other long-lived listeners subscribe here instead of on a
	/// <see cref="SimRoot"/>, which is replaced at every jump. The game and its objects raise them
	/// through the On... methods.
	/// </summary>
	internal class EventHub
	{
		/// <summary>
		/// Raised after each fixed update (tick) of the game's current simulation.
		/// </summary>
		public event EventHandler<SimRoot>? Tick;

		/// <summary>
		/// Raised when a crew member picks up traded resources at their source.
		/// </summary>
		public event EventHandler<ResourceTradeEventArgs>? ResourceTradePickup;

		/// <summary>
		/// Raised when a crew member delivers traded resources to their sink.
		/// </summary>
		public event EventHandler<ResourceTradeEventArgs>? ResourceTradeDelivery;

		/// <summary>
		/// Raised when the player's fame changes, with the old and the new fame.
		/// </summary>
		public event EventHandler<ValueChangedEventArgs<int>>? PlayerFameChanged;

		/// <summary>
		/// Raised when a faction's reputation changes.
		/// </summary>
		public event EventHandler<(ID<FactionRules> Faction, int OldReputation, int NewReputation)>? FactionReputationChanged;

		/// <summary>
		/// Raised when a landmark becomes discovered.
		/// </summary>
		public event EventHandler<Landmark>? LandmarkDiscovered;

		/// <summary>
		/// Raised when a point of interest becomes discovered.
		/// </summary>
		public event EventHandler<POIDoodad>? POIDiscovered;

		/// <summary>
		/// A free event for testing objectives by hand; nothing in the game's own flow raises it.
		/// </summary>
		public event EventHandler<EventArgs>? DebugEvent;

		public void OnTick(SimRoot sim)
		{
			Tick?.Invoke(this, sim);
		}

		public void OnResourceTradePickup(TradeType tradeType, ID<ResourceRules> resourceType, int amount, CrewSoul crew, Ship? sourceShip, Ship? sinkShip)
		{
			ResourceTradePickup?.Invoke(this, new ResourceTradeEventArgs(tradeType, resourceType, amount, crew, sourceShip, sinkShip));
		}

		public void OnResourceTradeDelivery(TradeType tradeType, ID<ResourceRules> resourceType, int amount, CrewSoul crew, Ship? sourceShip, Ship? sinkShip)
		{
			ResourceTradeDelivery?.Invoke(this, new ResourceTradeEventArgs(tradeType, resourceType, amount, crew, sourceShip, sinkShip));
		}

		public void OnPlayerFameChanged(int oldFame, int newFame)
		{
			PlayerFameChanged?.Invoke(this, new ValueChangedEventArgs<int>(oldFame, newFame));
		}

		public void OnFactionReputationChanged(ID<FactionRules> faction, int oldReputation, int newReputation)
		{
			FactionReputationChanged?.Invoke(this, (faction, oldReputation, newReputation));
		}

		public void OnLandmarkDiscovered(Landmark landmark)
		{
			LandmarkDiscovered?.Invoke(this, landmark);
		}

		public void OnPOIDiscovered(POIDoodad poi)
		{
			POIDiscovered?.Invoke(this, poi);
		}
	}
}
