/*
 * Stands in for another resource storage that a ProxyHandler connects to while the part is
 * attached. The proxy caches the target's amount and capacity from the target's events. It passes
 * writes, additions, readiness and anticipation queries through to the target and does nothing
 * when there is no target. On connecting, it registers with the target as an anticipated resource
 * source, syncs its caches and subscribes. On disconnecting it does the same steps in reverse and
 * refreshes the caches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts.Logic;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Resources;

internal class ResourceStorageProxy : BaseResourceStorage
{
	private readonly ProxyHandler<IResourceStorage> _proxy;

	/// <summary>
	/// These caches change only in the change handlers and hold 0 until a target reports something
	/// else.
	/// </summary>
	private int _resources;

	private int _maxResources;

	public override event EventHandler<EventArgs> MaxResourcesChanged;

	public new ResourceStorageProxyRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			return Unsafe.As<ResourceStorageProxyRules>(base.Rules);
		}
	}

	public override int Resources
	{
		get
		{
			return _resources;
		}
		set
		{
			// A write made while no target is connected is lost. The cache updates later, when the
			// target raises ResourcesChanged.
			if (_proxy.ProxiedComponent != null)
			{
				_proxy.ProxiedComponent.Resources = value;
			}
		}
	}

	public override int MaxResources => _maxResources;

	public override int AnticipatedResources => _proxy.ProxiedComponent?.AnticipatedResources ?? 0;

	public override int ResourcesReadyToUse => _proxy.ProxiedComponent?.ResourcesReadyToUse ?? 0;

	public ResourceStorageProxy(ResourceStorageProxyRules rules)
		: base(rules)
	{
		_proxy = new ProxyHandler<IResourceStorage>(rules.ProxyRules, OnConnected, OnDisconnected);
	}

	public override void AddResources(int amount)
	{
		_proxy.ProxiedComponent?.AddResources(amount);
	}

	public override int GetAnticipatedResourcesFor(IResourceStorage storage)
	{
		if (storage == null)
		{
			throw new ArgumentNullException("storage");
		}
		// Each source is asked about this proxy. A null or empty list of sources gives 0.
		IReadOnlyList<IAnticipatedResourceSource> anticipatedResourceSources = GetAnticipatedResourceSources();
		if (anticipatedResourceSources == null || anticipatedResourceSources.Count == 0)
		{
			return 0;
		}
		int anticipated = 0;
		for (int i = 0; i < anticipatedResourceSources.Count; i++)
		{
			anticipated += anticipatedResourceSources[i].GetAnticipatedResourcesFor(this);
		}
		return anticipated;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_proxy.ProxiedComponent, "Proxy");
	}

	// The proxy follows its target only while the part is on a ship (see OnPartAttached2).

	protected sealed override void OnPartAttached2()
	{
		_proxy.OnPartAttached(Part);
	}

	protected sealed override void OnPartDetaching2()
	{
		_proxy.OnPartDetaching(Part);
	}

	private void OnConnected(IResourceStorage component)
	{
		// The proxy registers itself with the target as an anticipated resource source.
		component.AddAnticipatedResourceSource(this);
		// The handlers run once by hand so the caches match the target before events start
		// arriving. The checks skip calls that could only find 0.
		if (component.HasResources)
		{
			OnResourcesChanged(null, null);
		}
		if (component.MaxResources > 0)
		{
			OnMaxResourcesChanged(null, null);
		}
		component.ResourcesChanged += OnResourcesChanged;
		component.MaxResourcesChanged += OnMaxResourcesChanged;
	}

	private void OnDisconnected(IResourceStorage component)
	{
		component.ResourcesChanged -= OnResourcesChanged;
		component.MaxResourcesChanged -= OnMaxResourcesChanged;
		component.RemoveAnticipatedResourceSource(this);
		// After unsubscribing, both caches are refreshed from whatever target the handler now
		// reports, and listeners are told of any change.
		OnMaxResourcesChanged(null, null);
		OnResourcesChanged(null, null);
	}

	private void OnResourcesChanged(object sender, EventArgs e)
	{
		int resources = _proxy.ProxiedComponent?.Resources ?? 0;
		// An event fires only when the value really changes, so the manual syncs never cause
		// duplicate notifications.
		if (resources != _resources)
		{
			_resources = resources;
			OnResourcesChanged();
		}
	}

	private void OnMaxResourcesChanged(object sender, EventArgs e)
	{
		int maxResources = _proxy.ProxiedComponent?.MaxResources ?? 0;
		if (maxResources != _maxResources)
		{
			_maxResources = maxResources;
			// Unlike ResourceStorage, the proxy does raise this event, because its capacity
			// follows the target.
			this.MaxResourcesChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
