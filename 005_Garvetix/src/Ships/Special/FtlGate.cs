/*
 * FtlGate is a landmark that links a ship to a destination map node and serves as that ship's
 * special command context. Selected ships with FTL drives get a gate jump command and a context
 * circle instead of the usual selection circle. When Landmark activates the component,
 * OnComponentActivated2 hooks the destination indicator drawing, adds the gate to a per-simulation
 * list and notifies the map node manager; deactivation undoes each step and throws if the gate is
 * missing from the list. Stasis gates are added to and removed from the same list through the
 * static register calls, and the static lookups read it.
 */
using Garvetix.Data;
using Garvetix.Ships.Commands;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Overlays;
using Garvetix.Ships.Parts.Ftl;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.GalaxyMap;
using Garvetix.Simulation;
using Garvetix.Localization;

namespace Garvetix.Ships.Special
{
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "FtlGate")]
partial class FtlGate : Landmark, ISpecialCommandContext
{
	/// <summary>
	/// Implemented by the map node collection, which the activation and deactivation hooks cast to
	/// this interface and notify of each gate added or removed.
	/// </summary>
	public interface IMapNodeManagerMembers
	{
		void OnFtlGateAdded(FtlGate gate);
		void OnFtlGateRemoved(FtlGate gate);
	}



	/******************/
	/*** Properties ***/
	/******************/
	[Serialize]
	public ObjectID DestinationID { get; private set; }

	/// <summary>
	/// Optional when serialized, so data that lacks it loads as null.
	/// </summary>
	[Serialize(Optional = true)]
	public Vector2? JumpEffectsSource { get; private set; }

	/// <summary>
	/// Null when there is no Game; otherwise the node is looked up by DestinationID.
	/// </summary>
	public MapNode DestinationNode =>
		Game?.Map.Nodes[DestinationID];

	/// <summary>
	/// True only when a destination is confirmed and the first step of the route there (with
	/// unknown nodes treated as impassable) is this gate's node; for a route A→B→C with C
	/// confirmed, the gate leading to B is the destination gate.
	/// </summary>
	public bool IsDestinationGate => Game?.DestinationMapNode.Confirmed != null &&
		Game.Map.Nodes.GetFirstNodeInPathTo(Game.DestinationMapNode.Confirmed, treatUnknownNodesAsImpassable: true) == DestinationNode;

	/// <summary>
	/// Subtracting the camera rotation keeps the icon in line with the gate as it appears on
	/// screen.
	/// </summary>
	public override Direction IconRotation => Ship.WorldRotation - (float)Sim.Camera.WorldRotation;

	public override bool IsFtlPoint => true;

	/// <summary>
	/// Keyed weakly by SimRoot, so a simulation's gate list does not outlive the simulation.
	/// </summary>
	private static readonly ConditionalWeakTable<SimRoot, List<MetaFtlGate>>
		s_simFtlGates = new ConditionalWeakTable<SimRoot, List<MetaFtlGate>>();



	/*****************/
	/*** Functions ***/
	/*****************/
	public FtlGate(MapNode destinationNode, Vector2? jumpEffectsSource, ID<DoodadRules> doodadID)
		: base(doodadID)
	{
		// A gate always needs a destination; only its ID is stored, and the node is resolved again
		// through DestinationNode.
		if (destinationNode == null)
			throw new ArgumentNullException(nameof(destinationNode));

		DestinationID = destinationNode.UniqueID;
		JumpEffectsSource = jumpEffectsSource;
	}

	/// <summary>
	/// Deserialization constructor; DestinationID and JumpEffectsSource come from the serialized
	/// data.
	/// </summary>
	[GenericConstructor]
	protected FtlGate(GenericSerialReader reader) : base(reader) { }

	public virtual Command? CreateCommand(Ship commandedShip, bool isTentative)
	{
		// Ships without FTL drives get no command, so the gate offers them nothing.
		if (!commandedShip.Ftl.HasFtlDrives)
			return null;

		var collisionAvoidance = Command.GetDesiredCollisionAvoidanceFlags();

		// The command targets this gate's ship and uses a newly allocated local command ID.
		return new FtlGateJumpCommand(
			commandedShip: commandedShip,
			id: commandedShip.Commands.AllocLocalCommandID(),
			target: Ship,
			collisionAvoidance: collisionAvoidance,
			isTentative: isTentative);
	}

	/// <summary>
	/// Returns true only when it drew the circle: at least one selected ship must have FTL drives,
	/// and the GUI must not already show an indicator for this ship.
	/// </summary>
	public virtual bool DrawContextCircle(Ship targetShip)
	{
		if (!Sim.PlayerInput.SelectedCommandExecutableShips.Any(s => s.Ftl.HasFtlDrives))
			return false;

		if (Game?.Gui.HasIndicatorFor(Ship.IndicatorSource, isFtlPoint: false) == true)
			return false;

		float targetSize = targetShip.GetWorldBoundingRadius(1.5f);
		// The thickness is scaled to the camera for this draw only, as the other command circles do.
		var circle = Sim.Rules.SimGui.TentativeFtlCommandCircle;
		// The circle object comes from shared rules, and Thickness is multiplied in place, so it
		// must be restored or the scaling would compound on every draw.
		float oldThickness = circle.Thickness;
		circle.InnerRadius = targetSize;
		circle.Thickness *= Sim.Camera.UniformScale;
		circle.Draw(App.Graphics, targetShip.WorldCenter, Color.White);
		circle.Thickness = oldThickness;
		return true;
	}

