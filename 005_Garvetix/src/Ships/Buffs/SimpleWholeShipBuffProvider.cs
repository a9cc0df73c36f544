namespace Garvetix.Ships.Buffs;

/// <summary>
/// Provides a buff value to the whole ship (see
/// <see cref="BuffManager{TBuffProvider, TBuffReceiver}.AddWholeShipBuffProvider"/>).
/// </summary>
internal class SimpleWholeShipBuffProvider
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
}
