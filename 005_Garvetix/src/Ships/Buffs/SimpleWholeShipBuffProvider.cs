namespace Garvetix.Ships.Buffs;

/// <summary>
/// Provides a buff value to the whole ship.
/// </summary>
internal class SimpleWholeShipBuffProvider : IBuffProvider
{
	/// <summary>
	/// Ships the same value to every receiver it is handed, in any area.
	/// </summary>
	private float p_buffValue;

	public event EventHandler<EventArgs> BuffValueChanged;

	public string DebugName { get; private set; }
	public float BuffValue { get => p_buffValue; set
		{
			if (!value.Equals(p_buffValue))
			{
				p_buffValue = value;
				// Fires only on an actual change, so the manager recomputes receivers only when
				// needed.
				BuffValueChanged?.Invoke(this, EventArgs.Empty);
			}
		} }

	public SimpleWholeShipBuffProvider(float buffValue, string debugName = null)
	{
		DebugName = debugName ?? nameof(SimpleWholeShipBuffProvider);
		BuffValue = buffValue;
	}

	bool IBuffProvider.ShouldBuff(IBuffReceiver receiver)
	{
		return true;
	}

	float IBuffProvider.GetBuffValue(IBuffReceiver receiver)
	{
		return BuffValue;
	}

	void IBuffProvider.OnBuffReceiverAddedToArea(BuffManager buffManager, IBuffReceiver receiver, int? areaKey)
	{
		// Accepts every receiver offered.
		buffManager.ProvideBuff(this, receiver);
	}

	void IBuffProvider.OnBuffReceiverRemoved(IBuffReceiver receiver)
	{

	}
}
