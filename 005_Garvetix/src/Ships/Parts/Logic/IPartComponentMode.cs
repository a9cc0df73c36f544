/*
 * An integer mode, with an event raised when it changes.
 */
using System;

namespace Garvetix.Ships.Parts.Logic;

internal interface IPartComponentMode
{
    event EventHandler<EventArgs> ModeChanged;

    int Mode { get; }
}
