/*
 * Tracks, for one buff type, which providers buff which receivers, and turns each receiver's set
 * of providers into a single clamped value. A provider registers areas: a rectangle goes into a
 * spatial tree of provider areas, and a null area puts the provider in a whole-ship list.
 * Receivers go into a second tree by their rect. Overlaps are only reported to callers and
 * providers; a link is made only by ProvideBuff and undone by RemoveBuff or by removing either
 * side. Every link change and every provider value-changed event recomputes the affected receivers
 * and fires OnBuffAdded, OnBuffUpdated or OnBuffRemoved on them.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Pooling;
using Mathx = Halfling.Mathx;

namespace Garvetix.Ships.Buffs;

internal class BuffManager
{
	/// <summary>
	/// Per-provider bookkeeping: the provider's registered areas and the receivers it currently
	/// buffs, mirrored by ReceiverInfo.Providers on the other side of each link.
	/// </summary>
	private class ProviderInfo
	{
		public readonly IBuffProvider               Provider;
		public readonly List<ProviderArea>          Areas     = new List<ProviderArea>();
		public readonly List<ReceiverInfo>          Receivers = new List<ReceiverInfo>();

		public ProviderInfo( IBuffProvider provider )
		{
			Provider = provider;
		}
	}

	private class ProviderArea
	{
		public readonly ProviderInfo Info;
		/// <summary>
		/// Key in the provider tree, or null for a whole-ship area; RemoveProviderArea finds areas
		/// by comparing this key.
		/// </summary>
		public          int?         TreeKey;

		public ProviderArea( ProviderInfo info )
		{
			Info = info;
		}
	}

	private class ReceiverInfo
	{
		public readonly IBuffReceiver        Receiver;
		public readonly List<ProviderInfo> Providers = new List<ProviderInfo>();
		public          int                TreeKey;
		/// <summary>
		/// Null while no provider is linked; UpdateReceiverValue compares the old and new null-ness
		/// to choose which receiver callback fires.
		/// </summary>
		public          float?              Value;

		public ReceiverInfo( IBuffReceiver receiver )
		{
			Receiver  = receiver;
		}
	}

    public BuffType BuffType { get; }

    public BuffManager(BuffType buffType)
    {
        if (buffType == null)
            throw new ArgumentException(null, nameof(buffType));
        BuffType      = buffType;
    }

	private readonly Dictionary< IBuffProvider,  ProviderInfo > _providers = new Dictionary<IBuffProvider, ProviderInfo>();
	private readonly Dictionary< IBuffReceiver,  ReceiverInfo > _receivers = new Dictionary<IBuffReceiver, ReceiverInfo>();

	private readonly GeoTree< ProviderArea, Rect >              _providerTree    = new GeoTree<ProviderArea, Rect>();
	/// <summary>
	/// Holds one entry per null-area registration, so a provider with two whole-ship areas appears
	/// twice and is offered each new receiver twice.
	/// </summary>
	private readonly List< ProviderInfo >                       _wholeShipProviders = new List<ProviderInfo>();
	private readonly GeoTree< ReceiverInfo, Rect >              _receiverTree    = new GeoTree<ReceiverInfo, Rect>();

    /// <summary>
    /// The provider must already be added with AddBuffProvider, or the indexer throws
    /// KeyNotFoundException. Returns the tree key, or null for a whole-ship area. Candidates are
    /// receivers whose rects intersect the area, or every receiver for a whole-ship area, minus
    /// those this provider already buffs. No link is made here; the caller picks receivers and
    /// calls ProvideBuff.
    /// </summary>
    public int? AddProviderArea( IBuffProvider provider, Rect? area, ICollection< IBuffReceiver > intersectingReceivers )
    {
        ProviderInfo info = _providers[provider];
        var providerArea = new ProviderArea(info);
        info.Areas.Add(providerArea);

		// Pooled temporary list, returned to the pool when the using scope ends.
		using var intersecting = TempList< Geo< ReceiverInfo, Rect > >.Alloc();
		if (area is { } rectArea)
		{
			providerArea.TreeKey = _providerTree.AddGetKey(providerArea, rectArea);
			_receiverTree.FindIntersectsWithApproximate(rectArea, intersecting);
		}
		else
		{
			_wholeShipProviders.Add(info);
			_receiverTree.GetGeos(intersecting);
		}
		for ( int i = 0 ; i < intersecting.Count ; i++ )
		{
			var receiverInfo = intersecting[i].Object;
			if ( !info.Receivers.Contains(receiverInfo) )
				intersectingReceivers.Add(receiverInfo.Receiver);
		}

        return providerArea.TreeKey;
    }

    /// <summary>
    /// Drops the first area whose key equals areaKey from the provider's list; a null key also
    /// removes one whole-ship list entry. Links the provider already has to receivers are left in
    /// place.
    /// </summary>
    public void RemoveProviderArea( IBuffProvider provider, int? areaKey )
    {
        if (_providers.TryGetValue(provider, out var areaInfo))
        {
            int areaIndex = areaInfo.Areas.FindIndex(a => a.TreeKey == areaKey);
            if (areaIndex >= 0)
                areaInfo.Areas.RemoveAt(areaIndex);
        }
        if (areaKey is { } key)
        {
            _providerTree.Remove(key);
        }
        else
        {
			_wholeShipProviders.Remove(_providers[provider]);
        }
    }


	public void AddBuffProvider( IBuffProvider provider )
	{
		if ( provider == null )  throw new ArgumentNullException(nameof(provider));

		var info = new ProviderInfo(provider);
		_providers.Add(provider, info);
		provider.BuffValueChanged += OnProviderValueChanged;
	}

	/// <summary>
	/// The event is unsubscribed first so no value change recomputes receivers mid-removal.
	/// Receivers are snapshotted before the list is cleared, so the loop can notify both sides
	/// without iterating a list it changes. Each receiver is recomputed after its link is gone, so
	/// one left with no providers gets OnBuffRemoved.
	/// </summary>
	public void RemoveBuffProvider( IBuffProvider provider )
	{
		if ( provider == null )  throw new ArgumentNullException(nameof(provider));

		ProviderInfo providerInfo = _providers[provider];
		provider.BuffValueChanged -= OnProviderValueChanged;

		using ( var receivers = TempList< ReceiverInfo >.Alloc(providerInfo.Receivers) )
		{
			providerInfo.Receivers.Clear();
			for ( int i = 0 ; i < receivers.Count ; i++ )
			{
				ReceiverInfo receiverInfo = receivers[i];
				receiverInfo.Providers.Remove(providerInfo);
				receiverInfo.Receiver.OnBuffProviderRemoved(this.BuffType, provider);
				provider.OnBuffReceiverRemoved(receiverInfo.Receiver);
				UpdateReceiverValue(receiverInfo);
			}
		}
		_providers.Remove(provider);
		// Each area undoes its own registration: tree areas by key, whole-ship areas one list
		// entry each.
		foreach (var area in providerInfo.Areas)
		{
			if (area.TreeKey is { } key)
			{
				_providerTree.Remove(key);
			}
			else
			{
				_wholeShipProviders.Remove(providerInfo);
			}
		}
	}



	/// <summary>
	/// Puts the receiver in the tree first, so ProvideBuff can find it during the callbacks. It is
	/// then offered to each provider area whose rect intersects its own, with that area's key, and
	/// to each whole-ship entry, with a null key. No link is made here, so a provider that wants to
	/// buff it has to call ProvideBuff.
	/// </summary>
	public void AddBuffReceiver( IBuffReceiver receiver )
	{
		if ( receiver == null )  throw new ArgumentNullException(nameof(receiver));

		ReceiverInfo info = new ReceiverInfo(receiver);
		_receivers.Add(receiver, info);

		Rect rect = receiver.Rect;
		info.TreeKey     = _receiverTree.AddGetKey(info, rect);

		using (var providers = TempList< Geo< ProviderArea, Rect > >.Alloc())
		{
			_providerTree.FindIntersectsWithApproximate(rect, providers);
			for ( int i = 0 ; i < providers.Count ; i++ )
			{
				var geo = providers[i];
				var area = geo.Object;
				area.Info.Provider.OnBuffReceiverAddedToArea(this, receiver, area.TreeKey);
			}

			for (int i = 0; i < _wholeShipProviders.Count; i++)
			{
				_wholeShipProviders[i].Provider.OnBuffReceiverAddedToArea(this, receiver, null);
			}
		}
	}

	/// <summary>
	/// Unlinks every provider, then recomputes with an empty provider list. That yields null and
	/// fires OnBuffRemoved if the receiver had a value, before the receiver leaves the dictionary
	/// and the tree.
	/// </summary>
	public void RemoveBuffReceiver( IBuffReceiver receiver )
	{
		if ( receiver == null )  throw new ArgumentNullException(nameof(receiver));

		ReceiverInfo receiverInfo = _receivers[receiver];

		using ( var providers = TempList< ProviderInfo >.Alloc(receiverInfo.Providers) )
		{
			receiverInfo.Providers.Clear();
			for ( int i = 0 ; i < providers.Count ; i++ )
			{
				ProviderInfo providerInfo = providers[i];
				providerInfo.Receivers.Remove(receiverInfo);
				providerInfo.Provider.OnBuffReceiverRemoved(receiver);
				receiver.OnBuffProviderRemoved(this.BuffType, providerInfo.Provider);
			}
		}
		UpdateReceiverValue(receiverInfo);

		_receivers.Remove(receiver);
		_receiverTree.Remove(receiverInfo.TreeKey);
	}

    /// <summary>
    /// Throws InvalidOperationException if either side is unregistered. Linking the same pair twice
    /// adds two list entries, so that provider's value is combined twice.
    /// </summary>
    public void ProvideBuff(IBuffProvider provider, IBuffReceiver receiver)
    {
        if (!_providers.TryGetValue(provider, out var providerInfo) || !_receivers.TryGetValue(receiver, out var recInfo))
        {
            throw new InvalidOperationException();
        }
        providerInfo.Receivers.Add(recInfo);
        recInfo.Providers.Add(providerInfo);
        receiver.OnBuffProviderAdded(this.BuffType, provider);
        UpdateReceiverValue(recInfo);
    }

    public void RemoveBuff(IBuffProvider provider, IBuffReceiver receiver)
    {
        if (!_providers.TryGetValue(provider, out var providerInfo) || !_receivers.TryGetValue(receiver, out var recInfo))
        {
            throw new InvalidOperationException();
        }
        providerInfo.Receivers.Remove(recInfo);
        recInfo.Providers.Remove(providerInfo);
        receiver.OnBuffProviderRemoved(this.BuffType, provider);
        UpdateReceiverValue(recInfo);
    }

	// Can be O(n) for number of providers.
	public bool IsBuffedBy( IBuffReceiver receiver, IBuffProvider provider )
	{
		if (receiver == null)  throw new ArgumentNullException(nameof(receiver));
		if (provider == null)  throw new ArgumentNullException(nameof(provider));

		// An unregistered receiver gives false here, while GetBuffProviders would throw for it.
		if (!_receivers.TryGetValue(receiver, out var receiverInfo))
			return false;

		foreach (ProviderInfo info in receiverInfo.Providers)
		{
			if ( info.Provider == provider )
				return true;
		}
		return false;
	}

	/// <summary>
	/// Appends to the caller's collection without clearing it, and returns the receiver's current
	/// combined value, which is null when nothing buffs it.
	/// </summary>
	public float? GetBuffProviders( IBuffReceiver receiver, ICollection<IBuffProvider> providers )
	{
		if ( receiver == null )  throw new ArgumentNullException(nameof(receiver));
		if (providers == null)  throw new ArgumentNullException(nameof(providers));

		var receiverInfo = _receivers[receiver];
		foreach ( var provider in receiverInfo.Providers )
		{
			providers.Add(provider.Provider);
		}

		return receiverInfo.Value;
	}

	public void GetBuffReceivers( IBuffProvider provider, ICollection< (IBuffReceiver receiver, float value) > receivers )
	{
		if ( provider == null )  throw new ArgumentNullException(nameof(provider));
		if (receivers == null)  throw new ArgumentNullException(nameof(receivers));

		var providerInfo = _providers[provider];
		foreach (ReceiverInfo receiverInfo in providerInfo.Receivers)
		{
			// A linked receiver was recomputed after its link was added, while it had at least one
			// provider, so its Value is non-null.
			receivers.Add((receiverInfo.Receiver, receiverInfo.Value!.Value));
		}
	}

	/// <summary>
	/// Spatial query only: returns receivers that overlap the area whether or not they are buffed,
	/// appended to the caller's collection.
	/// </summary>
	public void GetBuffReceiversForArea( Rect area, ICollection< IBuffReceiver > receivers )
	{
		if (receivers == null)  throw new ArgumentNullException(nameof(receivers));

		using var gatheredReceivers = TempList< Geo< ReceiverInfo, Rect > >.Alloc();
		_receiverTree.FindIntersectsWithApproximate(area, gatheredReceivers);

		for (int i = 0; i < gatheredReceivers.Count; i++)
		{
			receivers.Add(gatheredReceivers[i].Object.Receiver);
		}
	}

	/// <summary>
	/// The sender must be a registered provider; every receiver it currently buffs is recomputed.
	/// </summary>
	private void OnProviderValueChanged(object sender, EventArgs e)
	{
		var provider = (IBuffProvider)sender;
		var info = _providers[provider];

		// Affected receivers.
		for (int i = 0; i < info.Receivers.Count; i++)
		{
			var receiverInfo = info.Receivers[i];
			UpdateReceiverValue(receiverInfo);
		}
	}

	/// <summary>
	/// Old and new values pick the callback: null to value fires OnBuffAdded, value to value fires
	/// OnBuffUpdated even when the value is unchanged, value to null fires OnBuffRemoved, and null
	/// to null fires nothing.
	/// </summary>
	private void UpdateReceiverValue( ReceiverInfo receiverInfo )
	{
		var newReceiverValue = CalculateReceiverValue(receiverInfo);

		var oldReceiverValue = receiverInfo.Value;
		receiverInfo.Value = newReceiverValue;

		if (newReceiverValue != null)
		{
			if ( oldReceiverValue != null )
				receiverInfo.Receiver.OnBuffUpdated(this.BuffType, newReceiverValue.Value);
			else
				receiverInfo.Receiver.OnBuffAdded(this.BuffType, newReceiverValue.Value);
		}
		else
		{
			if ( oldReceiverValue != null )
				receiverInfo.Receiver.OnBuffRemoved(this.BuffType);
		}
	}

	private float? CalculateReceiverValue( ReceiverInfo receiverInfo, float? extraProviderValue = null )
	{
		return CalculateReceiverValue(receiverInfo.Providers, receiverInfo.Receiver, extraProviderValue);
	}

    /// <summary>
    /// Folds each provider's GetBuffValue for this receiver, plus an optional extra value, with the
    /// type's combine mode. It then applies value^Exponent * Multiplier + BaseValue and clamps.
    /// Example in Add mode with providers 2 and 3, Exponent 2, Multiplier 0.5 and BaseValue 1: 5
    /// becomes 25, then 12.5, then 13.5, then it is clamped. With no providers and no extra value
    /// the result is null and the transform is skipped.
    /// </summary>
    private float? CalculateReceiverValue(IList<ProviderInfo> providers, IBuffReceiver receiver, float? extraProviderValue = null)
    {
        float? value = null;
        for ( int i = 0 ; i < providers.Count ; i++ )
        {
            IBuffProvider provider = providers[i].Provider;
            var buffValue = provider.GetBuffValue(receiver);
            value = CombineBuffValues(value, buffValue);
        }

        if (extraProviderValue != null)
        {
            value = CombineBuffValues(value, extraProviderValue.Value);
        }

		if ( value != null )
		{
			value = Mathx.Pow(value.Value, this.BuffType.Exponent) * this.BuffType.Multiplier + this.BuffType.BaseValue;

            // Per-receiver limits can only narrow the type's range, because the higher minimum and
            // the lower maximum win.
            var minValue = BuffType.MinValue;
            if (receiver.MinBuffValues?.TryGetValue(new Data.ID<BuffType>(BuffType.BuffID), out var minValueBuffValue) == true)
            {
                minValue = Mathx.Max(minValue, minValueBuffValue);
            }

            var maxValue = BuffType.MaxValue;
            if (receiver.MaxBuffValues?.TryGetValue(new Data.ID<BuffType>(BuffType.BuffID), out var maxValueBuffValue) == true)
            {
                maxValue = Mathx.Min(maxValue, maxValueBuffValue);
            }
            value = Mathx.Clamp(value.Value, minValue, maxValue);
		}

		return value;
    }

	private float CombineBuffValues( float? value, float withValue )
	{
		// The first value is taken as it is in every mode, so Multiply starts from the first
		// provider's value rather than from 1.
		if ( value == null )  return withValue;

		switch ( this.BuffType.CombineMode )
		{
		case BuffCombineMode.Max:  return Mathx.Max(value.Value, withValue);
		case BuffCombineMode.Min:  return Mathx.Min(value.Value, withValue);
		case BuffCombineMode.Add:  return value.Value + withValue;
		case BuffCombineMode.Multiply:  return value.Value * withValue;
		default:  throw new ArgumentOutOfRangeException();
		}
	}
}
