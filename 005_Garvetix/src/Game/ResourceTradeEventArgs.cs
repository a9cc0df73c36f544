using System;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;

namespace Garvetix.Game
{
	/// <summary>
	/// A crew member's resource trade step: the resources were picked up at the source or delivered
	/// to the sink.
	/// </summary>
	internal class ResourceTradeEventArgs : EventArgs
	{
		public ResourceTradeEventArgs(TradeType tradeType, ID<ResourceRules> resourceType, int amount, CrewSoul crew, Ship? sourceShip, Ship? sinkShip)
		{
			TradeType = tradeType;
			ResourceType = resourceType;
			Amount = amount;
			Crew = crew;
			SourceShip = sourceShip;
			SinkShip = sinkShip;
		}

		/// <summary>
		/// The kind of trade (buying, selling, a pre-purchase ...).
		/// </summary>
		public TradeType TradeType { get; }

		/// <summary>
		/// The resource traded.
		/// </summary>
		public ID<ResourceRules> ResourceType { get; }

		/// <summary>
		/// The quantity picked up or delivered in this step.
		/// </summary>
		public int Amount { get; }

		/// <summary>
		/// The crew member carrying the resources.
		/// </summary>
		public CrewSoul Crew { get; }

		/// <summary>
		/// The ship the resources come from, or null when the source is not on a ship.
		/// </summary>
		public Ship? SourceShip { get; }

		/// <summary>
		/// The ship the resources go to, or null when the sink is not on a ship.
		/// </summary>
		public Ship? SinkShip { get; }
	}
}
