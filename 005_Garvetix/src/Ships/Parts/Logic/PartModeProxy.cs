/*
 * Presents the mode of another mode component found through a ProxyHandler, falling back to
 * ModeWhenNotConnected when nothing is connected. It relays the proxied component's ModeChanged as
 * its own. It also raises one extra change when connecting or disconnecting would alter the mode
 * it reports.
 */
using Garvetix.Data;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ModeProxy")]
[ReflectivePortableHashing(Explicit = true)]
class PartModeProxyRules : PartComponentRules {

	[Serialize(Alias = "")] public ProxyRules ProxyRules;

	[PortableHash]
	[Serialize(Optional = true)] public int ModeWhenNotConnected;

	public override PartComponent CreateComponent() {
		return new PartModeProxy(this);
	}
}

class PartModeProxy : PartComponent, IPartComponentMode {

	private readonly ProxyHandler<IPartComponentMode> _proxy;
	
	public event EventHandler<EventArgs> ModeChanged;

	public new PartModeProxyRules Rules { get; }
	
	public int Mode => _proxy.ProxiedComponent?.Mode ?? Rules.ModeWhenNotConnected;

	public PartModeProxy(PartModeProxyRules rules) : base(rules) {
		Rules = rules;
		_proxy = new ProxyHandler<IPartComponentMode>(rules.ProxyRules, OnConnected, OnDisconnected);
	}
	
	
	public override void DoExpandedDebugGui(QuickGui gui) {
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_proxy.ProxiedComponent, "Proxy");
	}

	protected sealed override void OnPartAttached() {
		_proxy.OnPartAttached(Part);
	}

	protected sealed override void OnPartDetaching() {
		_proxy.OnPartDetaching(Part);
	}

	private void OnConnected(IPartComponentMode component) {
		// Fires only when the proxied mode differs from the fallback, since otherwise the reported
		// value does not move.
		if (component.Mode != Rules.ModeWhenNotConnected) {
			OnModeChanged(null, null);
		}

		component.ModeChanged += OnModeChanged;
	}

	private void OnDisconnected(IPartComponentMode component) {
		component.ModeChanged -= OnModeChanged;

		if (component.Mode != Rules.ModeWhenNotConnected) {
			OnModeChanged(null, null);
		}
	}
	
	private void OnModeChanged(object sender, EventArgs e) {
		ModeChanged?.Invoke(this, EventArgs.Empty);
	}
}
