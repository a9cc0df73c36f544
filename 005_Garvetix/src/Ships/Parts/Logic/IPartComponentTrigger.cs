/*
 * A component whose only member is a Triggered event.
 */
using System;

namespace Garvetix.Ships.Parts.Logic;

internal interface IPartComponentTrigger
{
    event EventHandler<EventArgs> Triggered;
}
