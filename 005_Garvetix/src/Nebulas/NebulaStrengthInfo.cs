using Garvetix.Data;

namespace Garvetix.Nebulas;

/// <summary>
/// Information about the nebula's in a certain location
/// </summary>
/// <param name="Type">
/// The type of nebula
/// </param>
/// <param name="Strength">
/// The strength, from 0 to 1, of the nebula
/// </param>
/// <param name="NearestTri">
/// The nearest triangle of the nebula grid
/// </param>
internal record struct NebulaStrengthInfo(ID<NebulaTypeRules> Type, float Strength, TriCoord NearestTri)
{
    /// <summary>
    /// Looked up through the global rules on each access, so the record itself carries only the ID.
    /// </summary>
    public NebulaTypeRules TypeRules => GameApp.Rules.GetNebulaTypeRules(Type);
}