	/// <summary>
	/// Uses the same test as the first check in DrawContextCircle, so the normal circle is hidden
	/// exactly when at least one selected ship could use the gate.
	/// </summary>
	public virtual bool SuppressTentativeSelectionCircle(Ship targetShip) =>
		Sim.PlayerInput.SelectedCommandExecutableShips.Any(s => s.Ftl.HasFtlDrives);

	/// <summary>
	/// The gate on the route to the confirmed destination may always be shown off screen; other
	/// gates follow the Landmark rule.
	/// </summary>
	public override bool? AllowOffScreen => IsDestinationGate ? true : base.AllowOffScreen;

	public override Color? IndicatorColor => GameApp.Rules.Game.GameGui.ObjectIndicators.FtlGateColor;

	public override string? PlainIndicatorName => DestinationNode == null ? null : Strings.FormatText("Hud/FtlGateFmt", DestinationNode.Name);

	public override bool HasSpecialIndicator => true;

	/// <summary>
	/// Unlike the Landmark version this only checks discovery, since IsFtlPoint is always true for
	/// a gate.
	/// </summary>
	public override bool TryGetIcons([MaybeNullWhen(false)] out ISprite normal, [MaybeNullWhen(false)] out ISprite highlighted, [MaybeNullWhen(false)] out ISprite pressed)
	{
		if (IsDiscovered)
		{
			var od = GameApp.Rules.Game.GameGui.ObjectIndicators;
			normal = od.FtlGateNormalSprite;
			highlighted = od.FtlGateHighlightedSprite;
			pressed = od.FtlGatePressedSprite;
			return true;
		}
		else
		{
			normal = null;
			highlighted = null;
			pressed = null;
			return false;
		}
	}

	/// <summary>
	/// Gives an empty sequence when nothing has ever been registered for the simulation.
	/// </summary>
	public static IEnumerable<MetaFtlGate> GetGates(SimRoot sim)
	{
		if (sim == null)
			throw new ArgumentNullException(nameof(sim));

		return s_simFtlGates.TryGetValue(sim, out var gates) ? gates : Enumerable.Empty<MetaFtlGate>();
	}

	public static int GetGateCount(SimRoot sim)
	{
		if (sim == null)
			throw new ArgumentNullException(nameof(sim));

		return s_simFtlGates.TryGetValue(sim, out var gates) ? gates.Count : 0;
	}

	/// <summary>
	/// Linear scan that returns the first gate whose destination matches, or null when none does.
	/// </summary>
	public static MetaFtlGate? GetGateForDestination(SimRoot sim, MapNode dest)
	{
		if (sim == null)
			throw new ArgumentNullException(nameof(sim));
		if (dest == null)
			throw new ArgumentNullException(nameof(dest));

		if (s_simFtlGates.TryGetValue(sim, out var gates))
		{
			foreach (var gate in gates)
			{
				if (gate.DestinationID == dest.UniqueID)
					return gate;
			}
		}

		return null;
	}

	/// <summary>
	/// Null for ships that have no landmark or whose landmark is not a gate.
	/// </summary>
	public static FtlGate? GetGate(Ship ship) =>
		ship == null ? throw new ArgumentNullException(nameof(ship))
			: GetLandmark(ship) is FtlGate gate ? gate
			: null;

	/// <summary>
	/// Creates the list on first use; there is no duplicate check, so registering the same gate
	/// twice adds two entries.
	/// </summary>
	public static void RegisterStasisGate(SimRoot sim, StasisFtlGate stasisGate)
	{
		if (sim == null)
			throw new ArgumentNullException(nameof(sim));
		if (stasisGate == null)
			throw new ArgumentNullException(nameof(stasisGate));

		if (!s_simFtlGates.TryGetValue(sim, out var gates))
			s_simFtlGates.Add(sim, gates = new List<MetaFtlGate>());

		gates.Add(stasisGate);
	}

	/// <summary>
	/// Throws if the simulation has no list or the gate is not in it; each call removes a single
	/// entry.
	/// </summary>
	public static void UnregisterStasisGate(SimRoot sim, StasisFtlGate stasisGate)
	{
		if (sim == null)
			throw new ArgumentNullException(nameof(sim));
		if (stasisGate == null)
			throw new ArgumentNullException(nameof(stasisGate));

		if (!s_simFtlGates.TryGetValue(sim, out var gates) || !gates.Remove(stasisGate))
			throw new InvalidOperationException("StasisFtlGate wasn't registered to a SimRoot.");
	}

	/// <summary>
	/// Runs from Landmark's activation after the landmark registries and ship providers are set.
	/// </summary>
	protected sealed override void OnComponentActivated2()
	{
		Ship.SpecialCommandContext = this;

		Sim.Rendering.OverlayHook.AfterDraw += OnDrawDestinationIndicator;

		if (!s_simFtlGates.TryGetValue(Sim, out var gates))
			s_simFtlGates.Add(Sim, gates = new List<MetaFtlGate>());
		gates.Add(this);

		((IMapNodeManagerMembers?)Game?.Map.Nodes)?.OnFtlGateAdded(this);
	}
	/// <summary>
	/// Undoes activation; a missing list or entry throws before the map node manager is told.
	/// </summary>
	protected sealed override void OnComponentDeactivated2()
	{
		Ship.SpecialCommandContext = null;

		Sim.Rendering.OverlayHook.AfterDraw -= OnDrawDestinationIndicator;

		if (!s_simFtlGates.TryGetValue(Sim, out var gates))
			throw new InvalidOperationException("FtlGate wasn't registered to a SimRoot.");
		if (!gates.Remove(this))
			throw new InvalidOperationException("FtlGate wasn't registered to a SimRoot.");

		((IMapNodeManagerMembers?)Game?.Map.Nodes)?.OnFtlGateRemoved(this);
	}
}
}
