/*
 * Describes the fixed rules of a player-versus-player mode. These cover the map generator, allowed
 * ship classes, required part categories, the option lists a lobby picks from, perimeter damage
 * tuning, spawn layout, the sale refund fraction, and visual and audio assets. Fields tagged
 * PortableHash feed a portable hash. The generator, media, renderer and sound fields and the
 * optional ruleset list are serialized but kept out of that hash. Ruleset maps option keys to
 * chosen indexes, and OfficialRuleset adds localized name keys and a default flag.
 */
using Garvetix.Data;
using Garvetix.Generators.Galaxies;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp;

using HashSetOfShipClasses = HashSet<ID<ShipRules>>;
using HashSetOfPartCategories = HashSet<ID<PartCategory>>;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal abstract class PvpModeRules
{
	[Serialize]
	public GalaxyGenerator MapGenerator;

	[Serialize, PortableHash]
	public HashSetOfShipClasses AllowedShipClasses;

	[Serialize, PortableHash]
	public HashSetOfPartCategories RequiredPartCategories;

	/// <summary>
	/// Checks run cheapest first and stop at the first failure, so blueprint validity is only
	/// recomputed for ships whose class and required parts already pass.
	/// </summary>
	public virtual bool IsShipDesignLegal(Ship ship)
	{
		if (!AllowedShipClasses.Contains(ship.Rules.ID)) return false;
		if (!ship.BlueprintParts.HasPartsInCategories(RequiredPartCategories)) return false;
		// This call both refreshes the blueprint's validity state and returns it, so it can change
		// the ship even when the result is false.
		if (!ship.UpdateBlueprintValidity()) return false;
		return true;
	}


	/// <summary>
	/// Each array is a list of choices offered to the lobby, and PvpInit stores the picked values
	/// or indexes.
	/// </summary>
	[Serialize, PortableHash]
	public Teams[] Teams;

	[Serialize, PortableHash]
	public TimeLimit[] TimeLimits;

	[Serialize, PortableHash]
	public FleetDistance[] FleetDistances;

	/// <summary>
	/// Optional: only modes whose lobby offers these choices carry them.
	/// </summary>
	[Serialize(Optional = true)]
	public AsteroidDensity[] AsteroidDensities;

	[Serialize(Optional = true)]
	public NebulasType[] NebulasTypes;

	[Serialize, PortableHash]
	public PerimeterDistance[] PerimeterDistances;

	[Serialize, PortableHash]
	public float PerimeterDamageFractionPerTick;

	[Serialize, PortableHash]
	public float PerimeterDamageFractionPerTickPerDistance;

	[Serialize, PortableHash]
	public float PerimeterDamageChancePerTick;

	[Serialize]
	public MultiMediaEffectRules PerimeterDamageMediaEffects;

	[Serialize]
	public CircleRenderer PerimeterCircle;

	[Serialize]
	public CircleRenderer MinimapPerimeterCircle;

	[Serialize]
	public ISoundEffect GameEndSound;


	/// <summary>
	/// Each inner array is one formation of offsets, spaced out using DistBetweenShipsInPattern.
	/// </summary>
	[Serialize, PortableHash]
	public Vector2[][] SpawnPatterns;

	[Serialize, PortableHash]
	public float DistBetweenShipsInPattern;

	[Serialize, PortableHash]
	public float DistBetweenPlayersOnTeam;

	[Serialize, PortableHash]
	public float FractionalSaleRefund;

	[Serialize(Optional = true)]
	public OfficialRuleset[] OfficialRulesets;
}

[ReflectiveSerialization(Explicit = true)]
internal class Ruleset
{
	// option key -> option index
	[Serialize(ReadContentOnly = true)]
	public readonly Dictionary<string, int> Options = new();
}

[ReflectiveSerialization(Explicit = true)]
internal class OfficialRuleset : Ruleset
{
	[Serialize]
	public KeyString NameKey;

	[Serialize]
	public KeyString ShortNameKey;

	/// <summary>
	/// When absent from the data this stays false.
	/// </summary>
	[Serialize(Optional = true)]
	public bool IsDefault;
}
