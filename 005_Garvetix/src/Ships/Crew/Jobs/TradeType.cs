namespace Garvetix.Ships.Crew.Jobs
{
	internal enum TradeType
	{
		None,
		Buy,
		BuyBack,
		Sell,
		SellBack,
		NpcTrade,
		PrePurchased,
		PrePurchasedReturn,
		/// <summary>Resources paid for like a Buy and refunded like one; no trade makes it yet.</summary>
		Recycle
	}
}
