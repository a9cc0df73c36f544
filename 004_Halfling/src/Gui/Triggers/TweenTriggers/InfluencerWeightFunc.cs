namespace Halfling.Gui.Triggers.TweenTriggers
{
	/// <summary>
	/// Gets the current weight (0 to 1) of a tween trigger's influence, or null once the tween is
	/// over and the influencers it added should go.
	/// </summary>
	public delegate float? InfluencerWeightFunc();
}
