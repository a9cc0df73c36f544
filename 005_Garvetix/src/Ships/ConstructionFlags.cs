/*
 * Construction option flags; Default is 29 = 1+4+8+16, which is every option except
 * RebuildDestroyed.
 */
namespace Garvetix.Ships;

[System.Flags]
public enum ConstructionFlags : int
{
    None = 0,
    RepairExisting = 1,
    RebuildDestroyed = 2,
    MatchBlueprints = 4,
    FireCrew = 8,
    HireCrew = 16,
    Default = RepairExisting | MatchBlueprints | FireCrew | HireCrew
}
