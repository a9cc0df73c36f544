/*
 * A stasis landmark for an FTL gate leading to another map node. It stores the destination's
 * unique ID and looks the node up in the game's map. On activation and deactivation it registers
 * and unregisters with FtlGate's stasis gate list. It takes its icons from the indicator rules and
 * turns them toward the destination. It draws a pulsing frame when the gate is the first step on
 * the path to the confirmed destination.
 */
using System;
using Garvetix.Game;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Serialization;

namespace Garvetix.Ships.Special
{
	[ReflectiveSerialization(Explicit = true)]
	class StasisFtlGate : StasisLandmark
	{
		[Serialize]
		public ObjectID DestinationID { get; private set; }
		/// <summary>
		/// Null whenever there is no Game.
		/// </summary>
		public MapNode? DestinationNode => Game?.Map.Nodes[DestinationID];

		/// <summary>
		/// True only when a destination is confirmed and the first node on the path to it is this
		/// gate's destination.
		/// </summary>
		public bool IsDestinationGate => Game?.DestinationMapNode.Confirmed != null && Game.Map.Nodes.GetFirstNodeInPathTo(Game.DestinationMapNode.Confirmed, true) == DestinationNode;

		public StasisFtlGate(StasisSpawner ss, bool isFtlPoint, MapNode destNode)
			: base(ss, Strings.KeyStringFmt("Hud/FtlGateFmt", destNode.Name), null, isFtlPoint)
		{
			if (destNode == null)
				throw new ArgumentNullException(nameof(destNode));

			DestinationID = destNode.UniqueID;
		}

		public override void GetIcons(out ISprite normal, out ISprite highlighted, out ISprite pressed)
		{
			var rules = GameApp.Rules.Game.GameGui.ObjectIndicators;
			normal = rules.FtlGateNormalSprite;
			highlighted = rules.FtlGateHighlightedSprite;
			pressed = rules.FtlGatePressedSprite;
		}

		/// <summary>
		/// The map direction toward the destination, plus ninety degrees, minus the camera's world
		/// rotation keeps the icon pointing at the destination on screen.
		/// </summary>
		public override Direction IconRotation => Sim.MapNode.Location.DirectionTo(DestinationNode!.Location) + Angle.Ninety - (Angle)Sim.Camera.WorldRotation;
		public override bool HasDefaultIcon => true;
		/// <summary>
		/// Only the gate on the way to the confirmed destination gets the custom framed icon.
		/// </summary>
		public override bool HasCustomIcon => IsDestinationGate;

		/// <summary>
		/// Frames the gate on the way to the confirmed destination with the destination nine-slice,
		/// turned with the icon, as the gate ship is framed: over each pulse interval the frame grows
		/// from the begin scale to the end scale of the icon's size. Then the landmark's own mark.
		/// </summary>
		public override void DrawCustomIcon(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale, InputState inputState)
		{
			var rules = GameApp.Rules.Game.GameGui.ObjectIndicators;
			float interval = rules.DestinationGateNineSlicePulseInterval;
			// The clock is mapped to a phase between 0 and 1 within each interval. For example, an
			// interval of 2 at time 5 gives 5 % 2 = 1, and 1 / 2 = 0.5. A zero or negative
			// interval holds t at 0, so the frame stays at the begin scale.
			float t = interval > 0 ? (float)App.Clock.Time % interval / interval : 0;
			float scale = Mathx.UnclampedLerp(rules.DestinationGateNineSlicePulseScaleBegin, rules.DestinationGateNineSlicePulseScaleEnd, t);
			rules.DestinationGateNineSlice.Draw(Rect.CenteredOn(uiScreenRect.Center, uiScreenRect.Size * scale), IconRotation, colorScale, 0, 1);
			base.DrawCustomIcon(gfx, pixelRect, uiScreenRect, colorScale, inputState);
		}

		public static StasisFtlGate? GetGate(StasisSpawner spawner)
		{
			if (spawner == null)
				throw new ArgumentNullException(nameof(spawner));

			return GetLandmark(spawner) as StasisFtlGate;
		}

		protected sealed override void OnComponentActivated3()
		{
			FtlGate.RegisterStasisGate(Sim, this);
		}

		protected override void OnComponentDeactivated3()
		{
			FtlGate.UnregisterStasisGate(Sim, this);
		}
	}
}
