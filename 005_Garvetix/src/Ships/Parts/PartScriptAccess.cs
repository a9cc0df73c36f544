/*
 * Exposes a read-only view of one ship part to scripts. Each query is forwarded either to the
 * part's Rules data or to live state on the part, such as health, location, fire and buffs. Values
 * are returned as strings, numbers and geometry types. Names passed in by scripts are matched as
 * strings against categories, receivable buffs and the global buff table. The wrapper keeps no
 * state beyond the part reference, so every read reflects the part at that moment.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Crew;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts;

/// <summary>
/// Script access to the part of a ship.
/// </summary>
/// <seealso cref="ShipScriptAccess.Parts"/>
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public class PartScriptAccess
{
    private readonly Part _part;

    internal PartScriptAccess(Part part)
    {
        // Rejecting null here lets every member dereference _part without further checks.
        if (part == null) throw new ArgumentNullException(nameof(part));
        _part = part;
    }

    public string ID => _part.Rules.ID.ToString();

    public int Cost => _part.Rules.Cost;

    public float Density => _part.Rules.Density;

    public int MaxHealth => _part.Rules.MaxHealth;

    public bool Flammable => _part.Rules.Flammable;

    public float InitialPenetrationResistance => _part.GetInitialPenetrationResistance();

    public float ContinuingPenetrationResistance => _part.GetContinuingPenetrationResistance();

    public int CrewCapacity => _part.Rules.CrewCapacity;

    public bool IsExternal => _part.Rules.IsExternal;

    public bool IsWalled => _part.Rules.IsWalled;

    /// <summary>
    /// Scales the part cost by its AI weighting; for example, factor 1.5 with cost 20 gives 30.
    /// </summary>
    public float AIValue => _part.Rules.AIValueFactor * _part.Rules.Cost;

    public ShipScriptAccess Ship => _part.Ship.ScriptAccess;

    public IntVector2 Location => _part.Location;

    public int Rotation => _part.Rotation;

    /// <summary>
    /// The part's Direction is used as its right. The other three add 180, subtract 90 or add 90
    /// degrees before the ship transforms the angle into world space.
    /// </summary>
    public Direction WorldRightDirection => _part.Ship.Physics.TransformRotationToWorld(_part.Direction);

    public Direction WorldLeftDirection => _part.Ship.Physics.TransformRotationToWorld(_part.Direction + Angle.OneEighty);

    public Direction WorldUpDirection => _part.Ship.Physics.TransformRotationToWorld(_part.Direction - Angle.Ninety);

    public Direction WorldDownDirection => _part.Ship.Physics.TransformRotationToWorld(_part.Direction + Angle.Ninety);

    public IntVector2 Size => _part.Size;

    public IntVector2 PhysicalSize => _part.PhysicalSize;

    public float Mass => _part.Mass;

    public IntRect Rect => _part.Rect;

    public IntRect PhysicalRect => _part.PhysicalRect;

    public Vector2 LocalCenter => _part.LocalPhysicalCenter;

    public Vector2 WorldCenter => _part.WorldPhysicalCenter;

    public int Health => _part.Health;

    public float DamageFraction => _part.DamageFraction;

    public int CostToRepair => _part.CostToRepair;

    public bool SpawnedFromDestroyed => _part.SpawnedFromDestroyed;

    public bool IsOnFire => _part.IsOnFire;

    public bool IsInCategory(string category)
    {
        // A linear scan that compares each category's string form using exact, case-sensitive
        // equality.
        foreach (var currCategory in _part.Rules.TypeCategories)
        {
            if (currCategory.ToString() == category) return true;
        }
        return false;
    }

    public bool CanReceiveBuff(string buff)
    {
        foreach (string currBuff in _part.Rules.ReceivableBuffIDs) if (currBuff == buff) return true;
        return false;
    }

    public bool IsBuffed(string buff)
    {
        // The buff name is resolved through the global rules, then looked up among this part's
        // active buffs.
        BuffType type = GameApp.Rules.Buffs[buff];
        return _part.Buffs.ContainsKey(type);
    }

    public float? GetBuffValue(string buff)
    {
        BuffType type = GameApp.Rules.Buffs[buff];
        // Null signals that the buff is absent, which keeps it distinct from an active buff whose
        // value is 0.
        if (_part.Buffs.TryGetValue(type, out var value)) return value;
        return null;
    }
}
