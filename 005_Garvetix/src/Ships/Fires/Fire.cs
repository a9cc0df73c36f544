/*
 * Models a fire burning at one grid cell of a ship: it takes in an extinguishing resource as a
 * resource sink and removes itself once its health reaches zero. It is built with rules, a
 * location and a health value, and it is only attached to a ship by OnAdded. OnAdded sets Ship,
 * creates the optional fire sprite and indicator, and registers the fire with the ship's
 * resources. OnRemoved undoes those steps and clears Ship. Serialization writes the rules ID by
 * path and the remaining [Serialize] members reflectively.
 */
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Reflection;

namespace Garvetix.Ships.Fires;

[ReflectiveSerialization(Explicit = true), TrackMultipleReferences(ExcludeSerializers = new[] { typeof(Halfling.Serialization.Binary.BinarySerializer) })]
internal partial class Fire : FireManager.IFireMembers,Resources.IResourceSink, IGenericSerializable
{
    private readonly ShipRules _shipRules;
    private Rendering.ManagedAtlasQuad _quad;
    private Rendering.IManagedIndicatorHandle _indicatorHandle;
    
    public FireRules Rules => _shipRules.Fire;
    [Serialize] public IntVector2 Location { get; private set; }
    [Serialize] public int Health { get; private set; }
    [Serialize] public int SourcePlayer { get; set; }
    public Simulation.SimRoot? Sim => Ship?.Sim;
    public Ship? Ship { get; private set; }
    // Looks up the part covering Location in the Normal rect layer; it is null while the fire has
    // no ship.
    public Part? Part => Ship?.Parts[Location, PartRectType.Normal];

    public Fire(ShipRules shipRules, IntVector2 loc, int health, int sourcePlayer)
    {
        ArgumentNullException.ThrowIfNull(shipRules);
        _shipRules = shipRules;
        Location = loc;
        Health = health;
        SourcePlayer = sourcePlayer;
    }

	#region Generic Serialization

    [GenericConstructor]
    protected Fire(GenericSerialReader reader)
    {
		// _shipRules is readonly and not marked [Serialize], so it is rebuilt from the ID that
		// WriteTo stores under the same path before the reflective read.
		_shipRules = GameApp.Rules.GetShipRules(reader.ReadFromPath<Data.ID<ShipRules>>("ShipRulesID"));
        reader.ReflectiveRead(this);
	}

    void IGenericSerializable.WriteTo(GenericSerialWriter writer, Halfling.Serialization.ProgressTracker? progressTracker, MemberInfo member)
    {
		writer.WriteToPath("ShipRulesID", _shipRules.ID);
        writer.ReflectiveWrite(this);
	}

    #endregion

	#region IResourceSink Members

	Data.ID<Garvetix.Resources.ResourceRules> Resources.IResourceSink.ResourceType => Rules.FireExtinguishResource;
    public bool AllowNonContiguousSourceSearch => ((Resources.IResourceSink)this).AllowNonContiguousCrewSearch;
	// Non-contiguous crew search is allowed only when the fire sits on a part that has a queued
	// repair; a missing construction manager counts as false.
	bool Resources.IResourceSink.AllowNonContiguousCrewSearch => Part is Part p && (Ship?.OptionalConstructionManager?.IsRepairQueued(p) ?? false);
    bool Resources.IResourceSink.AllowExternalDelivery => true;
    // Capacity ignores the requested type and the remaining Health, and always reports one
    // nugget's maximum of the extinguish resource.
    int Resources.IResourceSink.GetRemainingCapacity(Data.ID<Garvetix.Resources.ResourceRules> resourceType, bool allowPreferredTypeMismatch) => Rules.FireExtinguishResource.GetResourceRules().MaxPerNugget;

    int? Resources.IResourceSink.GetBaseRolePriority(Roles.Role? role, Data.ID<Garvetix.Resources.ResourceRules> resourceType)
    {
        int priority;
        // A role's own priority is looked up under the configured faux part type and the job's
        // fake component ID; with no role or no entry, the default priority applies.
        if (Rules.AssociateFireExtinguishJobWithPart is Data.ID<PartRules> fauxPartType)
        {
            Roles.PriorityKey priorityKey = new(fauxPartType, Crew.Jobs.FireExtinguishJob.FakeComponentID);
            if(role is null || !role.Priorities.TryGetValue(priorityKey, out priority))
                priority = Rules.DefaultFireExtinguishPriority;
        }
        else priority = Rules.DefaultFireExtinguishPriority;

        // A non-positive priority becomes null, so a role priority of 0 yields null.
        return priority > 0 ? priority : null;
    }

    int Resources.IResourceSink.GetSortPriority(bool externalDelivery, Game.Multiplayer.MPValueType valueType)
    {
        // External deliveries sort with 14 and crew deliveries with 4.
        return externalDelivery ? 14 : 4;
    }
    int Resources.IResourceSink.ReceiveResources(Data.ID<Garvetix.Resources.ResourceRules> resourceType, int amount, bool sticky, bool playSound)
    {
        // Each unit removes one health point, and the full amount is reported as taken even when
        // it overshoots; health 3 receiving 5 ends at -2 and returns 5.
        Health -= amount;
        // Removal is queued on the simulation under the ship's ID instead of running inside the
        // delivery. The static lambda gets the fire as its argument and captures nothing. Sim and
        // Ship are read through Ship here, so the fire must be attached.
        if (Health <= 0)
            Sim.EnqueueDeterministic(Ship!.UniqueID, this, static (self) =>
            {
                Fire thisFire = (Fire)self;
                thisFire.Ship?.Fires.RemoveFire(thisFire);
            });
        return amount;
    }

    Crew.Jobs.ResourceTransferJob Resources.IResourceSink.CreateJob(Resources.IResourceSource source, Game.Multiplayer.MPValue<int> resourcesRequested, float dist)
    {
        return new Crew.Jobs.FireExtinguishJob(source, this, resourcesRequested, dist);
    }

    #endregion

    #region IFireMembers Members

    void FireManager.IFireMembers.OnAdded(Ship ship)
    {
        Ship = ship;
        // Both the fire sprite and the indicator are optional per the rules, and each uses the
        // cell location without random rotation.
        if (Rules.FireSprite is not null)
            _quad = ship.Renderer.GetLayerQuads(Rules.FireSpriteLayer).CreateQuad(MakeQuad(Rules.FireSprite, Location, randomRotation: false), Rules.FireSprite.SubLayerIndex);
        
        if (Rules.IndicatorSprite is not null)
            _indicatorHandle = Ship.Renderer.Indicators.CreateIndicator(MakeQuad(Rules.IndicatorSprite, Location, randomRotation: false), Rules.IndicatorSprite.SubLayerIndex);

        ship.Resources.RegisterSink(this);
    }

    void FireManager.IFireMembers.OnRemoved()
    {
        // ReassignCrew runs first, while Ship and the sink registration are still in place.
        ReassignCrew();
        Ship!.Resources.UnregisterSink(this);
        _quad?.Dispose();
        _quad = null;
        _indicatorHandle?.Dispose();
        _indicatorHandle = null;
        // Clearing Ship also makes Sim and Part null again.
        Ship = null;
    }

    #endregion
}
