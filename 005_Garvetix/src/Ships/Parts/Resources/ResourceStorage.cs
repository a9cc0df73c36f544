/*
 * Keeps a count of one resource type for a part, bounded by a fixed capacity taken from the rules.
 * Every change to the count goes through the Resources setter. The setter clamps the value,
 * records when the count last rose, raises the change notification and passes only the difference
 * on to the ship-wide totals. Attaching or detaching the part adds or removes the full stored
 * amount and the capacity. Optional hooks empty the storage before an FTL jump and drop nuggets
 * when the part is destroyed or removed.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;
using Halfling;
using Halfling.Geometry;
using Garvetix.Modes;
using Halfling.Serialization;
using Halfling.Gui.Quick;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Resources;

internal class ResourceStorage : BaseResourceStorage
{
	/// <summary>
	/// Holds the logical time of the most recent increase. Time.MinValue means there is no recorded
	/// increase, so nothing is held back.
	/// </summary>
	private Time _readyDelayedSince = Time.MinValue;

	private int p_resources;

	/// <summary>
	/// Capacity comes straight from the rules and never changes, so this event is never raised and
	/// the handlers given to it are not kept.
	/// </summary>
	public override event EventHandler<EventArgs> MaxResourcesChanged
	{
		add
		{
		}
		remove
		{
		}
	}

	public new ResourceStorageRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			return Unsafe.As<ResourceStorageRules>(base.Rules);
		}
	}

	[Serialize(Optional = true)]
	public override int Resources
	{
		get
		{
			return p_resources;
		}
		set
		{
			// With MaxResources 100, setting 130 stores 100 and setting -5 stores 0.
			value = Mathx.Clamp(value, 0, Rules.MaxResources);
			if (value != p_resources)
			{
				int oldResources = p_resources;
				p_resources = value;
				// Only increases restart the readiness delay; spending does not. Without a
				// simulation the time stamp falls back to MinValue.
				if (p_resources > oldResources)
				{
					_readyDelayedSince = Sim?.LogicalTime ?? Time.MinValue;
				}
				OnResourcesChanged();
				// The ship receives the difference, not the new value. Going from 40 to 70 adds
				// 30.
				Ship?.Resources.UpdateStoredResourceTotal(ResourceType, value - oldResources);
			}
		}
	}

	public override int MaxResources => Rules.MaxResources;

	public override bool HasSaveState => true;

	public override int ResourcesReadyToUse
	{
		get
		{
			// With a delay of 2 and an increase at time 10, this returns 0 until time 12. That
			// holds back the whole stored amount, including units stored before the increase.
			if (!(Sim.LogicalTime >= _readyDelayedSince + Rules.DelayBeforeReadyToUse))
			{
				return 0;
			}
			return Resources;
		}
	}

	public ResourceStorage(ResourceStorageRules rules)
		: base(rules)
	{
		// The value goes through the setter, so a StartingResources above MaxResources is clamped.
		Resources = rules.StartingResources;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		Resources.GetIntegrityHash(iHash);
	}

	public override void AddResources(int amount)
	{
		// The setter clamps the sum, so a negative amount removes resources but never goes below
		// 0.
		Resources += amount;
	}

	public void InitializeToMax()
	{
		// This method never lowers the count. With InitToMaxResources 50 and a current count of
		// 70, the count stays 70.
		Resources = Math.Max(Rules.InitToMaxResources ?? Rules.MaxResources, Resources);
	}

	protected sealed override void OnPartAttached2()
	{
		// This adds the full amount and capacity, and OnPartDetaching2 subtracts exactly the same
		// amounts. Between the two calls, the setter keeps the ship's totals current with
		// differences.
		Ship.Resources.UpdateStoredResourceTotal(ResourceType, Resources);
		Ship.Resources.UpdateExplicitCapacityTotal(ResourceType, MaxResources);
		Ship.Resources.UpdateImplicitCapacityTotal(ResourceType, MaxResources);
		if (Rules.DrainOnFtlJump)
		{
			Ship.BeforeFtlJump += OnBeforeFtlJump;
		}
	}

	protected sealed override void OnPartDetaching2()
	{
		Ship.Resources.UpdateStoredResourceTotal(ResourceType, -Resources);
		Ship.Resources.UpdateExplicitCapacityTotal(ResourceType, -MaxResources);
		Ship.Resources.UpdateImplicitCapacityTotal(ResourceType, -MaxResources);
		if (Rules.DrainOnFtlJump)
		{
			Ship.BeforeFtlJump -= OnBeforeFtlJump;
		}
	}

	protected sealed override void OnAddedToPart2(Part part)
	{
		if (Rules.DropResourcesWhenDestroyed)
		{
			part.Destroying += OnDestroying;
		}
	}

	protected sealed override void OnRemovedFromPart2(Part part)
	{
		if (Rules.DropResourcesWhenDestroyed)
		{
			part.Destroying -= OnDestroying;
		}
		// Removal drops the full amount at salvage fraction 1 and marks it as not destroyed. It
		// needs both a ship and a simulation.
		if (Rules.DropResourcesWhenRemoved && Resources > 0 && Ship != null && Sim != null)
		{
			Ship ship = Ship;
			IntRect rect = part.Rect;
			// The drop area is the part's rectangle moved into world space and premultiplied by
			// the opposite of the part's direction. The ship body's velocity at the center of that
			// area becomes the nuggets' velocity, which is zero when the ship has no body.
			RotRect obj = ship.DetTransformShapeToWorld<Rect>(rect);
			obj.PreMultiply(Direction.Zero - part.Direction, asLocalToWorld: true);
			Vector2 val = (Ship.Physics.Body?.GetLinearVelocityFromWorldPoint(obj.Center)).GetValueOrDefault();
			Sim.Nuggets.DropNuggets(ResourceType, Resources, obj, NuggetDropSource.Storage, 1f, destroyed: false, Ship.IsHumanPlayerShip, Ship, val);
		}
	}

	private void OnDestroying(object sender, EventArgs e)
	{
		if (HasResources)
		{
			Ship ship = Ship;
			IntRect rect = Part.Rect;
			RotRect obj = ship.DetTransformShapeToWorld<Rect>(rect);
			obj.PreMultiply(Direction.Zero - Part.Direction, asLocalToWorld: true);
			Vector2 val = (Ship.Physics.Body?.GetLinearVelocityFromWorldPoint(obj.Center)).GetValueOrDefault();
			// The amount is scaled by SalvageFraction.
			bool isHumanPlayer = ((Part.Flags & PartFlags.BuiltByPlayer) == 0) ? (Game?.Mode.IsHumanPlayerIndex(Ship.Metadata.PlayerIndex) ?? false) : true;
			Sim.Nuggets.DropNuggets(ResourceType, Resources, obj, NuggetDropSource.Storage, Part.SalvageFraction, destroyed: true, isHumanPlayer, Ship, val);
		}
	}

	private void OnBeforeFtlJump(object sender, EventArgs e)
	{
		// Going through the setter lowers the ship's stored total by the drained amount.
		Resources = 0;
	}
}
