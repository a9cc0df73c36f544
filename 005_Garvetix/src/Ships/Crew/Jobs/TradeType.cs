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
		PrePurchasedReturn
	}
}
