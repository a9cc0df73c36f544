/*
 * Describes a player-versus-player mode as data: the map generator, allowed ship classes, required
 * part categories, choices of teams, time limits and distances, perimeter damage values, spawn
 * layout, and the colours and sounds used to present a match. Fields that shape play carry both
 * Serialize and PortableHash. The renderers, sounds, media effects, paint schemes and map
 * generator are only serialized. The one behaviour, IsShipDesignLegal, is virtual so concrete
 * modes can add to or replace its checks.
 */
using System;
using System.Linq;
using Garvetix.Data;
using Garvetix.Generators.Galaxies;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.MultiPlayer.Pvp {
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  internal abstract class PvpModeRules {
    [Serialize]
    public GalaxyGenerator MapGenerator;

    [Serialize]
    [PortableHash]
    public ID<ShipRules>[] AllowedShipClasses;

    [Serialize]
    [PortableHash]
    public ID<PartCategory>[] RequiredPartCategories;

    [Serialize]
    [PortableHash]
    public Teams[] Teams;

    [Serialize]
    [PortableHash]
    public TimeLimit[] TimeLimits;

    [Serialize]
    [PortableHash]
    public FleetDistance[] FleetDistances;

    [Serialize]
    [PortableHash]
    public PerimeterDistance[] PerimeterDistances;

    [Serialize]
    [PortableHash]
    public float PerimeterDamageFractionPerTick;

    [Serialize]
    [PortableHash]
    public float PerimeterDamageFractionPerTickPerDistance;

    [Serialize]
    [PortableHash]
    public float PerimeterDamageChancePerTick;

    [Serialize]
    public MultiMediaEffectRules PerimeterDamageMediaEffects;

    [Serialize]
    public CircleRenderer PerimeterCircle;

    [Serialize]
    public CircleRenderer MinimapPerimeterCircle;
    
    [Serialize]
    public ISoundEffect GameEndSound;

    [Serialize]
    [PortableHash]
    public Vector2D[][] SpawnPatterns;

    [Serialize]
    [PortableHash]
    public float DistBetweenShipsInPattern;

    [Serialize]
    [PortableHash]
    public float DistBetweenPlayersOnTeam;

    [Serialize]
    public PaintScheme[] PlayerColorSchemes;

    [Serialize]
    public PaintScheme LocalPlayerColorScheme;

    [Serialize]
    public PaintScheme FriendlyPlayerColorScheme;

    [Serialize]
    public PaintScheme EnemyPlayerColorScheme;

    /// <summary>
    /// Marked optional, so a mode's data may leave out its list of official rulesets.
    /// </summary>
    [Serialize(Optional = true)]
    public OfficialRuleset[] OfficialRulesets;

    /// <summary>
    /// A design passes only if its ship class is in AllowedShipClasses, its blueprint parts cover
    /// RequiredPartCategories, and UpdateBlueprintValidity returns true. The early returns mean
    /// UpdateBlueprintValidity is called only after both list checks pass.
    /// </summary>
    public virtual bool IsShipDesignLegal(Ship ship) {
      if (!AllowedShipClasses.Contains(ship.Rules.ID))
        return false;

      if (!ship.BlueprintParts.HasPartsInCategories(RequiredPartCategories))
        return false;

      return ship.UpdateBlueprintValidity();
    }
  }
}
