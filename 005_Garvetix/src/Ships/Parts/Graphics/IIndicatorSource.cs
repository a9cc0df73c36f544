/*
 * Exposes a show-indicator flag, with an event for when it changes.
 */
using System;

namespace Garvetix.Ships.Parts.Graphics
{
    /////////////// CODE ///////////////

    interface IIndicatorSource
    {
        event EventHandler<EventArgs> ShowIndicatorChanged;

        bool ShowIndicator { get; }
    }
}
