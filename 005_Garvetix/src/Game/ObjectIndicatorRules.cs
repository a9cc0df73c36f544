/*
 * Holds tuning values for on-screen object indicators, filled by reflective serialization. Only
 * members marked `[Serialize]` are read, and none here is marked `Optional`. The values cover
 * off-screen arrows and labels, pulse and ping effects with their sounds, the ship icon glow
 * shader, and dot sprites for ships and jump points. They also cover the ghost color factors, a
 * pulsing nine-slice for the destination gate and a space station color. The class has no behavior
 * besides `PingDrawTime`.
 */
using System;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Windows;

namespace Garvetix.Game
{
	[ReflectiveSerialization(Explicit = true)]
	class ObjectIndicatorRules
	{
		/// <summary>
		/// Distances and offsets are plain floats in whatever screen units the drawing code uses.
		/// </summary>
		[Serialize] public float OffScreenDistFromEdge;
		[Serialize] public float TextOffset;
		[Serialize] public float ArrowDistFromEdge;
		[Serialize] public ISprite ArrowSprite;
		[Serialize] public ISprite PulseSprite;
		[Serialize] public float PulseInterval;
		/// <summary>
		/// Each `Range&lt;float&gt;` holds a lower and upper bound, here for pulse scale; custom
		/// icons get their own scale range.
		/// </summary>
		[Serialize] public Range<float> PulseScaleRange;
		[Serialize] public Range<float> CustomIconPulseScaleRange;
		[Serialize] public Range<float> PulseAlphaRange;
		[Serialize] public ISprite PingSprite;
		[Serialize] public float PingDuration;
		/// <summary>
		/// How long, in seconds, a ping stays drawn: its duration.
		/// </summary>
		public float PingDrawTime => PingDuration;
		[Serialize] public Range<float> PingScaleRange;
		[Serialize] public Range<float> PingAlphaRange;
		/// <summary>
		/// Pings use separate sounds depending on whether the pinged object is an enemy.
		/// </summary>
		[Serialize] public ISoundEffect PingSound;
		[Serialize] public ISoundEffect EnemyPingSound;

		[Serialize] public Shader ShipIconGlowShader;
		[Serialize] public float ShipIconGlowShipScale;
		/// <summary>
		/// Iteration count is stored as a float, as read from data.
		/// </summary>
		[Serialize] public float ShipIconGlowIterations;
		[Serialize] public float ShipIconGlowDisplacement;

		#region Ship Dot Sprite & Color Rules
		/// <summary>
		/// Sprites form a grid: friendly, neutral and enemy ships, jump points and gates, each with
		/// normal, highlighted and pressed states.
		/// </summary>
		[Serialize] public ISprite FriendlyShipDotNormalSprite;
		[Serialize] public ISprite FriendlyShipDotHighlightedSprite;
		[Serialize] public ISprite FriendlyShipDotPressedSprite;
		[Serialize] public ISprite NeutralShipDotNormalSprite;
		[Serialize] public ISprite NeutralShipDotHighlightedSprite;
		[Serialize] public ISprite NeutralShipDotPressedSprite;
		[Serialize] public ISprite EnemyShipDotNormalSprite;
		[Serialize] public ISprite EnemyShipDotHighlightedSprite;
		[Serialize] public ISprite EnemyShipDotPressedSprite;
		[Serialize] public ISprite FtlPointNormalSprite;
		[Serialize] public ISprite FtlPointHighlightedSprite;
		[Serialize] public ISprite FtlPointPressedSprite;
		[Serialize] public ISprite FtlGateNormalSprite;
		[Serialize] public ISprite FtlGateHighlightedSprite;
		[Serialize] public ISprite FtlGatePressedSprite;
		[Serialize] public Range<float> ShipSizeThresholdRange;
		/// <summary>
		/// The ghost color factors follow the same three states as the dot sprites.
		/// </summary>
		[Serialize] public Color ShipGhostNormalColorFactor;
		[Serialize] public Color ShipGhostHighlightedColorFactor;
		[Serialize] public Color ShipGhostPressedColorFactor;
		[Serialize] public Color FtlGateColor;
		#endregion

		[Serialize] 
		public NineSlice DestinationGateNineSlice;
		[Serialize] 
		public float DestinationGateNineSlicePulseInterval;
		/// <summary>
		/// The gate pulse uses separate begin and end scale floats instead of a `Range`.
		/// </summary>
		[Serialize] 
		public float DestinationGateNineSlicePulseScaleBegin;
		[Serialize] 
		public float DestinationGateNineSlicePulseScaleEnd;

		[Serialize]
		public Color SpaceStationColor;
	}
}
