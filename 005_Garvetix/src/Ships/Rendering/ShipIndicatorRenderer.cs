/*
 * Draws one ship's indicators and makes indicators at the same location cycle through one another.
 * Indicators are grouped by the center of their quad's first vertex. Each carries an
 * IndicatorQuadDynamic holding its index and the group size, and the whole group is renumbered
 * whenever an indicator is added or removed. Callers get a handle from CreateIndicator and release
 * it by disposing it or by passing it to DestroyIndicator.
 */
using Halfling.Geometry;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Rendering
{
    class ShipIndicatorRenderer : SimpleShipComponent, IDisposable
    {
        private readonly AtlasPrimitiveManager<AtlasQuad, IndicatorQuadDynamic> _primitiveManager;
        /// <summary>
        /// Keyed by indicator location; lists stay in the dictionary after they empty.
        /// </summary>
        private readonly Dictionary<Vector2, List<ManagedIndicatorHandle>> _indicatorsByLocation = new();

        public ShipIndicatorRenderer(Ship ship) : base(ship)
        {
            _primitiveManager = new(Halfling.Graphics.PerformanceMode.Fast, () =>
            { });
        }

        public void Draw()
        {
            // The indicator material is set before the atlases are drawn.
            Halfling.App.Graphics.SetToMaterial(GameApp.Rules.IndicatorMaterial);
            _primitiveManager.Draw(Ship.Rules.IndicatorAtlases);
        }

        public IManagedIndicatorHandle CreateIndicator(in AtlasQuad quad, int subIndex)
        {
            var indicatorList = GetIndicatorList(quad.V1.Center.XY);
            // Existing siblings are renumbered for the size they will have after the add. With two
            // already present they become (0,3) and (1,3), and the new one gets (2,3).
            UpdateCycleData(indicatorList, 1);

            // Count is read before the Add below, so it is the new indicator's index.
            var primitive = _primitiveManager.AddPrimitive(in quad, new IndicatorQuadDynamic(indicatorList.Count, indicatorList.Count + 1), subIndex);

            var handle = new ManagedIndicatorHandle(this, primitive);
            indicatorList.Add(handle);
            return handle;
        }


        public void DestroyIndicator(IManagedIndicatorHandle handle)
        {
            // Only handles made by this class are accepted; any other implementation throws.
            if (handle is not ManagedIndicatorHandle realHandle)
                throw new InvalidOperationException();
            DestroyIndicatorInternal(realHandle);
        }

        private void DestroyIndicatorInternal(ManagedIndicatorHandle handle)
        {
            // A handle already disposed has no Manager and throws ObjectDisposedException. A
            // handle from another renderer throws ArgumentException.
            ObjectDisposedException.ThrowIf(handle.Manager is null, handle);
            if (handle.Manager != this)
                throw new ArgumentException("Handle is not managed by this instance", nameof(handle));

            handle.Dispose();
        }

        public void Dispose()
        {
            _primitiveManager.Dispose();
        }

        private static void UpdateCycleData(List<ManagedIndicatorHandle> indicatorList, int extraSiblingCount)
        {
            int newCount = indicatorList.Count + extraSiblingCount;
            for (int i = 0; i < indicatorList.Count; i++)
                indicatorList[i].CycleData = new IndicatorQuadDynamic(i, newCount);
        }

        private List<ManagedIndicatorHandle> GetIndicatorList(Vector2 location)
        {
            if (!_indicatorsByLocation.TryGetValue(location, out var list))
            {
                list = new();
                _indicatorsByLocation.Add(location, list);
            }
            return list;
        }

        private sealed class ManagedIndicatorHandle : IManagedIndicatorHandle
        {
            private readonly IManagedAtlasPrimitive<AtlasQuad, IndicatorQuadDynamic> _managedPrimitive;

            public ShipIndicatorRenderer? Manager { get; private set; }
            public IndicatorQuadDynamic CycleData {
                get => _managedPrimitive.Data2;
                set => _managedPrimitive.Data2 = value;
            }

            public ManagedIndicatorHandle(ShipIndicatorRenderer manager, IManagedAtlasPrimitive<AtlasQuad, IndicatorQuadDynamic> managedPrimitive)
            {
                Manager = manager;
                _managedPrimitive = managedPrimitive;
            }

            public void Dispose()
            {
                // Disposing a second time does nothing.
                if (Manager is null)
                    return; // no-op if it's already destroyed

                var manager = Manager;
                // The group is found again from the stored quad's location, which is the same key
                // used at creation.
                var indicatorList = manager.GetIndicatorList(_managedPrimitive.Data1.V1.Center.XY);
                indicatorList.Remove(this);
                _managedPrimitive.Dispose();
                // The remaining siblings are renumbered without an extra slot, so removing the
                // middle of three leaves (0,2) and (1,2).
                UpdateCycleData(indicatorList, 0);
                Manager = null;
            }
        }
    }
}
