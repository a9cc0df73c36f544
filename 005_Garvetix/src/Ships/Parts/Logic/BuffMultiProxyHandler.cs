/*
 * Tracks the parts linked to a parent part through buffs, and collects from each the component
 * with a configured ID, reporting when such components connect or disconnect. On attach it
 * subscribes to the parent's incoming buff providers for the listed buff types and to the
 * receivers of its listed outgoing providers, then replays the links that already exist. Detach
 * undoes the same subscriptions and replays the matching removals. A part reached by several links
 * is reference-counted, so it connects on its first link and disconnects only when its last link
 * goes. While a linked part lacks the component, the handler waits on that part's ComponentAdded
 * event.
 */
using System.Runtime.CompilerServices;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Buffs;
using Halfling.Pooling;

namespace Garvetix.Ships.Parts.Logic;

internal class BuffMultiProxyHandler<TComponent> where TComponent : class
{
	private readonly Action<TComponent> _onConnected;
	private readonly Action<TComponent> _onDisconnected;
	/// <summary>
	/// Link count for each proxied part. A part that is both an incoming provider and an outgoing
	/// receiver has count 2, and it stays proxied when only one of those links drops.
	/// </summary>
	private readonly Dictionary<Part, int> _proxiedParts = new Dictionary<Part, int>();
	private readonly List<TComponent> _proxiedComponents = new List<TComponent>();
	private Part _parentPart;
	/// <summary>
	/// The outgoing providers resolved on attach, kept so detach unsubscribes from the same
	/// instances. It is null while detached, and stays null when the rules list no outgoing
	/// providers.
	/// </summary>
	private PartBuffProvider[] _outgoingBuffProviders;
	
	public BuffMultiProxyRules Rules { get; }
	
	public IReadOnlyList<TComponent> ProxiedComponents => _proxiedComponents;
	
	public BuffMultiProxyHandler(BuffMultiProxyRules rules, Action<TComponent> onConnected = null, Action<TComponent> onDisconnected = null)
	{
		if (rules == null)
		{
			throw new ArgumentNullException("rules");
		}
		Rules = rules;
		_onConnected = onConnected;
		_onDisconnected = onDisconnected;
	}
	
	public void OnPartAttached(Part part)
	{
		if (part == null)
		{
			throw new ArgumentNullException("part");
		}
		_parentPart = part;
		// The events are subscribed before the existing providers are replayed. Providers added
		// later arrive through the events, and providers present now are counted once by the loop
		// below.
		if (Rules.IncomingBuffTypes != null)
		{
			part.BuffProviderAdded += OnIncomingBuffProviderAdded;
			part.BuffProviderRemoved += OnIncomingBuffProviderRemoved;
			BuffType[] incomingBuffTypes = Rules.IncomingBuffTypes;
			foreach (BuffType buffType in incomingBuffTypes)
			{
				using TempList<PartBuffProvider> providers = TempList<PartBuffProvider>.Alloc();
				part.GetBuffProviders(buffType, providers);
				foreach (PartBuffProvider provider in providers)
				{
					OnIncomingBuffProviderAdded(buffType, provider);
				}
			}
		}
		if (Rules.OutgoingBuffProviders == null)
		{
			return;
		}
		// Each listed ID is resolved to a provider component on the parent part. Each receiver the
		// provider already reaches becomes a proxied part.
		_outgoingBuffProviders = new PartBuffProvider[Rules.OutgoingBuffProviders.Length];
		for (int i = 0; i < Rules.OutgoingBuffProviders.Length; i++)
		{
			PartBuffProvider outgoingProvider = part.GetComponent<PartBuffProvider>(Rules.OutgoingBuffProviders[i]);
			outgoingProvider.BuffReceiverAdded += AddProxiedPart;
			outgoingProvider.BuffReceiverRemoved += RemoveProxiedPart;
			_outgoingBuffProviders[i] = outgoingProvider;
			using TempList<(Part, float)> receivers = TempList<(Part, float)>.Alloc();
			outgoingProvider.GetBuffReceivers(receivers);
			foreach (var receiver in receivers)
			{
				AddProxiedPart(receiver.Item1);
			}
		}
	}
	
