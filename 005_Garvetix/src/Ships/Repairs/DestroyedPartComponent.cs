/*
 * Base for components that belong to a destroyed part. The part drives the lifecycle through the
 * explicitly implemented interface. That interface sets Part before the OnAddedToPart hook and
 * clears it after OnRemovedFromPart, so Part is available throughout the hooks. Subclasses
 * override the protected virtual hooks, which all do nothing by default. Ship, Sim and Game are
 * read through Part, so they are null whenever no part is set.
 */
#nullable enable
using System;
using Garvetix.Game;
using Garvetix.Simulation;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Ships.Repairs;

internal abstract class DestroyedPartComponent : DestroyedPart.IDestroyedPartComponentMethods, IComparable<DestroyedPartComponent>
{
	public DestroyedPart? Part { get; private set; }

	public Ship? Ship => Part?.Ship;

	public SimRoot? Sim => Part?.Sim;

	public GameRoot? Game => Part?.Game;

	public PartComponentRules Rules { get; }

	protected DestroyedPartComponent(PartComponentRules rules)
	{
		if (rules == null)
		{
			throw new ArgumentNullException("rules");
		}
		Rules = rules;
	}

	public int CompareTo(DestroyedPartComponent? pc)
	{
		if (pc == null)
		{
			throw new ArgumentNullException("pc");
		}
		// Components sort first by their part's location and then by rule ID, so both components
		// must belong to a part when compared.
		int comparison = Part.Location.CompareTo(pc.Part.Location);
		if (comparison == 0)
		{
			comparison = Rules.ID.CompareTo(pc.Rules.ID);
		}
		return comparison;
	}

	void DestroyedPart.IDestroyedPartComponentMethods.OnAddedToPart(DestroyedPart part)
	{
		Part = part;
		OnAddedToPart(part);
	}

	void DestroyedPart.IDestroyedPartComponentMethods.OnRemovedFromPart(DestroyedPart part)
	{
		OnRemovedFromPart(part);
		Part = null;
	}

	void DestroyedPart.IDestroyedPartComponentMethods.OnPartAttaching(Ship ship)
	{
		OnPartAttaching(ship);
	}

	void DestroyedPart.IDestroyedPartComponentMethods.OnPartAttached()
	{
		OnPartAttached();
	}

	void DestroyedPart.IDestroyedPartComponentMethods.OnPartDetaching()
	{
		OnPartDetaching();
	}

	void DestroyedPart.IDestroyedPartComponentMethods.OnPartDetached(Ship ship)
	{
		OnPartDetached(ship);
	}

	protected virtual void OnAddedToPart(DestroyedPart part)
	{
	}

	protected virtual void OnRemovedFromPart(DestroyedPart part)
	{
	}

	protected virtual void OnPartAttaching(Ship ship)
	{
	}

	protected virtual void OnPartAttached()
	{
	}

	protected virtual void OnPartDetaching()
	{
	}

	protected virtual void OnPartDetached(Ship ship)
	{
	}
}
