/*
 * Describes a condition on part operation: whether it is met or anticipated, whether it gates the
 * whole part, and a change event.
 */
using System;

namespace Garvetix.Ships.Parts
{
    /////////////// CODE ///////////////

    interface IOperationalPrerequisite
    {
        event EventHandler<EventArgs> PrerequisiteMetChanged;
        bool IsPrerequisiteMet { get; }
        bool IsPrerequisiteAnticipated { get; }
        bool IsRequiredForWholePartOperation { get; }
    }
}
