using Halfling.Gui.Triggers.TweenTriggers;

namespace Halfling.Gui.Components.Triggers;

/// <summary>
/// Adds a tween trigger's influencers to a widget's animator, each weighted by
/// <paramref name="weightFunc"/>.
/// </summary>
public delegate void AddInfluencersCallback(Widget widget, InfluencerWeightFunc weightFunc);
