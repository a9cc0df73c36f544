/*
 * Describes a weapon type as data, read reflectively from its [Serialize] members. Most fields
 * also feed a portable hash. The members without [PortableHash] are ShowExplicitTarget,
 * AlwaysShowCoverage and the visual override fields. The constructor also accepts an 'Emitter'
 * key, which both fills TargetingEmitter when that is missing and adds an ammo-check emitter. The
 * same constructor throws if no targeting emitter results. The predicate methods share one
 * pattern: a ship-relative-point flag is checked first, then an optional part filter that applies
 * only to part targets.
 */
using Garvetix.Data;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Logic;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Weapons;

/// <summary>
/// With Explicit set, only members carrying the attributes take part in serialization and hashing.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
abstract class WeaponRules : OperationalChainablePartComponentRules
{
    #region Properties

    /// <summary>
    /// Required in data, like AIFirepowerRating, while the other fields are optional.
    /// </summary>
    [Serialize]
    [PortableHash]
    public BuffableTime FireInterval;
    [Serialize(Optional = true)]
    [PortableHash]
    public ID<PartComponentRules>? FirePermissionToggle;
    [Serialize(Optional = true)]
    [PortableHash]
    public ID<PartComponentRules> TargetingEmitter;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool AmmoCheckRequiresAllEmitters;
    /// <summary>
    /// Both targeting flags default to true. A weapon counts as ship-wide targetable only when both
    /// are true.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public bool CanBeGivenExplicitTarget = true;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool AllowShipWideExplicitTargets = true;
    [Serialize]
    [PortableHash]
    public BuffableFloat AIFirepowerRating;
    [Serialize(Optional = true)]
    [PortableHash]
    public HashSet<ID<PartCategory>>? AddAIFirepowerRatingsWhenTargetedByPartCategories;
    [Serialize(Optional = true)]
    [PortableHash]
    public ID<PartComponentRules>? AllowShipWideExplicitTargetsToggle;
    [Serialize(Optional = true)]
    [PortableHash]
    public ID<PartComponentRules>? AllowDirectControlToggle;
    [Serialize(Optional = true)]
    [PortableHash]
    public int? DefaultDirectControlBinding;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool IsDefensiveOnly;
    /// <summary>
    /// The weapon salvages the parts it hits, so ships carrying it can salvage parts their crew
    /// cannot (see <see cref="WeaponManager.HasOperationalSalvageWeapons"/>).
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public bool IsSalvageWeapon;
    [Serialize(Optional = true)]
    [PortableHash]
    public ID<PartComponentRules>? EstimateFirepowerToggle;
    [Serialize(Optional = true)]
    [PortableHash]
    public ID<PartComponentRules>? AutoFireToggle;
    /// <summary>
    /// Not hashed, unlike the neighbouring fields, so changing it does not affect the portable
    /// hash.
    /// </summary>
    [Serialize(Optional = true)]
    public bool ShowExplicitTarget = true;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool ShowTargetButtons = true;
    [Serialize(Optional = true)]
    public bool AlwaysShowCoverage;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool AllowDirectControl = true;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool IgnoreSourceShipLOSChecks;
    [Serialize(Optional=true)]
    [PortableHash]
    public bool IgnoreFriendlyStructureLOSChecks = true;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool AllowEnemyStructureAutoTargeting;
    [Serialize(Optional = true)]
    [PortableHash]
    public EffectFilter? ProhibitTargetPartsFilter;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool ProhibitShipRelativePointTargets;
    [Serialize(Optional = true)]
    [PortableHash]
    public EffectFilter? SuppressWholeShipTargetOverlaysForPartsFilter;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool SuppressWholeShipTargetOverlaysWhenTargetingShipRelativePoints;
    [Serialize(Optional = true)]
    [PortableHash]
    public EffectFilter? SuppressShipWideExplicitTargetsWhenTargetingPartsFilter;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool SuppressShipWideExplicitTargetsWhenTargetingShipRelativePoints;
    [Serialize(Optional = true)]
    [PortableHash]
    public EffectFilter? SuppressDirectControlWhenTargetingPartsFilter;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool SuppressDirectControlWhenTargetingShipRelativePoints;
    [Serialize(Optional = true)]
    [PortableHash]
    public EffectFilter? SuppressFirepowerEstimationWhenTargetingPartsFilter;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool SuppressFirepowerEstimationWhenTargetingShipRelativePoints;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool SuppressFirepowerEstimationWhenNotTargetingShipRelativePoints;
    /// <summary>
    /// Can be filled from data and then extended by the constructor from the 'Emitter' and
    /// 'AmmoCheckEmitter' keys.
    /// </summary>
    [Serialize(Optional = true, ReadContentOnly = true)]
    [PortableHash]
    public List<ID<PartComponentRules>> AmmoCheckEmitters = [ ];
    [Serialize(Optional = true)]
    [PortableHash]
    public HashSet<ID<PartCategory>>? SaveSelfTargetPartCategories;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool SaveShipRelativeTargets;
    [Serialize(Optional = true)]
    public NineSlice? OverrideTargetNineSlice;
    [Serialize(Optional = true)]
    public CircleRenderer? OverrideTargetCircle;
    [Serialize(Optional = true)]
    public CappedLine? OverrideTargetLine;
    [Serialize(Optional = true)]
    public ISprite? OverrideReticleSprite;

    #endregion

    #region Construction

