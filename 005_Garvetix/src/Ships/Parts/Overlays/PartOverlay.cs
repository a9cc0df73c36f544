/*
 * Base for components drawn over or under ships. It keeps static per-part and per-ship registries
 * so a renderer can collect the overlays for a selected part or ship. An overlay joins the part
 * registry when added to a part and the ship registry when its part attaches to a ship, each
 * according to its rules flags, and leaves them in the matching removal step. The lifecycle
 * overrides are sealed and forward to the numbered hooks, so subclasses cannot bypass
 * registration.
 */
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.PortableHashing;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Overlays;

internal abstract class PartOverlay : OperationalPartComponent
{
	/// <summary>
	/// ConditionalWeakTable keys do not keep parts alive. An entry goes away once its part is
	/// collected.
	/// </summary>
	private static readonly ConditionalWeakTable<Part, List<PartOverlay>> s_partOverlays = new ConditionalWeakTable<Part, List<PartOverlay>>();
	
	private static readonly ConditionalWeakTable<Ship, List<PartOverlay>> s_shipOverlays = new ConditionalWeakTable<Ship, List<PartOverlay>>();
	
	public PartOverlayRules Rules { get; }
	
	protected PartOverlay(PartOverlayRules rules)
		: base(rules)
	{
		Rules = rules;
	}
	
	public virtual void DrawUnderlay(float camScale) { }
	
	public virtual void DrawOverlay(float camScale) { }
	
	/// <summary>
	/// Appends to the caller's collection without clearing it. A part with no registered overlays
	/// adds nothing.
	/// </summary>
	public static void GetAllOnPart(Part part, ICollection<PartOverlay> overlays)
	{
		if (part == null)
		{
			throw new ArgumentNullException("part");
		}
		if (overlays == null)
		{
			throw new ArgumentNullException("overlays");
		}
		if (s_partOverlays.TryGetValue(part, out var partOverlays))
		{
			for (int i = 0; i < partOverlays.Count; i++)
			{
				overlays.Add(partOverlays[i]);
			}
		}
	}
	
	public static void GetAllOnShip(Ship ship, ICollection<PartOverlay> overlays)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		if (overlays == null)
		{
			throw new ArgumentNullException("overlays");
		}
		if (s_shipOverlays.TryGetValue(ship, out var shipOverlays))
		{
			for (int i = 0; i < shipOverlays.Count; i++)
			{
				overlays.Add(shipOverlays[i]);
			}
		}
	}
	
	protected sealed override void OnAddedToPart2(Part part)
	{
		if (Rules.RenderWhenPartSelected)
		{
			// GetValue creates the list when the first overlay registers for this part.
			s_partOverlays.GetValue(part, (Part _) => new List<PartOverlay>()).Add(this);
		}
		OnAddedToPart3(part);
	}
	
	protected virtual void OnAddedToPart3(Part part) { }
	
	protected sealed override void OnRemovedFromPart2(Part part)
	{
		// Throws if this overlay is not in the part's list, so each removal must pair with an
		// earlier registration.
		if (Rules.RenderWhenPartSelected && (!PartOverlay.s_partOverlays.TryGetValue(part, out var partOverlays) || !partOverlays.Remove(this)))
		{
			throw new InvalidOperationException("Wasn't associated with the part.");
		}
		OnRemovedFromPart3(part);
	}
	
	protected virtual void OnRemovedFromPart3(Part part) { }
	
	/// <summary>
	/// Ship registration happens as the part attaches to a ship, independent of the part
	/// registration.
	/// </summary>
	protected sealed override void OnPartAttaching(Ship ship)
	{
		if (Rules.RenderWhenShipSelected)
		{
			s_shipOverlays.GetValue(ship, (Ship _) => new List<PartOverlay>()).Add(this);
		}
		OnPartAttaching2(ship);
	}
	
	protected virtual void OnPartAttaching2(Ship ship) { }
	
	protected sealed override void OnPartDetached(Ship ship)
	{
		if (Rules.RenderWhenShipSelected && (!PartOverlay.s_shipOverlays.TryGetValue(ship, out var shipOverlays) || !shipOverlays.Remove(this)))
		{
			throw new InvalidOperationException("Wasn't associated with the ship.");
		}
		OnPartDetached2(ship);
	}
	
	protected virtual void OnPartDetached2(Ship ship) { }
}
