/*
 * Exposes as its own value the value of a component found through ProxyHandler, or
 * ValueWhenNotConnected while none is connected. Its ValueChanged is forwarded from the proxied
 * component. It is also raised on connect and disconnect when the connected value differs from the
 * fallback, so listeners see the switch.
 */
using System;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Logic;

internal class PartValueProxy : PartComponent, IPartComponentValue {
    readonly ProxyHandler<IPartComponentValue> _proxy;

    public event EventHandler<EventArgs> ValueChanged;

    public PartValueProxyRules Rules { get; }

    public float Value => _proxy.ProxiedComponent?.Value ?? Rules.ValueWhenNotConnected;

    public PartValueProxy( PartValueProxyRules rules ) : base( rules ) {
        Rules = rules;
        _proxy = new ProxyHandler<IPartComponentValue>( rules.ProxyRules, OnConnected, OnDisconnected );
    }

    public override void DoExpandedDebugGui( QuickGui gui ) {
        PartDebugger.DoExpandableComponentGui( gui, _proxy.ProxiedComponent, "Proxy" );
    }

    protected sealed override void OnPartAttached() => _proxy.OnPartAttached( Part );
    protected sealed override void OnPartDetaching() => _proxy.OnPartDetaching( Part );

    void OnConnected( IPartComponentValue component ) {
        // ProxyHandler stores the new component before this callback runs, so Value already
        // reports it here.
        if (!component.Value.Equals( Rules.ValueWhenNotConnected )) OnValueChanged( null, null );
        component.ValueChanged += OnValueChanged;
    }

    void OnDisconnected( IPartComponentValue component ) {
        component.ValueChanged -= OnValueChanged;
        if (!component.Value.Equals( Rules.ValueWhenNotConnected )) OnValueChanged( null, null );
    }

    void OnValueChanged( object sender, EventArgs e ) {
        ValueChanged?.Invoke( this, EventArgs.Empty );
    }
}