    [GenericConstructor]
    protected WeaponRules(GenericSerialReader reader)
    {
        // Set before ReflectiveRead, so a value given in data overrides the default. Derived rules
        // supply the default through the virtual method.
        DefaultDirectControlBinding = GetDefaultDirectControlBinding();

        reader.ReflectiveRead(this);

        // The 'Emitter' value always becomes an ammo-check emitter, but it becomes the targeting
        // emitter only when none was given. For example, with Emitter A and TargetingEmitter B,
        // the targeting emitter stays B and A is appended to AmmoCheckEmitters.
        if (reader.HasValueAt("Emitter"))
        {
            var targetingEmitter = reader.ReadFromPath<ID<PartComponentRules>>("Emitter");
            if (TargetingEmitter == default)
            {
                TargetingEmitter = targetingEmitter;
            }
            AmmoCheckEmitters.Add(targetingEmitter);
        }
        // A default ID means that neither key supplied a targeting emitter.
        if (TargetingEmitter == default)
        {
            throw new DeserializeException("Must specify either an 'Emitter' or a 'TargetingEmitter'.");
        }
        // Appended after any list read from data and any 'Emitter' entry.
        if (reader.HasValueAt("AmmoCheckEmitter"))
        {
            AmmoCheckEmitters.Add(reader.ReadFromPath<ID<PartComponentRules>>("AmmoCheckEmitter"));
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// A ship-relative point is rejected first when that flag is set. The part filter is then
    /// consulted only for part targets, and any other target type is allowed.
    /// </summary>
    public bool IsTargetProhibited(Ship sourceShip, ITarget target)
    {
        if (ProhibitShipRelativePointTargets && target is ShipRelativeTarget) { return true; }
        if (ProhibitTargetPartsFilter is null) { return false; }
        if (target is not Part targetPart) { return false; }
        // The target part's ship is asserted non-null with the ! operator before it is handed to
        // the filter.
        return ProhibitTargetPartsFilter.ValidateHitShipAndPart(targetPart, sourceShip, targetPart.Ship!);
    }

    public bool IsWholeShipTargetInfoSuppressed(Ship sourceShip, ITarget? curTarget)
    {
        if (SuppressWholeShipTargetOverlaysWhenTargetingShipRelativePoints && (curTarget is ShipRelativeTarget)) { return true; }
        if (SuppressWholeShipTargetOverlaysForPartsFilter is null) { return false; }
        if (curTarget is not Part targetPart) { return false; }
        return SuppressWholeShipTargetOverlaysForPartsFilter.ValidateHitShipAndPart(targetPart, sourceShip,
            targetPart.Ship!);
    }

    public bool IsShipWideExplicitTargetingSuppressed(Ship sourceShip, ITarget? curTarget)
    {
        if (SuppressShipWideExplicitTargetsWhenTargetingShipRelativePoints && (curTarget is ShipRelativeTarget)) { return true; }
        if (SuppressShipWideExplicitTargetsWhenTargetingPartsFilter is null) { return false; }
        if (curTarget is not Part targetPart) { return false; }
        return SuppressShipWideExplicitTargetsWhenTargetingPartsFilter.ValidateHitShipAndPart(targetPart, sourceShip,
            targetPart.Ship!);
    }

    public bool IsDirectControlSuppressed(Ship sourceShip, ITarget? curTarget)
    {
        if (SuppressDirectControlWhenTargetingShipRelativePoints && (curTarget is ShipRelativeTarget)) { return true; }
        if (SuppressDirectControlWhenTargetingPartsFilter is null) { return false; }
        if (curTarget is not Part targetPart) { return false; }
        return SuppressDirectControlWhenTargetingPartsFilter.ValidateHitShipAndPart(targetPart, sourceShip,
            targetPart.Ship!);
    }

    /// <summary>
    /// With the 'not targeting' flag set, any target that is not a ship-relative point suppresses
    /// estimation, and that includes a null target. For example, a weapon with no current target
    /// and this flag set returns true before any filter is checked.
    /// </summary>
    public bool IsFirepowerEstimationSuppressed(Ship sourceShip, ITarget? curTarget)
    {
        if (SuppressFirepowerEstimationWhenTargetingShipRelativePoints && (curTarget is ShipRelativeTarget)) { return true; }
        if (SuppressFirepowerEstimationWhenNotTargetingShipRelativePoints && (curTarget is not ShipRelativeTarget)) { return true; }
        if (SuppressFirepowerEstimationWhenTargetingPartsFilter is null) { return false; }
        if (curTarget is not Part targetPart) { return false; }
        return SuppressFirepowerEstimationWhenTargetingPartsFilter.ValidateHitShipAndPart(targetPart, sourceShip,
            targetPart.Ship!);
    }

    /// <summary>
    /// Returns false when no category set is configured, when the target is not a part, or when
    /// none of the part's type categories is in the set.
    /// </summary>
    public bool ShouldSaveSelfTargetPartCategories(ITarget? curTarget)
    {
        if (SaveSelfTargetPartCategories is not null)
        {
            if (curTarget is Part targetPart)
            {
                foreach (var category in targetPart.Rules.TypeCategories)
                {
                    if (SaveSelfTargetPartCategories.Contains(category)) { return true; }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Matches on any one shared type category. It returns false when no category set is
    /// configured.
    /// </summary>
    public bool ShouldAddAIFirepowerRatingFromPart(Part part)
    {
        if (AddAIFirepowerRatingsWhenTargetedByPartCategories != null)
        {
            foreach (var category in part.Rules.TypeCategories)
            {
                if (AddAIFirepowerRatingsWhenTargetedByPartCategories.Contains(category)) { return true; }
            }
        }
        return false;
    }

    /// <summary>
    /// Derived rules can override this default before data is read, including returning null for no
    /// binding.
    /// </summary>
    virtual protected int? GetDefaultDirectControlBinding() => 0;

    #endregion
}
