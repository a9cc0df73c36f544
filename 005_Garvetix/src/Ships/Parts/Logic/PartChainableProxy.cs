/*
 * Lets a chainable component borrow its location and rotation from another component found through
 * a ProxyHandler. On connect it subscribes to the proxied component's change events when that
 * component is itself chainable, and invalidates its own cached values so they are recomputed. On
 * disconnect it reverses both steps. MatchLocation and MatchRotation each decide on their own
 * whether the proxied value or this component's own chain supplies the result.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ChainableProxy")]
[ReflectivePortableHashing(Explicit = true)]
class PartChainableProxyRules : ChainablePartComponentRules {

	[PortableHash]
	[Serialize(Optional = true)] public bool MatchLocation = true;

	[PortableHash]
	[Serialize(Optional = true)] public bool MatchRotation = true;

	/// <summary>
	/// Settings the ProxyHandler uses to find its target; unlike the two flags it is not marked for
	/// portable hashing.
	/// </summary>
	[Serialize(Alias = "")] public ProxyRules ProxyRules;

	public override PartComponent CreateComponent() {
		return new PartChainableProxy(this);
	}
}

class PartChainableProxy : ChainablePartComponent {

	private readonly ProxyHandler<PartComponent> _proxy;

	public new PartChainableProxyRules Rules { get; }

	public PartChainableProxy(PartChainableProxyRules rules) : base(rules) {
		Rules = rules;
		// The handler calls OnConnected and OnDisconnected as the proxied component comes and
		// goes, driven by the attach and detach forwards below.
		_proxy = new ProxyHandler<PartComponent>(rules.ProxyRules, OnConnected, OnDisconnected);
	}

	
	public override void DoExpandedDebugGui(QuickGui gui) {
		base.DoExpandedDebugGui(gui);

		PartDebugger.DoExpandableComponentGui(gui, _proxy.ProxiedComponent, "Proxy");
	}

	protected sealed override void OnPartAttached() {
		_proxy.OnPartAttached(Part);
	}

	protected sealed override void OnPartDetaching() {
		_proxy.OnPartDetaching(Part);
	}

	private void OnConnected(PartComponent component) {
		if (Rules.MatchLocation) {
			if (component is ChainablePartComponent chainable) {
				chainable.LocationChanged += OnProxiedLocationChanged;
			}
			// Invalidates even for a non-chainable target, because GetLocation switches its source
			// as soon as any component is connected.
			InvalidateLocation();
		}

		if (Rules.MatchRotation) {
			if (component is ChainablePartComponent chainable) {
				chainable.RotationChanged += OnProxiedRotationChanged;
			}
			InvalidateRotation();
		}
	}

	private void OnDisconnected(PartComponent component) {
		if (Rules.MatchLocation) {
			if (component is ChainablePartComponent chainable) {
				chainable.LocationChanged -= OnProxiedLocationChanged;
			}
			InvalidateLocation();
		}

		if (Rules.MatchRotation) {
			if (component is ChainablePartComponent chainable) {
				chainable.RotationChanged -= OnProxiedRotationChanged;
			}
			InvalidateRotation();
		}
	}

	private void OnProxiedLocationChanged(object sender, EventArgs e) {
		InvalidateLocation();
	}

	private void OnProxiedRotationChanged(object sender, EventArgs e) {
		InvalidateRotation();
	}

	protected override Vector2 GetLocation() {
		var component = _proxy.ProxiedComponent;
		// Read only when MatchLocation is true; otherwise the own chain supplies the value.
		return component != null && Rules.MatchLocation ? component.Location : base.GetLocation();
	}

	protected override Direction GetRotation() {
		var component = _proxy.ProxiedComponent;
		// Same rule as GetLocation, governed by MatchRotation.
		return component != null && Rules.MatchRotation ? component.Rotation : base.GetRotation();
	}
}
