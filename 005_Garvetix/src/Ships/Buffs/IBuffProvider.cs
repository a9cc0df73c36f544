/*
 * Paired buff contracts whose self-referencing generic constraints let each side name the other's
 * concrete type. A provider gives its part, an approximate area, whether to buff a receiver's part
 * and by what value, a change event, and hooks for receivers being added or removed. A receiver
 * gives its part and rect, and gets calls per BuffType.
 */
using System;
using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships.Buffs;

internal interface IBuffProvider<TBuffProvider, TBuffReceiver>
	where TBuffProvider : IBuffProvider<TBuffProvider, TBuffReceiver>
	where TBuffReceiver : IBuffReceiver<TBuffProvider, TBuffReceiver>
{
	event EventHandler<EventArgs> BuffValueChanged;

	PartInfo PartInfo { get; }

	IntRect ApproximateArea { get; }

	bool ShouldBuff(PartInfo receiver);

	float GetBuffValue(PartInfo receiver);

	void OnBuffReceiverAdded(TBuffReceiver receiver);

	void OnBuffReceiverRemoved(TBuffReceiver receiver);
}

/// <summary>
/// TBuffProvider is contravariant here, so a receiver typed for a base provider can stand where a
/// derived provider type is expected.
/// </summary>
internal interface IBuffReceiver<in TBuffProvider, TBuffReceiver>
	where TBuffProvider : IBuffProvider<TBuffProvider, TBuffReceiver>
	where TBuffReceiver : IBuffReceiver<TBuffProvider, TBuffReceiver>
{
	PartInfo PartInfo { get; }
	IntRect Rect { get; }

	void OnBuffAdded(BuffType buffType, float buffValue);
	void OnBuffUpdated(BuffType buffType, float buffValue);
	void OnBuffRemoved(BuffType buffType);
	void OnBuffProviderAdded(BuffType buffType, TBuffProvider provider);
	void OnBuffProviderRemoved(BuffType buffType, TBuffProvider provider);
}
