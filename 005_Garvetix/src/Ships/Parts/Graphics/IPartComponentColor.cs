/*
 * A part component's colour, with a change event.
 */
using System;
using Halfling;
using Halfling.Graphics;

namespace Garvetix.Ships.Parts.Graphics;

internal interface IPartComponentColor
{
    event EventHandler<EventArgs> ColorChanged;

    Color Color { get; }
}