	public void OnPartDetaching(Part part)
	{
		if (part == null)
		{
			throw new ArgumentNullException("part");
		}
		if (Rules.IncomingBuffTypes != null)
		{
			part.BuffProviderAdded -= OnIncomingBuffProviderAdded;
			part.BuffProviderRemoved -= OnIncomingBuffProviderRemoved;
			BuffType[] incomingBuffTypes = Rules.IncomingBuffTypes;
			foreach (BuffType buffType in incomingBuffTypes)
			{
				using TempList<PartBuffProvider> providers = TempList<PartBuffProvider>.Alloc();
				part.GetBuffProviders(buffType, providers);
				foreach (PartBuffProvider provider in providers)
				{
					OnIncomingBuffProviderRemoved(buffType, provider);
				}
			}
		}
		// Uses the stored array rather than Rules, so a handler that never resolved outgoing
		// providers skips this step.
		if (_outgoingBuffProviders != null)
		{
			PartBuffProvider[] outgoingBuffProviders = _outgoingBuffProviders;
			for (int i = 0; i < outgoingBuffProviders.Length; i++)
			{
				PartBuffProvider outgoingProvider = outgoingBuffProviders[i];
				outgoingProvider.BuffReceiverAdded -= AddProxiedPart;
				outgoingProvider.BuffReceiverRemoved -= RemoveProxiedPart;
				using TempList<(Part, float)> receivers = TempList<(Part, float)>.Alloc();
				outgoingProvider.GetBuffReceivers(receivers);
				foreach (var receiver in receivers)
				{
					RemoveProxiedPart(receiver.Item1);
				}
			}
			_outgoingBuffProviders = null;
		}
		_parentPart = null;
	}
	
	private void OnIncomingBuffProviderAdded(BuffType buffType, PartBuffProvider provider)
	{
		AddProxiedPart(provider.Part);
	}
	
	private void OnIncomingBuffProviderRemoved(BuffType buffType, PartBuffProvider provider)
	{
		RemoveProxiedPart(provider.Part);
	}
	
	private void AddProxiedPart(Part part)
	{
		// Example: a part added twice gets count 1 and then count 2. Only the first add looks up
		// the component or subscribes to the part's events, so callbacks fire once per part.
		if (_proxiedParts.TryGetValue(part, out var count))
		{
			_proxiedParts[part] = count + 1;
			return;
		}
		_proxiedParts.Add(part, 1);
		if (part.TryGetComponent<TComponent>(Rules.ComponentID, out var c))
		{
			_proxiedComponents.Add(c);
			part.ComponentRemoved += OnProxiedPartComponentRemoved;
			_onConnected?.Invoke(c);
		}
		else
		{
			part.ComponentAdded += OnProxiedPartComponentAdded;
		}
	}
	
	private void RemoveProxiedPart(Part part)
	{
		// Every removal must match an earlier add. The dictionary indexer throws
		// KeyNotFoundException for a part it does not hold.
		int count = _proxiedParts[part];
		if (count > 1)
		{
			_proxiedParts[part] = count - 1;
		}
		else
		{
			// Re-queries the component to find out which part event is currently subscribed. The
			// component-present case matches the state left by AddProxiedPart or by the component
			// handlers below.
			if (part.TryGetComponent<TComponent>(Rules.ComponentID, out var c))
			{
				_proxiedComponents.Remove(c);
				part.ComponentRemoved -= OnProxiedPartComponentRemoved;
				_onDisconnected?.Invoke(c);
			}
			else
			{
				part.ComponentAdded -= OnProxiedPartComponentAdded;
			}
			_proxiedParts.Remove(part);
		}
	}
	
	private void OnProxiedPartComponentAdded(Part part, PartComponent component)
	{
		// The part raises these events for any of its components, so those with a different rules
		// ID are ignored.
		if (component.Rules.ID != Rules.ComponentID)
		{
			return;
		}
		// A component with the matching ID that is not a TComponent is ignored, and the handler
		// stays subscribed to ComponentAdded.
		TComponent val = component as TComponent;
		if (val != null)
		{
			_proxiedComponents.Add(val);
			part.ComponentAdded -= OnProxiedPartComponentAdded;
			part.ComponentRemoved += OnProxiedPartComponentRemoved;
			_onConnected?.Invoke(val);
		}
	}
	
	/// <summary>
	/// When the proxied component is removed, the handler switches back to waiting for it to be
	/// re-added. Its link count is left unchanged.
	/// </summary>
	private void OnProxiedPartComponentRemoved(Part part, PartComponent component)
	{
		if (component.Rules.ID != Rules.ComponentID)
		{
			return;
		}
		TComponent val = component as TComponent;
		if (val != null)
		{
			_proxiedComponents.Remove(val);
			part.ComponentRemoved -= OnProxiedPartComponentRemoved;
			part.ComponentAdded += OnProxiedPartComponentAdded;
			_onDisconnected?.Invoke(val);
		}
	}
}
