/*
 * A toggle that is on while the proxy reports its target component as connected and off once it
 * reports a disconnect. The proxy's subscriptions follow the part's attach and detach. The
 * anticipated state simply mirrors the current state.
 */
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Logic;

internal class ComponentPresenceToggle : PartComponent, IPartComponentToggle
{
	private readonly ProxyHandler<PartComponent> _proxy;
	
	private bool p_isToggleOn;
	
	public event EventHandler<EventArgs> ToggleChanged;
	
	public bool IsToggleOn
	{
		get
		{
			return p_isToggleOn;
		}
		private set
		{
			// ToggleChanged fires only on a real change, so repeated connects or disconnects raise
			// no extra events.
			if (value != p_isToggleOn)
			{
				p_isToggleOn = value;
				this.ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
	
	bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;
	
	public ComponentPresenceToggle(ComponentPresenceToggleRules rules)
		: base(rules)
	{
		_proxy = new ProxyHandler<PartComponent>(rules.ProxyRules, OnConnected, OnDisconnected);
	}
	
	public override void DoExpandedDebugGui(QuickGui gui)
	{
		PartDebugger.DoExpandableComponentGui(gui, _proxy.ProxiedComponent, "Proxy");
	}
	
	protected sealed override void OnPartAttached()
	{
		_proxy.OnPartAttached(Part);
	}
	
	protected sealed override void OnPartDetaching()
	{
		_proxy.OnPartDetaching(Part);
	}
	
	private void OnConnected(PartComponent component)
	{
		IsToggleOn = true;
	}
	
	private void OnDisconnected(PartComponent component)
	{
		IsToggleOn = false;
	}
}
