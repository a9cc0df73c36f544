using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Buffs
{
	/// <summary>
	/// Keeps a two-way link between each provider and the receivers it buffs, and caches each
	/// receiver's combined value. A receiver's value is null while no provider is linked to it, so
	/// a buff of zero still counts as present.
	/// </summary>
	internal class BuffManager<TBuffProvider, TBuffReceiver>
	where	TBuffProvider : IBuffProvider<TBuffProvider, TBuffReceiver>
	where	TBuffReceiver : IBuffReceiver<TBuffProvider, TBuffReceiver>
	{
		private readonly Dictionary<TBuffProvider, ProviderInfo> _providers = new Dictionary<TBuffProvider, ProviderInfo>();
		private readonly Dictionary<TBuffReceiver, ReceiverInfo> _receivers = new Dictionary<TBuffReceiver, ReceiverInfo>();
		private readonly Halfling.Geometry.Containers2D.GeoTree<ProviderInfo, Halfling.Geometry.Rect> _providerTree = new Halfling.Geometry.Containers2D.GeoTree<ProviderInfo, Halfling.Geometry.Rect>();
		private readonly Halfling.Geometry.Containers2D.GeoTree<ReceiverInfo, Halfling.Geometry.Rect> _receiverTree = new Halfling.Geometry.Containers2D.GeoTree<ReceiverInfo, Halfling.Geometry.Rect>();
		/// <summary>
		/// Providers that buff every receiver of this manager, wherever it lies (a nebula's buffs
		/// on the whole ship).
		/// </summary>
		private readonly List<SimpleWholeShipBuffProvider> _wholeShipProviders = new List<SimpleWholeShipBuffProvider>();

		/// <summary>
		/// Creates a new instance of <see cref="BuffManager{TBuffProvider,TBuffReceiver}" />.
		/// </summary>
		/// <param name="buffType">The <see cref="BuffType" /> that this manager handles. In this manager, all buffs of the
		/// <see cref="BuffType" /> are treated the same.</param>
		/// <exception cref="ArgumentNullException"><paramref name="buffType" /> is <see langword="null" />.</exception>
		public BuffManager(BuffType buffType)
		{
			if (buffType == null)
			{
				throw new ArgumentNullException(nameof(buffType));
			}

			BuffType = buffType;
		}

		/// <summary>
		/// Gets the <see cref="BuffType" /> that was passed into <see cref="BuffManager{TBuffProvider,TBuffReceiver}.BuffManager" />
		/// to construct this instance. The <see cref="BuffType" /> defines which buffs this manager handles.
		/// </summary>
		public BuffType BuffType { get; }

		/// <summary>
		/// Adds a buff provider to this manager.
		/// </summary>
		/// <param name="provider">The buff provider to add.</param>
		/// <exception cref="ArgumentNullException"><paramref name="provider" /> is <see langword="null" />.</exception>
		public void AddBuffProvider(TBuffProvider provider)
		{
			if (provider == null)
			{
				throw new ArgumentNullException(nameof(provider));
			}

			ProviderInfo _providerInfo = new ProviderInfo(provider);
			_providers.Add(provider, _providerInfo);
			provider.BuffValueChanged += OnProviderValueChanged;

			Halfling.Geometry.Rect	_providerRect =
					provider.ApproximateArea;
			// The tree key is stored so removal can find the entry again. The provider goes into
			// the tree before the receiver search, but that search only reads the receiver tree,
			// so it never finds itself.
			_providerInfo.TreeKey = _providerTree.AddGetKey(_providerInfo, _providerRect);
			using (Halfling.Pooling.TempList<Halfling.Geometry.Containers.Geo<ReceiverInfo, Halfling.Geometry.Rect>> _receivers =
					Halfling.Pooling.TempList<Halfling.Geometry.Containers.Geo<ReceiverInfo, Halfling.Geometry.Rect>>.Alloc())
			{
				// The tree search is approximate, so ShouldBuff still has the final say for each
				// overlapping receiver.
				_receiverTree.FindIntersectsWithApproximate(_providerRect, _receivers);
				for (int _receiversIndex = 0; _receiversIndex < _receivers.Count; _receiversIndex++)
				{
					ReceiverInfo _receiver = _receivers[_receiversIndex].Object;
					TBuffReceiver _receiverObject = _receiver.Receiver;
					if (provider.ShouldBuff(_receiverObject.PartInfo))
					{
						_providerInfo.Receivers.Add(_receiver);

						provider.OnBuffReceiverAdded(_receiver.Receiver);

						_receiver.Providers.Add(_providerInfo);

						_receiverObject.OnBuffProviderAdded(BuffType, provider);
						// Each newly linked receiver is recomputed at once, so it gets OnBuffAdded
						// or OnBuffUpdated for this provider.
						UpdateReceiverValue(_receiver);
					}
				}
			}
		}

		/// <summary>
		/// Removes a buff provider from this manager.
		/// </summary>
		/// <param name="provider">The buff provider to remove.</param>
		/// <exception cref="ArgumentNullException"><paramref name="provider" /> is <see langword="null" />.</exception>
		public void RemoveBuffProvider(TBuffProvider provider)
		{
			if (provider == null)
			{
				throw new ArgumentNullException(nameof(provider));
			}

			// Unsubscribing first stops a value change raised during removal from recomputing
			// receivers that are being unlinked.
			provider.BuffValueChanged -= OnProviderValueChanged;
			// Throws KeyNotFoundException if the provider was never added.
			ProviderInfo _providerInfo = _providers[provider];
			// The list is copied and then cleared, so the callbacks below can change the
			// provider's links without breaking this loop.
			using (Halfling.Pooling.TempList<ReceiverInfo> _receivers =
					Halfling.Pooling.TempList<ReceiverInfo>.Alloc(_providerInfo.Receivers))
			{
				_providerInfo.Receivers.Clear();
				for (int i = 0;	i < _receivers.Count; i++)
				{
					ReceiverInfo _receiver = _receivers[i];
					_receiver.Providers.Remove(_providerInfo);

					TBuffReceiver _receiverObject = _receiver.Receiver;
					_receiverObject.OnBuffProviderRemoved(BuffType, provider);
					provider.OnBuffReceiverRemoved(_receiver.Receiver);

					// Receivers left with no providers go back to null and get OnBuffRemoved.
					UpdateReceiverValue(_receiver);
				}
			}

			// The dictionary entry is removed only after every receiver is unlinked.
			// OnProviderValueChanged looks providers up there, so this order matters.
			_providers.Remove(provider);
			_providerTree.Remove(_providerInfo.TreeKey);
		}

		/// <summary>
		/// Adds a provider whose value every receiver of this manager gets, on top of the providers
		/// in range.
		/// </summary>
		public void AddWholeShipBuffProvider(SimpleWholeShipBuffProvider provider)
		{
			if (provider == null)
			{
				throw new ArgumentNullException(nameof(provider));
			}

			_wholeShipProviders.Add(provider);
			provider.BuffValueChanged += OnWholeShipProviderValueChanged;
			UpdateAllReceiverValues();
		}

		/// <summary>
		/// Removes a provider added by <see cref="AddWholeShipBuffProvider"/>.
		/// </summary>
		public void RemoveWholeShipBuffProvider(SimpleWholeShipBuffProvider provider)
		{
			if (provider == null)
			{
				throw new ArgumentNullException(nameof(provider));
			}

			provider.BuffValueChanged -= OnWholeShipProviderValueChanged;
			if (_wholeShipProviders.Remove(provider))
			{
				UpdateAllReceiverValues();
			}
		}

		private void OnWholeShipProviderValueChanged(object sender, EventArgs e) => UpdateAllReceiverValues();

		private void UpdateAllReceiverValues()
		{
			// A copy, since the receivers' buff callbacks may add or remove receivers.
			using (Halfling.Pooling.TempList<ReceiverInfo> _receiverInfos =
					Halfling.Pooling.TempList<ReceiverInfo>.Alloc(_receivers.Values))
			{
				for (int i = 0; i < _receiverInfos.Count; i++)
				{
					if (_receivers.ContainsKey(_receiverInfos[i].Receiver))
						UpdateReceiverValue(_receiverInfos[i]);
				}
			}
		}

		/// <summary>
		/// Adds a buff receiver to this manager.
		/// </summary>
		/// <param name="receiver">The buff receiver to add.</param>
		/// <exception cref="ArgumentNullException"><paramref name="receiver" /> is <see langword="null" />.</exception>
		public void AddBuffReceiver(TBuffReceiver receiver)
		{
			if (receiver == null)
			{
				throw new ArgumentNullException(nameof(receiver));
			}

			ReceiverInfo _receiverInfo = new ReceiverInfo(receiver);
			_receivers.Add(receiver, _receiverInfo);
			Halfling.Geometry.Rect	_receiverRect =
					receiver.Rect;
			_receiverInfo.TreeKey = _receiverTree.AddGetKey(_receiverInfo, _receiverRect);
			using (Halfling.Pooling.TempList<Halfling.Geometry.Containers.Geo<ProviderInfo, Halfling.Geometry.Rect>> _providers =
					Halfling.Pooling.TempList<Halfling.Geometry.Containers.Geo<ProviderInfo, Halfling.Geometry.Rect>>.Alloc())
			{
				_providerTree.FindIntersectsWithApproximate(_receiverRect, _providers);
				for (int _i = 0; _i < _providers.Count; _i++)
				{
					ProviderInfo _providerInfo = _providers[_i].Object;
					TBuffProvider _providerObject = _providerInfo.Provider;
					if (_providerObject.ShouldBuff(receiver.PartInfo))
					{
						_providerInfo.Receivers.Add(_receiverInfo);

						_providerObject.OnBuffReceiverAdded(receiver);

						_receiverInfo.Providers.Add(_providerInfo);

						receiver.OnBuffProviderAdded(BuffType, _providerInfo.Provider);
					}
				}
			}

			// The value is computed once after all links are made, not once per provider, so the
			// receiver gets a single OnBuffAdded.
			UpdateReceiverValue(_receiverInfo);
		}

		/// <summary>
		/// Removes a buff receiver from this manager.
		/// </summary>
		/// <param name="receiver">The buff receiver to remove.</param>
		/// <exception cref="ArgumentNullException"><paramref name="receiver" /> is <see langword="null" />.</exception>
		public void RemoveBuffReceiver(TBuffReceiver receiver)
		{
			if (receiver == null)
			{
				throw new ArgumentNullException(nameof(receiver));
			}

			ReceiverInfo _receiverInfo = _receivers[receiver];
			using (Halfling.Pooling.TempList<ProviderInfo> _providers =
					Halfling.Pooling.TempList<ProviderInfo>.Alloc(_receiverInfo.Providers))
			{
				// The list is copied and then cleared, so the value computed below sees no
				// providers and drops to null.
				_receiverInfo.Providers.Clear();
				for (int _i = 0; _i < _providers.Count; _i++)
				{
					ProviderInfo _provider = _providers[_i];
					_provider.Receivers.Remove(_receiverInfo);

					TBuffProvider _providerObject = _provider.Provider;
					_providerObject.OnBuffReceiverRemoved(receiver);

					receiver.OnBuffProviderRemoved(BuffType, _provider.Provider);
				}
			}

			// Recomputing after leaving the dictionary (which drops the whole-ship providers too)
			// fires OnBuffRemoved if the receiver had a buff, so it can clear its state.
			_receivers.Remove(receiver);
			UpdateReceiverValue(_receiverInfo);

			_receiverTree.Remove(_receiverInfo.TreeKey);
		}

		/// <summary>
		/// Reports the actual buff value for each receiver part the provider would buff if it was placed at the
		/// given position,assuming no other providers of the same type exist in this ship.
		/// </summary>
		/// <param name="providerType">Defines which receivers are affected based on <see cref="Garvetix.Ships.Parts.Buffs.BasePartBuffProviderRules.BuffRadius" />
		/// and <see cref="Garvetix.Ships.Parts.Buffs.BasePartBuffProviderRules.ShouldBuff" /> and what the buff value is based on
		/// <see cref="Garvetix.Ships.Parts.Buffs.BasePartBuffProviderRules.BuffAmount" /> and <see cref="Garvetix.Ships.Parts.Buffs.BasePartBuffProviderRules.GetBuffValueFactor" />.
		/// Does not actually have to match the <see cref="BuffType" /> this manager handles.</param>
		/// <param name="provider">The hypothetical best provider position for which to report receivers.</param>
		/// <param name="receivers">A list to which the affected receivers and resulting buff value are added. Must not be <see langword="null" />.</param>
		/// <exception cref="ArgumentNullException"><paramref name="receivers" /> is <see langword="null" />.</exception>
		public void GetReceiversForHypotheticalProvider(Garvetix.Ships.Parts.Buffs.BasePartBuffProviderRules providerType,
				Garvetix.Ships.Parts.PartInfo provider, IList<(TBuffReceiver, float)> receivers)
		{
			using (Halfling.Pooling.TempList<Halfling.Geometry.Containers.Geo<ReceiverInfo, Halfling.Geometry.Rect>>
					_tempReceivers = Halfling.Pooling.TempList<Halfling.Geometry.Containers.Geo<ReceiverInfo, Halfling.Geometry.Rect>>.Alloc())
			{
				Halfling.Geometry.Rect	providerArea =
						providerType.GetApproximateArea(provider);
				_receiverTree.FindIntersectsWithApproximate(providerArea, _tempReceivers);
				for (int i = 0; i < _tempReceivers.Count; i++)
				{
					ReceiverInfo _receiverInfo = _tempReceivers[i].Object;
					if (providerType.ShouldBuff(provider, _receiverInfo.Receiver.PartInfo))
					{
						// The preview value comes from the rules and the hypothetical part. It is
						// added as the only value, so the providers already linked to the
						// receiver are left out.
						float buffValue = providerType.BuffAmount.BaseValue * providerType.GetBuffValueFactor(
								provider, _receiverInfo.Receiver.PartInfo);
						float? totalValue = CalculateReceiverValue(Array.Empty<ProviderInfo>(), _receiverInfo.Receiver.PartInfo, buffValue);
						// CalculateReceiverValue gets an extra value here, so the result is never
						// null and .Value cannot throw.
						receivers.Add((_receiverInfo.Receiver, totalValue.Value));
					}
				}
			}
		}

		/// <summary>
		/// Gives the value a part would get if placed as a receiver, or null if no provider
		/// matches. Providers skipped by providerCondition are left out of both the value and the
		/// list. The list is optional and is added to, not cleared.
		/// </summary>
		public float? GetValueForHypotheticalReceiver(
				Garvetix.Ships.Parts.PartInfo receiver, List<TBuffProvider> providers = null,
				Predicate<TBuffProvider> providerCondition = null)
		{
			using (Halfling.Pooling.TempList<Halfling.Geometry.Containers.Geo<ProviderInfo, Halfling.Geometry.Rect>>
					_tempProviders = Halfling.Pooling.TempList<Halfling.Geometry.Containers.Geo<ProviderInfo, Halfling.Geometry.Rect>>.Alloc())
			{
				// This uses the part's own rect. A real receiver instead uses its Rect property.
				_providerTree.FindIntersectsWithApproximate((Halfling.Geometry.Rect)receiver.Rect, _tempProviders);

				using (Halfling.Pooling.TempList<ProviderInfo>
						_matchingTempProviders = Halfling.Pooling.TempList<ProviderInfo>.Alloc())
				{
					for (int i = 0; i < _tempProviders.Count; i += 1)
					{
						Halfling.Geometry.Containers.Geo<ProviderInfo, Halfling.Geometry.Rect>
								_tempProviderInfo =  _tempProviders[i];
						TBuffProvider _provider = _tempProviderInfo.Object.Provider;
						if (providerCondition == null || providerCondition(_provider))
						{
							if (_provider.ShouldBuff(receiver))
							{
								_matchingTempProviders.Add(_tempProviders[i].Object);
								providers?.Add(_provider);
							}
						}
					}

					return CalculateReceiverValue(_matchingTempProviders, receiver);
				}
			}
		}

		/// <summary>
		/// Checks whether the <paramref name="receiver" /> has a buff of the <see cref="BuffType" /> this manager
		/// handles. Note that the buff might be zero, but as long as there are providers currently in range for
		/// the receiver this method will return <see langword="true" />.
		/// </summary>
		/// <param name="receiver">The receiver to check.</param>
		/// <returns>Returns <see langword="true" /> if the <paramref name="receiver" /> has a buff. Returns
		/// <see langword="false" /> is there are no buff providers (of the given <see cref="BuffType" />) in range.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="receiver" /> is <see langword="null" />.</exception>
		public bool IsBuffed(TBuffReceiver receiver)
		{
			if (receiver == null)
			{
				throw new ArgumentNullException(nameof(receiver));
			}

			ReceiverInfo _receiverInfo = _receivers[receiver];
			// True even if the combined value is zero, as long as some provider is linked.
			return _receiverInfo.Value.HasValue;
		}

		/// <summary>
		/// Retrieves the total buff value for a receiver.
		/// </summary>
		/// <param name="receiver">The receiver to retrieve the buff value for.</param>
		/// <returns>Returns the receiver's buff value, which is the combined buff value of all buff providers in
		/// range. Returns <see langword="null" /> is there are no buff providers (of the given <see cref="BuffType" />)
		/// in range. Note that the returned value might be zero, so comparing with == null is valid and the
		/// preferred way to check whether the receiver is buffed at all.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="receiver" /> is <see langword="null" />.</exception>
		public float? GetBuffValue(TBuffReceiver receiver)
		{
			if (receiver == null)
			{
				throw new ArgumentNullException(nameof(receiver));
			}

			ReceiverInfo _receiverInfo = _receivers[receiver];
			return _receiverInfo.Value;
		}

		/// <summary>
		/// Retrieves the list of providers at range of a receiver.
		/// </summary>
		/// <param name="receiver">The receiver to retrieve the providers for.</param>
		/// <param name="providers">A list to which to add the providers in range. Must not be <see langword="null" />.</param>
		/// <exception cref="ArgumentNullException"><paramref name="receiver" /> or <paramref name="providers" /> is <see langword="null" />.</exception>
		public float? GetBuffProviders(TBuffReceiver receiver, IList<TBuffProvider> providers)
		{
			if (receiver == null)
			{
				throw new ArgumentNullException(nameof(receiver));
			}

			if (providers == null)
			{
				throw new ArgumentNullException(nameof(providers));
			}

			ReceiverInfo _receiverInfo = _receivers[receiver];
			foreach (ProviderInfo _provider in _receiverInfo.Providers)
			{
				providers.Add(_provider.Provider);
			}

			return _receiverInfo.Value;
		}

		/// <summary>
		/// Retrieves the list of receivers at range of a provider.
		/// </summary>
		/// <param name="provider">The provider to retrieve the receivers for.</param>
		/// <param name="receivers">A list to which to add the receivers in range. Each item added is a tuple of the receiver
		/// and that receiver's buff value. Must not be <see langword="null" />.</param>
		/// <exception cref="ArgumentNullException"><paramref name="provider" /> or <paramref name="receivers" /> is <see langword="null" />.</exception>
		public void GetBuffReceivers(TBuffProvider provider, IList<(TBuffReceiver receiver, float buffValue)> receivers)
		{
			if (provider == null)
			{
				throw new ArgumentNullException(nameof(provider));
			}

			if (receivers == null)
			{
				throw new ArgumentNullException(nameof(receivers));
			}

			ProviderInfo _providerInfo = _providers[provider];
			foreach (ReceiverInfo _receiver in _providerInfo.Receivers)
			{
				TBuffReceiver _object = _receiver.Receiver;
				// Every receiver linked to a provider has at least one provider, so its Value is
				// never null here.
				receivers.Add((_object, _receiver.Value.Value));
			}
		}

		/// <summary>
		/// Raised by subscribed providers only. The sender must be a provider that is still in the
		/// dictionary.
		/// </summary>
		private void OnProviderValueChanged(object sender, EventArgs e)
		{
			TBuffProvider _provider = (TBuffProvider)sender;
			ProviderInfo _providerInfo = _providers[_provider];
			for (int i = 0; i < _providerInfo.Receivers.Count; i++)
			{
				ReceiverInfo _receiverInfo = _providerInfo.Receivers[i];
				UpdateReceiverValue(_receiverInfo);
			}
		}

		/// <summary>
		/// Sends OnBuffAdded when the value goes from null to a number, OnBuffUpdated when it stays
		/// a number, and OnBuffRemoved when it goes from a number to null. Nothing is sent when it
		/// stays null. OnBuffUpdated fires even if the number did not change.
		/// </summary>
		private void UpdateReceiverValue(ReceiverInfo receiverInfo)
		{
			float? _value = CalculateReceiverValue(receiverInfo);
			float? _previousValue = receiverInfo.Value;
			receiverInfo.Value = _value;
			if (_value.HasValue)
			{
				TBuffReceiver _receiver = receiverInfo.Receiver;
				if (_previousValue.HasValue)
				{
					 _receiver.OnBuffUpdated(BuffType, _value.Value);
				}
				else
				{
					 _receiver.OnBuffAdded(BuffType, _value.Value);
				}
			}
			else if (_previousValue.HasValue)
			{
				TBuffReceiver _receiver = receiverInfo.Receiver;
				_receiver.OnBuffRemoved(BuffType);
			}
		}

		private float? CalculateReceiverValue(
				ReceiverInfo receiverInfo, float? extraProviderValue = null)
		{
			List<ProviderInfo> _providers = receiverInfo.Providers;
			TBuffReceiver _receiver = receiverInfo.Receiver;
			// Whole-ship providers reach every receiver still in this manager.
			if (_receivers.ContainsKey(_receiver))
			{
				foreach (SimpleWholeShipBuffProvider _wholeShipProvider in _wholeShipProviders)
				{
					extraProviderValue = CombineBuffValues(extraProviderValue, _wholeShipProvider.BuffValue);
				}
			}
			return CalculateReceiverValue(_providers, _receiver.PartInfo, extraProviderValue);
		}

		private float? CalculateReceiverValue(
			IList<ProviderInfo> providers, Garvetix.Ships.Parts.PartInfo receiver,
			float? extraProviderValue = null)
		{
			// Null means no provider. With no providers, the base value, scaling and clamp are
			// skipped and null is returned.
			float? _value = null;
			for (int i = 0; i < providers.Count; i += 1)
			{
				TBuffProvider _provider = providers[i].Provider;
				float _providerValue = _provider.GetBuffValue(receiver);
				_value = CombineBuffValues(_value, _providerValue);
			}

			if (extraProviderValue.HasValue)
			{
				_value = CombineBuffValues(_value, extraProviderValue.Value);
			}

			if (_value.HasValue)
			{
				// The scaling order is combine, then power, then multiply, then add the base
				// value, then clamp. For example, two Add providers of 2 and 3 with Exponent 2,
				// Multiplier 0.5, BaseValue 1 and MaxValue 10 give 5, then 25, then 12.5, then
				// 13.5, then 10.
				_value = Halfling.Mathx.Pow(_value.Value, BuffType.Exponent) * BuffType.Multiplier;
				_value += BuffType.BaseValue;
				_value = Halfling.Mathx.Clamp(_value.Value, BuffType.MinValue, BuffType.MaxValue);
			}

			return _value;
		}

		private float CombineBuffValues(float? value, float withValue)
		{
			// The first value is taken as is, so the combine mode only applies from the second
			// provider on.
			if (!value.HasValue)
			{
				return withValue;
			}
			else
			{
				switch (BuffType.CombineMode)
				{
					case BuffCombineMode.Max: return Halfling.Mathx.Max(value.Value, withValue);
					case BuffCombineMode.Min: return Halfling.Mathx.Min(value.Value, withValue);
					case BuffCombineMode.Add: return value.Value + withValue;
					case BuffCombineMode.Multiply: return value.Value * withValue;
					// Any CombineMode outside the four listed values throws.
					default: throw new ArgumentOutOfRangeException();
				}
			}
		}


		private class ProviderInfo
		{
			public readonly TBuffProvider Provider;
			public int TreeKey;
			public readonly List<ReceiverInfo> Receivers = new List<ReceiverInfo>();

			public ProviderInfo(TBuffProvider provider)
			{
				Provider = provider;
			}
		}

		private class ReceiverInfo
		{
			public readonly TBuffReceiver Receiver;
			public int TreeKey;
			public float? Value;
			public readonly List<ProviderInfo> Providers = new List<ProviderInfo>();

			public ReceiverInfo(TBuffReceiver receiver)
			{
				Receiver = receiver;
			}
		}
	}
}
