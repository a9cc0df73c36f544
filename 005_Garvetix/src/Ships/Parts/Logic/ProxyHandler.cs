/*
 * Tracks one component of type TComponent with a given rules ID, on either the owning part or a
 * part at a cell offset from it, and reports connects and disconnects through two callbacks.
 * OnPartAttached starts tracking; OnPartDetaching stops it and disconnects. Cell add and remove
 * handlers follow parts entering the target cell, and ComponentAdded and ComponentRemoved follow
 * the component arriving on or leaving the matched part.
 */
using System;

namespace Garvetix.Ships.Parts.Logic;

internal class ProxyHandler<TComponent> where TComponent : class {
    readonly Action<TComponent> _onConnected;
    readonly Action<TComponent> _onDisconnected;

    Part _parentPart;
    /// <summary>
    /// The matched part, set even while its component is still missing, and null when no part is
    /// matched.
    /// </summary>
    Part _proxiedPart;
    TComponent p_proxiedComponent;

    public ProxyRules Rules { get; }

    public TComponent ProxiedComponent {
        get => p_proxiedComponent;
        private set {
            // The field is updated before the callbacks run, so they see the new value, and the
            // ComponentRemoved subscription moves with the connection.
            if (value != p_proxiedComponent) {
                var oldComponent = p_proxiedComponent;
                p_proxiedComponent = value;
                if (oldComponent!=null) {
                    _proxiedPart.ComponentRemoved -= OnProxiedPartComponentRemoved;
                    _onDisconnected?.Invoke(oldComponent);
                }
                if (p_proxiedComponent!=null) {
                    _proxiedPart.ComponentRemoved += OnProxiedPartComponentRemoved;
                    _onConnected?.Invoke(p_proxiedComponent);
                }
            }
        }
    }

    public ProxyHandler( ProxyRules rules, Action<TComponent> onConnected=null, Action<TComponent> onDisconnected=null ) {
        if (rules == null) throw new ArgumentNullException( nameof( rules ) );
        Rules = rules;
        _onConnected = onConnected;
        _onDisconnected = onDisconnected;
    }

    public void OnPartAttached( Part part ) {
        if (part == null) throw new ArgumentNullException( nameof( part ) );

        _parentPart = part;

        if (Rules.PartLocation.HasValue) {
            // The rules offset is relative to the owning part; it becomes a ship cell through the
            // part's location and rotation.
            var cell = part.Rules.GetShipRelativeCell( Rules.PartLocation.Value, part.Location, part.Rotation );
            var proxyPart = part.Ship.Parts[cell];
            // A part already in the cell is matched now, because the handlers only cover later
            // changes.
            if (proxyPart!=null) OnProxiedPartAdded( proxyPart );
            part.Ship.Parts.RegisterCellAddHandler( cell, OnProxiedPartAdded );
            part.Ship.Parts.RegisterCellRemoveHandler( cell, OnProxiedPartRemoved );
        }
        else {
            OnProxiedPartAdded( part );
        }
    }

    public void OnPartDetaching( Part part ) {
        if (part == null) throw new ArgumentNullException( nameof( part ) );

        // The cell is recomputed the same way and the handlers are unregistered before
        // disconnecting.
        if (Rules.PartLocation.HasValue) {
            var cell = part.Rules.GetShipRelativeCell( Rules.PartLocation.Value, part.Location, part.Rotation );
            part.Ship.Parts.UnregisterCellAddHandler( cell, OnProxiedPartAdded );
            part.Ship.Parts.UnregisterCellRemoveHandler( cell, OnProxiedPartRemoved );
            var proxyPart = part.Ship.Parts[cell];
            if (proxyPart!=null) OnProxiedPartRemoved( proxyPart );
        }
        else {
            OnProxiedPartRemoved( part );
        }

        _parentPart = null;
    }

    void OnProxiedPartAdded( Part part ) {
        // With no criteria every part matches; a part that fails the criteria is ignored.
        if (Rules.PartCriteria == null || Rules.PartCriteria.IsMatch(_parentPart, part)) {
            _proxiedPart = part;
            if (part.TryGetComponent( Rules.ComponentID, out TComponent component )) {
                ProxiedComponent = component;
            }
            else {
                // Waits for the component to be added later.
                part.ComponentAdded += OnProxiedPartComponentAdded;
            }
        }
    }

    void OnProxiedPartRemoved( Part part ) {
        if (_proxiedPart!=null) {
            // If connected, clearing the component drops the ComponentRemoved subscription;
            // otherwise only the ComponentAdded wait is left to drop.
            if (ProxiedComponent != null) {
                ProxiedComponent = null;
            }
            else {
                _proxiedPart.ComponentAdded -= OnProxiedPartComponentAdded;
            }
            _proxiedPart = null;
        }
    }

    void OnProxiedPartComponentAdded( Part part, PartComponent component ) {
        if (component.Rules.ID == Rules.ComponentID) {
            if (component is TComponent c) {
                _proxiedPart.ComponentAdded -= OnProxiedPartComponentAdded;
                ProxiedComponent = c;
            }
        }
    }

    void OnProxiedPartComponentRemoved( Part part, PartComponent component ) {
        if (component == ProxiedComponent) {
            ProxiedComponent = null;
            // Keeps the part matched and waits for a component with the same ID to come back.
            _proxiedPart.ComponentAdded += OnProxiedPartComponentAdded;
        }
    }
}
