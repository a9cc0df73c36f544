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
        CrewResources
    }

    internal enum NuggetDropSource
    {
        Part,
        Storage,
        Crew
    }
}
