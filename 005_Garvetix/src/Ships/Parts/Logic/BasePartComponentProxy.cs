/*
 * Finds a component of type TComponent by rules ID, either on the owning part or on a part at a
 * cell offset from it, and keeps that link current as parts and components come and go. Attaching
 * checks the cell's current occupant, then registers cell handlers. A matching part is remembered,
 * and if its component is absent the proxy waits on ComponentAdded. Assigning ProxiedComponent
 * moves the ComponentRemoved subscription and calls OnConnected or OnDisconnected for subclasses.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    abstract class BasePartComponentProxyRules : ChainablePartComponentRules
    {
        /// <summary>
        /// Cell given in the owning part's frame; when null, the proxy targets its own part.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public IntVector2? PartLocation;
        [Serialize(Optional = true), PortableHash]
        public RelativePartCriteria PartCriteria;
        [Serialize, PortableHash]
        public ID<PartComponentRules> ComponentID;

        protected BasePartComponentProxyRules()
        {
        }
    }

    abstract class BasePartComponentProxy<TComponent> : ChainablePartComponent
        where TComponent : class
    {
        public new BasePartComponentProxyRules Rules { get; }

        /// <summary>
        /// The ProxiedComponent setter subscribes and unsubscribes on this part, so it must be set
        /// before a component is assigned and cleared only after.
        /// </summary>
        private Part _proxiedPart;
        private TComponent p_proxiedComponent;

        public TComponent ProxiedComponent
        {
            get
            {
                return p_proxiedComponent;
            }
            set
            {
                if (value != p_proxiedComponent)
                {
                    // Disconnects the old component before the field changes, so OnDisconnected
                    // still receives it.
                    if (p_proxiedComponent != null)
                    {
                        _proxiedPart.ComponentRemoved -= OnProxiedPartComponentRemoved;
                        OnDisconnected(p_proxiedComponent);
                    }
                    p_proxiedComponent = value;
                    if (p_proxiedComponent != null)
                    {
                        _proxiedPart.ComponentRemoved += OnProxiedPartComponentRemoved;
                        OnConnected(p_proxiedComponent);
                    }
                }
            }
        }

        protected BasePartComponentProxy(BasePartComponentProxyRules rules)
            : base(rules)
        {
            Rules = rules;
        }

        protected sealed override void OnPartAttached()
        {
            if (Rules.PartLocation != null)
            {
                // Converts the rules offset into a ship cell using the part's location and
                // rotation; detaching recomputes the same cell to unregister.
                var loc = Part.Rules.GetShipRelativeCell(Rules.PartLocation.Value, Part.Location, Part.Rotation);
                var proxiedPart = Ship.Parts[loc, PartRectType.Normal];
                if (proxiedPart != null)
                    OnProxiedPartAdded(proxiedPart);
                // Registered after the current occupant is handled, so later adds and removes on
                // that cell rebind the proxy.
                Ship.Parts.RegisterCellAddHandler(loc, OnProxiedPartAdded);
                Ship.Parts.RegisterCellRemoveHandler(loc, OnProxiedPartRemoved);
            }
            else
            {
                OnProxiedPartAdded(Part);
            }
        }

        protected sealed override void OnPartDetaching()
        {
            if (Rules.PartLocation != null)
            {
                var loc = Part.Rules.GetShipRelativeCell(Rules.PartLocation.Value, Part.Location, Part.Rotation);
                // Unregisters before releasing, so no cell event arrives once detaching has begun.
                Ship.Parts.UnregisterCellAddHandler(loc, OnProxiedPartAdded);
                Ship.Parts.UnregisterCellRemoveHandler(loc, OnProxiedPartRemoved);
                var proxiedPart = Ship.Parts[loc, PartRectType.Normal];
                if (proxiedPart != null)
                    OnProxiedPartRemoved(proxiedPart);
            }
            else
            {
                OnProxiedPartRemoved(Part);
            }
        }

        private void OnProxiedPartAdded(Part part)
        {
            if (Rules.PartCriteria == null || Rules.PartCriteria.IsMatch(Part, part))
            {
                _proxiedPart = part;
                if (part.TryGetComponent(Rules.ComponentID, out TComponent component))
                {
                    ProxiedComponent = component;
                }
                else
                {
                    part.ComponentAdded += OnProxiedPartComponentAdded;
                }
            }
        }

        private void OnProxiedPartRemoved(Part part)
        {
            // The argument is not checked; the held part is released. The component is dropped or
            // the pending ComponentAdded wait is cancelled, and the part is cleared last because
            // the setter still needs it.
            if (_proxiedPart != null)
            {
                if (ProxiedComponent != null)
                {
                    ProxiedComponent = null;
                }
                else
                {
                    _proxiedPart.ComponentAdded -= OnProxiedPartComponentAdded;
                }
                _proxiedPart = null;
            }
        }

        private void OnProxiedPartComponentAdded(Part part, PartComponent component)
        {
            if (component.Rules.ID == Rules.ComponentID)
            {
                // A component with the matching ID but another type is ignored, and the wait
                // continues.
                if (component is TComponent comp)
                {
                    _proxiedPart.ComponentAdded -= OnProxiedPartComponentAdded;
                    ProxiedComponent = comp;
                }
            }
        }
        private void OnProxiedPartComponentRemoved(Part part, PartComponent component)
        {
            if (component == ProxiedComponent)
            {
                ProxiedComponent = null;
                // Waits again, so a replacement component with the same ID reconnects.
                _proxiedPart.ComponentAdded += OnProxiedPartComponentAdded;
            }
        }

        protected virtual void OnConnected(TComponent component)
        {
        }

        protected virtual void OnDisconnected(TComponent component)
        {
        }
    }
}
