/*
 * Mirrors the on/off state of a toggle component reached through a ProxyHandler built from the
 * proxy rules. Part attach and detach are passed to the handler, which calls back on connect and
 * disconnect. On connect the state is copied and later changes are followed; on disconnect the
 * state falls back to IsOnWhenNotConnected. ToggleChanged fires only when the mirrored state
 * actually changes.
 */
using System;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Logic;

internal class PartToggleProxy : PartComponent, IPartComponentToggle
{
	private readonly ProxyHandler<IPartComponentToggle> _proxy;

	private bool p_isToggleOn;

	public PartToggleProxyRules Rules { get; }

	public bool IsToggleOn
	{
		get
		{
			return p_isToggleOn;
		}
		private set
		{
			if (value != p_isToggleOn)
			{
				p_isToggleOn = value;
				this.ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Read live from the connected component, and not cached, so it can differ from IsToggleOn.
	/// </summary>
	public bool IsToggleOnAnticipated => _proxy.ProxiedComponent?.IsToggleOnAnticipated ?? Rules.IsOnWhenNotConnected;

	public event EventHandler<EventArgs> ToggleChanged;

	public PartToggleProxy(PartToggleProxyRules rules)
		: base(rules)
	{
		Rules = rules;
		_proxy = new ProxyHandler<IPartComponentToggle>(rules.ProxyRules, OnConnected, OnDisconnected);
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_proxy.ProxiedComponent, "Proxy");
	}

	protected sealed override void OnPartAttached()
	{
		_proxy.OnPartAttached(base.Part);
	}

	protected sealed override void OnPartDetaching()
	{
		_proxy.OnPartDetaching(base.Part);
	}

	private void OnConnected(IPartComponentToggle component)
	{
		// Copies the state before subscribing, so the mirror is right even if the source never
		// changes.
		IsToggleOn = component.IsToggleOn;
		component.ToggleChanged += OnToggleChanged;
	}

	private void OnDisconnected(IPartComponentToggle component)
	{
		component.ToggleChanged -= OnToggleChanged;
		IsToggleOn = Rules.IsOnWhenNotConnected;
	}

	private void OnToggleChanged(object sender, EventArgs e)
	{
		IsToggleOn = _proxy.ProxiedComponent.IsToggleOn;
	}
}
