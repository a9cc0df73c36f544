/*
 * Watches whether a ship is in view and calls subscribed callbacks each time that changes.
 * Subscribe lazily creates one monitor per ship, adds it to the ship's components and chains the
 * callback. It then turns updating on, either at once or through the simulation's
 * non-deterministic queue. Unsubscribe removes a callback and turns updating off once none remain.
 * Each update compares the ship's current IsInView with the cached value and reports only changes.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling.Scene2D;

namespace Garvetix.Ships;

/// <summary>
/// Monitors if a <see cref="Ship"/> is in <see cref="IFocusTarget.IsInView"/>.
/// </summary>
internal class ShipInViewMonitor : ShipComponent
{
    /// <summary>
    /// Holds one monitor per ship; the table holds its keys weakly, so an entry here does not keep
    /// a ship alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Ship, ShipInViewMonitor> s_monitors = new();

    private bool _inView;
    private Action<Ship, bool>? _onInViewChanged;

    private ShipInViewMonitor()
    {
        // Updated in the view controllers' bucket, the frame work that moves the camera.
        UpdateBucket = UpdateBuckets.ViewController;
    }

    public static void Subscribe(Ship ship, Action<Ship, bool> onInViewChanged)
    {
        ArgumentNullException.ThrowIfNull(ship);
        ArgumentNullException.ThrowIfNull(onInViewChanged);

        var monitor = s_monitors.GetValue(ship, s =>
        {
            var m = new ShipInViewMonitor();
            s.Components.Add(m);
            return m;
        });

        lock (monitor)
        {
            monitor._onInViewChanged += onInViewChanged;

            var sim = monitor.Sim;
            if (sim != null)
                sim.EnqueueNonDeterministic(() =>
                {
                    if (monitor._onInViewChanged != null)
                        monitor.UpdatingEnabled = true;
                });
            else
                monitor.UpdatingEnabled = true;
        }
    }
    
    public static void Unsubscribe(Ship ship, Action<Ship, bool> onInViewChanged)
    {
        ArgumentNullException.ThrowIfNull(ship);
        ArgumentNullException.ThrowIfNull(onInViewChanged);

        if (!s_monitors.TryGetValue(ship, out var monitor))
            return;

        lock (monitor)
        {
            monitor._onInViewChanged -= onInViewChanged;
            // Updating stops only when the last handler is removed; the queued check keeps a later
            // Subscribe from being undone.
            if (monitor._onInViewChanged == null)
            {
                var sim = monitor.Sim;
                if (sim != null)
                    sim.EnqueueNonDeterministic(() =>
                    {
                        if (monitor._onInViewChanged == null)
                            monitor.UpdatingEnabled = false;
                    });
                else
                    monitor.UpdatingEnabled = false;
            }
        }
    }

    protected sealed override void OnComponentActivated()
    {
        // Seeding the cache here keeps the first Update from reporting the initial state as a
        // change.
        _inView = Ship!.IsInView;
    }

    protected override void Update(SceneRoot root)
    {
        bool inView = Ship!.IsInView;
        if (inView != _inView)
        {
            _inView = inView;
            _onInViewChanged?.Invoke(Ship!, inView);
        }
    }
}
