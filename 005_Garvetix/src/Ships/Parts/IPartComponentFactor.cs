/*
 * Supplies a float factor to part components, with an event signalling changes.
 */
using Halfling.Geometry;
using System;

namespace Garvetix.Ships.Parts
{
    /////////////// CODE ///////////////

    interface IPartComponentFactor
    {
        event EventHandler<EventArgs> FactorChanged;

        float Factor { get; }
    }
}
