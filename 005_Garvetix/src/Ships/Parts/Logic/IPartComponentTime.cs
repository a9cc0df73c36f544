/*
 * A Time value, with an event raised when it changes.
 */
using System;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Logic;

internal interface IPartComponentTime
{
    event EventHandler<EventArgs> TimeChanged;

    Time Time { get; }
}
