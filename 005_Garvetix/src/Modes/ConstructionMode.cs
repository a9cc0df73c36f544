namespace Garvetix.Modes
{
    /// <summary>
    /// Legal is the only allowed value; every other one names a reason construction is refused.
    /// </summary>
    internal enum ConstructionLegality
    {
        Legal,
        IllegalUnknown,
        IllegalInCombat,
        IllegalOutsideSpawnArea,
        IllegalSelfDestructing
    }

    /// <summary>
    /// How construction is paid for and carried out.
    /// </summary>
    internal enum ConstructionMode
    {
        InstantFree,
        InstantCredits,
        InstantResources,
        CrewResources,
        /// <summary>
        /// Crew build, paid with the resources of collected nuggets; like
        /// <see cref="CrewResources"/>, construction goes through the crew.
        /// </summary>
        NuggetResources,
        /// <summary>
        /// The name the career and crew screens use for <see cref="InstantFree"/>: building and
        /// hiring cost nothing and nothing is locked.
        /// </summary>
        Unlimited = InstantFree
    }

    internal enum NuggetDropSource
    {
        Part,
        Storage,
        Crew,
        /// <summary>
        /// The name the career mode uses for <see cref="Part"/>: the drops of a ship's destroyed
        /// parts.
        /// </summary>
        DestroyedShip = Part
    }
}
