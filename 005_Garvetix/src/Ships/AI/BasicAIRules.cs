/*
 * Holds the tuning data for a basic ship AI and the conditions it attaches to part trigger and
 * toggle controls. Every field in these classes carries both Serialize and PortableHash, so the
 * same values are read from data and included in the hash. CreateAI passes this same rules object
 * to each new BasicAI.
 */
using Garvetix.Game;
using Garvetix.Data;
using Microsoft.Scripting.Hosting;
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;

#nullable enable
namespace Garvetix.Ships.AI;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Basic")]
[ReflectivePortableHashing(Explicit = true)]
class BasicAIRules : ShipAIRules {
    [Serialize, PortableHash]
    public float TargetAcquireRangeBeyondSight;
    [Serialize, PortableHash]
    public float TargetAbandonRangeBeyondSight;
    [Serialize, PortableHash]
    public float TargetSwitchThresholdFactor;
    [Serialize, PortableHash]
    public float TargetDistanceFactorExponent;

    [Serialize, PortableHash]
    public float AttackRotationSwitchThresholdFactor;
    [Serialize, PortableHash]
    public int AttackRotationsToCheck;
    [Serialize, PortableHash]
    public Time TargetFirepowerCacheTime;
    [Serialize, PortableHash]
    public int PartTargetChecksPerUpdate;
    [Serialize, PortableHash]
    public float PartTargetSwitchThresholdFactor;
    [Serialize, PortableHash]
    public float PartTargetValueFactorPerPenetrationDist;
    [Serialize, PortableHash]
    public float AttackAngleChangeChance;
    [Serialize, PortableHash]
    public Range<Angle> AttackAngleChangeDelta;

    [Serialize, PortableHash]
    public float PatrolRadius;
    
    [Serialize(Optional = true), PortableHash]
    public UITriggerCondition[]? UITriggerConditions;
    [Serialize(Optional = true), PortableHash]
    public UIToggleCondition[]? UIToggleConditions;

    /// <summary>
    /// The constructor is private, so code outside the class cannot create rules with new;
    /// instances are built from a GenericSerialReader, which is passed on to the ShipAIRules base.
    /// </summary>
    [GenericConstructor]
    private BasicAIRules(GenericSerialReader reader) : base(reader)
    {
    }

    /// <summary>
    /// Each call returns a new BasicAI, and all of them share this one rules instance, not a copy
    /// of it.
    /// </summary>
    public override ShipAI CreateAI() {
        return new BasicAI(this);
    }
}

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class UITriggerCondition {
    [Serialize, PortableHash]
    public ID<PartTriggerGuiRules> TriggerID;
    
    /// <summary>
    /// Both code fields are optional and nullable, so either, both or neither may be absent.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public CompiledCode? Condition;
    [Serialize(Optional = true), PortableHash]
    public CompiledCode? PerPartCondition;
}

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class UIToggleCondition {
    [Serialize, PortableHash]
    public ID<PartToggleGuiRules> ToggleID;

    /// <summary>
    /// The null-forgiving initializer keeps this non-nullable array from raising a warning,
    /// although it is a required field.
    /// </summary>
    [Serialize, PortableHash]
    public UIToggleStateCondition[] StateConditions = null!;
}

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class UIToggleStateCondition {
    [Serialize, PortableHash]
    public int State;
    
    [Serialize(Optional = true), PortableHash]
    public CompiledCode? Condition;
    [Serialize(Optional = true), PortableHash]
    public CompiledCode? PerPartCondition;
}
