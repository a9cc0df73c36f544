/*
 * Re-raises, as its own Triggered event, the Triggered events of a trigger component found through
 * ProxyHandler, possibly on another part. The handler's connect and disconnect callbacks move the
 * subscription whenever the proxied component appears, changes or goes away, and the lookup runs
 * only while the owning part is attached.
 */
using System;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Logic;

internal class PartTriggerProxy : PartComponent, IPartComponentTrigger {
    readonly ProxyHandler<IPartComponentTrigger> _proxy;

    public event EventHandler<EventArgs> Triggered;

    public PartTriggerProxy( PartTriggerProxyRules rules ) : base( rules ) {
        _proxy = new ProxyHandler<IPartComponentTrigger>( rules.ProxyRules, OnConnected, OnDisconnected );
    }

    public override void DoExpandedDebugGui( QuickGui gui ) {
        PartDebugger.DoExpandableComponentGui( gui, _proxy.ProxiedComponent, "Proxy" );
    }

    protected sealed override void OnPartAttached() => _proxy.OnPartAttached( Part );
    protected sealed override void OnPartDetaching() => _proxy.OnPartDetaching( Part );

    void OnConnected( IPartComponentTrigger component ) {
        component.Triggered += OnTriggered;
    }

    void OnDisconnected( IPartComponentTrigger component ) {
        component.Triggered -= OnTriggered;
    }

    void OnTriggered( object sender, EventArgs e ) {
        Triggered?.Invoke( this, EventArgs.Empty );
    }
}
