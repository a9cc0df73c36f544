/*
 * Combines several desired-size providers into one, per axis either summing their sizes or taking
 * the largest, as chosen at construction. Nothing is cached: each read of a size asks every
 * provider again. A change event from any provider is raised again as this provider's own event
 * for the same axis.
 */
using Halfling.Gui.Components.Rects;
using System;
using System.Linq;

namespace Halfling.Gui;

/// <summary>
/// A desired-size provider that combines others, by sum or by maximum on each axis.
/// </summary>
public class DesiredSizeMultiProvider : IDesiredSizeProvider {

    public event EventHandler<EventArgs>? DesiredScreenWidthPotentiallyChanged;
    public event EventHandler<EventArgs>? DesiredScreenHeightPotentiallyChanged;

    private readonly DesiredSizeMultiOperation _operation;
    private readonly IDesiredSizeProvider[] _providers;

    public float DesiredScreenWidth => Combine(_providers.Select(p => p.DesiredScreenWidth));

    public float DesiredScreenHeight => Combine(_providers.Select(p => p.DesiredScreenHeight));

    public DesiredSizeMultiProvider(DesiredSizeMultiOperation operation, params IDesiredSizeProvider[] providers) {
        _operation = operation;
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));

        foreach (IDesiredSizeProvider provider in _providers) {
            // The event is raised with this combined provider as sender, so listeners see one
            // source whichever provider changed.
            provider.DesiredScreenWidthPotentiallyChanged += (_, _) => DesiredScreenWidthPotentiallyChanged?.Invoke(this, EventArgs.Empty);
            provider.DesiredScreenHeightPotentiallyChanged += (_, _) => DesiredScreenHeightPotentiallyChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private float Combine(System.Collections.Generic.IEnumerable<float> values) {
        // Sizes 10 and 30 give 40 under Add and 30 under Max; with no providers both give 0, Add
        // through the empty Sum and Max through DefaultIfEmpty.
        return _operation switch {
            DesiredSizeMultiOperation.Add => values.Sum(),
            DesiredSizeMultiOperation.Max => values.DefaultIfEmpty(0).Max(),
            _ => throw new NotSupportedException($"Unknown DesiredSizeMultiOperation '{_operation}'."),
        };
    }
}
