/*
 * A float value, with an event raised when it changes.
 */
using System;

namespace Garvetix.Ships.Parts.Logic;

internal interface IPartComponentValue
{
    event EventHandler<EventArgs> ValueChanged;

    float Value { get; }
}
