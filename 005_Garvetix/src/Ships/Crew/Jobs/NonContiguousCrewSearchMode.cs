using System.Diagnostics.CodeAnalysis;
using Garvetix.Simulation;
using Halfling.Scene2D;

namespace Garvetix.Ships.Crew.Jobs
{
    /// <summary>
    /// Defines restrictions on which source(s) a crew member can spawn from
    /// when the ship(s) are non-contiguous.
    /// </summary>
    internal enum NonContiguousCrewSearchMode
    {
        /// <summary>
        /// Non-contiguous search is disabled. No crew will spawn from this part
        /// when the ships are not contiguous. (Default)
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Non-contiguous jobs are enabled; however, a valid airlock must be available
        /// to enter/exit the sources.
        /// </summary>
        EnabledRequireAirlock = 1,

        /// <summary>
        /// Non-contiguous search is enabled and no airlock is required. Crew will be able
        /// to spawn from this source, as long as the ship with the source is not destroyed.
        /// </summary>
        EnabledWithoutAirlock = 2
    }
}
