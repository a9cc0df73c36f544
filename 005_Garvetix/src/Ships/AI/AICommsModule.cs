/*
 * Defines the serializable rules type that builds AI comms modules, and the base module that every
 * concrete comms module derives from. AICommsModuleRules.CreateModule turns rules plus
 * AIParameters into a live module. The module then receives ship lifecycle callbacks (attach,
 * detach, stasis, AI ticks) and answers capability queries about a caller ship and a callee ship.
 * Each query returns a nullable bool in which null means the module takes no position; the base
 * class answers null to all of them. The content getters throw NotSupportedException unless
 * overridden, and the module serializes itself reflectively.
 */
namespace Garvetix.Ships.AI;

using System;
using static Garvetix.Ships.AI.CommsModules.AIDialogueModule;

using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.Missions;
using Garvetix.Ships.AI.CommsModules;
using Garvetix.Crew;


/// <summary>
/// The concrete rules subtype is recorded in, and selected by, a field named Type.
/// </summary>
[ReflectiveSerialization(Explicit = true), SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
[ReflectivePortableHashing(Explicit = true)]
internal abstract class AICommsModuleRules
{
    /// <summary>
    /// Builds a new module instance from these rules and the given AIParameters.
    /// </summary>
    public abstract AICommsModule CreateModule(AIParameters parameters);
}

[ReflectiveSerialization(Explicit = true)]
internal abstract class AICommsModule : IDisposable
{
    /// <summary>
    /// Produces a new module for the given parameters; what state carries over is up to each
    /// subclass.
    /// </summary>
    public abstract AICommsModule Clone(AIParameters parameters);

    public virtual void Dispose()
    {
    }

    public virtual void GetIntegrityHash(IntegrityHash iHash)
    {
    }

    public virtual void OnAttached(Ship ship)
    {
    }

    public virtual void OnDetaching(Ship ship)
    {
    }

    public virtual void OnEnteringStasis(Ship ship)
    {
    }

    /// <summary>
    /// Answers true only when the callee is not preparing an FTL jump and at least one of the
    /// trade, crew, mission, tech or dialogue queries returns true; otherwise it answers null,
    /// never false. Example: a callee preparing to jump with WillTrade true still yields null.
    /// Construction help and O2 refill play no part in this check.
    /// </summary>
    public virtual bool? WillAnswerCall(Ship caller, Ship callee)
    {
        return !callee.Ftl.IsPreparingToJump && (WillTrade(caller, callee) == true || WillProvideCrew(caller, callee) == true || WillProvideMissions(caller, callee) == true || WillProvideTechs(caller, callee) == true || WillProvideDialogue(caller, callee) == true) ? true : null;
    }

    public virtual bool? WillTrade(Ship caller, Ship callee)
    {
        return null;
    }

    public virtual bool? WillHelpWithConstruction(Ship caller, Ship callee)
    {
        return null;
    }

    public virtual bool? WillAllowO2Refill(Ship ship, CrewSoul crew)
    {
        return null;
    }

    public virtual bool? WillProvideCrew(Ship caller, Ship callee)
    {
        return null;
    }

    public virtual bool? WillProvideMissions(Ship caller, Ship callee)
    {
        return null;
    }

    public virtual bool? WillProvideTechs(Ship caller, Ship callee)
    {
        return null;
    }

    public virtual bool? WillProvideDialogue(Ship caller, Ship callee)
    {
        return null;
    }

    /// <summary>
    /// This getter and the two below throw NotSupportedException unless a subclass overrides them.
    /// </summary>
    public virtual MissionList GetProvidedMissions(Ship caller, Ship callee)
    {
        throw new NotSupportedException();
    }

    public virtual MissionList GetPendingMissionRewards(Ship caller, Ship callee)
    {
        throw new NotSupportedException();
    }

    public virtual DialogueExchange GetDialogueExchange(Ship player, Ship aiShip)
    {
        throw new NotSupportedException();
    }

    public virtual void OnAITick(Ship ship, ShipAI ai)
    {
    }

    /// <summary>
    /// A null writer throws before anything is written.
    /// </summary>
    public virtual void WriteTo(GenericSerialWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.ReflectiveWrite(this);
    }

    /// <summary>
    /// Fills this existing instance in place rather than producing a new one.
    /// </summary>
    public virtual void ReadFrom(GenericSerialReader reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }
        // Reads this object's serialized members.
        reader.ReflectiveRead(this);
    }

    protected AICommsModule()
    {
    }
}
