/*
 * Exposes an on/off toggle state for part components, with an event for when it changes.
 */
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts
{
    /////////////// CODE ///////////////

    interface IPartComponentToggle
    {
        event EventHandler<EventArgs> ToggleChanged;

        bool IsToggleOn { get; }
    }
}
