/*
 * Lets part components observe a trigger through one Triggered event.
 */
using System;

namespace Garvetix.Ships.Parts
{
    /////////////// CODE ///////////////

    interface IPartComponentTrigger
    {
        event EventHandler<EventArgs> Triggered;
    }
}
