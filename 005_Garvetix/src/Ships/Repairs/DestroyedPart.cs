/*
 * A part marked as destroyed holds a list of destroyed-part components built from its rules, with
 * each component also indexed by its rule ID. Components get lifecycle calls in a fixed order:
 * added-to-part first, then attaching and attached if the part is already on a ship. Removal
 * mirrors this in reverse. When the part itself attaches to or detaches from a ship, the overrides
 * forward the matching call to every component in list order. It also lists the destroyed doors on
 * its rect, tests contiguity with live neighbouring parts, and answers door queries from the
 * destroyed-doors collection.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Scene2D;

namespace Garvetix.Ships.Repairs;

internal class DestroyedPart : CommonBasePart
{
	/// <summary>
	/// DestroyedPartComponent implements these calls explicitly, so only code that casts to this
	/// interface, as this class does, can drive a component's lifecycle.
	/// </summary>
	public interface IDestroyedPartComponentMethods
	{
		void OnAddedToPart(DestroyedPart part);

		void OnRemovedFromPart(DestroyedPart part);

		void OnPartAttaching(Ship ship);

		void OnPartAttached();

		void OnPartDetaching();

		void OnPartDetached(Ship ship);
	}

	private readonly List<DestroyedPartComponent> _components = new List<DestroyedPartComponent>();

	/// <summary>
	/// Dictionary.Add throws on a repeated key, so each component rule ID can appear at most once
	/// per part.
	/// </summary>
	private readonly Dictionary<ID<PartComponentRules>, DestroyedPartComponent> _componentsByID = new Dictionary<ID<PartComponentRules>, DestroyedPartComponent>();

	public IEnumerable<DestroyedPartComponent> Components => _components;

	public override bool HasComponents => _components.Count > 0;

	public DestroyedPart(PartRules rules, IntVector2 loc, int rot)
		: base(rules, loc, rot)
	{
		using TempList<DestroyedPartComponent> newComponentsTemp = TempList<DestroyedPartComponent>.Alloc();
		foreach (PartComponentRules destroyedComponent in rules.DestroyedComponents)
		{
			// A component limited to one rotation is kept only when it matches rot; for example,
			// OnlyWithRotation 1 with rot 3 skips it, and a component with no limit is always
			// kept.
			if (destroyedComponent.OnlyWithRotation.HasValue && destroyedComponent.OnlyWithRotation != rot)
			{
				continue;
			}
			DestroyedPartComponent destroyedPartComponent = destroyedComponent.CreateDestroyedComponent();
			((List<DestroyedPartComponent>)(object)newComponentsTemp).Add(destroyedPartComponent);
		}
		// The constructor adds everything in one batch, so every component is indexed before any
		// of them gets OnAddedToPart. At this point Ship is normally unset, so the attach calls
		// come later through OnShipComponentAttaching.
		AddComponents(newComponentsTemp);
	}

	public void AddComponent(DestroyedPartComponent component)
	{
		if (component == null)
		{
			throw new ArgumentNullException("component");
		}
		_components.Add(component);
		_componentsByID.Add(component.Rules.ID, component);
		IDestroyedPartComponentMethods destroyedPartComponentMethods = component;
		destroyedPartComponentMethods.OnAddedToPart(this);
		// With no ship yet, the attaching and attached calls are left to the part's own attach
		// overrides.
		if (base.Ship != null)
		{
			destroyedPartComponentMethods.OnPartAttaching(base.Ship);
			destroyedPartComponentMethods.OnPartAttached();
		}
	}

	public void AddComponents(IList<DestroyedPartComponent> components)
	{
		if (components == null)
		{
			throw new ArgumentNullException("components");
		}
		// The first pass stores and indexes all components before any callback runs. That way, a
		// component's OnAddedToPart can already find its siblings through GetComponent.
		for (int i = 0; i < components.Count; i++)
		{
			DestroyedPartComponent destroyedPartComponent = components[i];
			_components.Add(destroyedPartComponent);
			_componentsByID.Add(destroyedPartComponent.Rules.ID, destroyedPartComponent);
		}
		for (int j = 0; j < components.Count; j++)
		{
			IDestroyedPartComponentMethods destroyedPartComponentMethods = components[j];
			destroyedPartComponentMethods.OnAddedToPart(this);
			if (base.Ship != null)
			{
				destroyedPartComponentMethods.OnPartAttaching(base.Ship);
				destroyedPartComponentMethods.OnPartAttached();
			}
		}
	}

	public void RemoveComponent(DestroyedPartComponent component)
	{
		if (component == null)
		{
			throw new ArgumentNullException("component");
		}
		// Removal runs in reverse order to adding. The component leaves the list and the index,
		// gets detaching and then detached if the part is on a ship, and only then gets
		// removed-from-part, which clears its Part.
		_components.Remove(component);
		_componentsByID.Remove(component.Rules.ID);
		IDestroyedPartComponentMethods destroyedPartComponentMethods = component;
		if (base.Ship != null)
		{
			destroyedPartComponentMethods.OnPartDetaching();
			destroyedPartComponentMethods.OnPartDetached(base.Ship);
		}
		destroyedPartComponentMethods.OnRemovedFromPart(this);
	}

	/// <summary>Fetches a <see cref="T:Garvetix.Ships.Repairs.DestroyedPartComponent" /> given its ID and an expected type.</summary>
	/// <typeparam name="T">The expected component type, such as <see cref="T:Garvetix.Ships.Repairs.Graphics.RedprintPartSprite" />.</typeparam>
	/// <param name="id">The ID of the component, such as <c>"Foo::Main"</c>.</param>
	/// <returns>The component.</returns>
	/// <exception cref="T:System.InvalidOperationException">If no component exists by that ID or the <typeparamref name="T" /> type is wrong.</exception>
	public T GetComponent<T>(ID<PartComponentRules> id) where T : class
	{
		if (!_componentsByID.TryGetValue(id, out DestroyedPartComponent value))
		{
			throw new InvalidOperationException($"No component named '{id}' in part '{base.Rules.ID}'.");
		}
		if (!(value is T result))
		{
			throw new InvalidOperationException($"Component '{id}' in part '{base.Rules.ID}' is not of type '{typeof(T)}'.");
		}
		return result;
	}

	public IEnumerable<DestroyedDoor> GetDestroyedDoors()
	{
		foreach (DoorLocation loc in DoorsManager.GetAllDoorLocationsFor(base.Rect))
		{
			// A null result means no destroyed door is at that location, so the location is
			// skipped. The sequence is lazy and reads the ship's doors only as it is enumerated.
			DestroyedDoor door = base.Ship.DestroyedDoors[loc];
			if (door != null)
			{
				yield return door;
			}
		}
	}

	public bool HasAdjacentExistingPart()
	{
		// Our allowed contiguity is turned to the part's current rotation and limited to the cells
		// next to the physical rect.
		AdjacencyFlags mask = base.Rules.AllowedContiguity.Rotate(Rotation);
		foreach (var (pos, adjacentFlags) in GetAdjacentCellsWithAdjacency(PartRectType.Physical, mask))
		{
			// Only live parts in ship.Parts count here, and empty cells are skipped.
			Part part = base.Ship.Parts[pos, PartRectType.Physical];
			if (part == null)
			{
				continue;
			}
			// The neighbour's flags are turned by its rotation plus two steps, so that its side is
			// compared against the flags recorded for our side.
			AdjacencyFlags adjacencyFlags = part.Rules.AllowedContiguity.Rotate(part.Rotation + 2);
			// The method returns true at the first neighbour whose flags overlap ours. A part with
			// no qualifying neighbour returns false.
			if ((adjacentFlags & adjacencyFlags) != 0)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// These four overrides forward the part's own ship and scene lifecycle to every component, in
	/// list order.
	/// </summary>
	protected override void OnShipComponentAttaching(Ship ship)
	{
		foreach (DestroyedPartComponent component in _components)
		{
			((IDestroyedPartComponentMethods)component).OnPartAttaching(ship);
		}
	}

	protected override void OnComponentAttached(SceneNode node)
	{
		foreach (DestroyedPartComponent component in _components)
		{
			((IDestroyedPartComponentMethods)component).OnPartAttached();
		}
	}

	protected override void OnComponentDetaching(SceneNode node)
	{
		foreach (DestroyedPartComponent component in _components)
		{
			((IDestroyedPartComponentMethods)component).OnPartDetaching();
		}
	}

	protected override void OnShipComponentDetached(Ship ship)
	{
		foreach (DestroyedPartComponent component in _components)
		{
			((IDestroyedPartComponentMethods)component).OnPartDetached(ship);
		}
	}

	protected override bool ShipHasDoorAt(IntVector2 cell, TravelDirection dir)
	{
		// Door checks for a destroyed part look only at the ship's destroyed doors.
		return base.Ship.DestroyedDoors.HasDoorAt(cell, dir);
	}
}
