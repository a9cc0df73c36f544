/*
 * Sets the look of ship indicators: dot sprites for the normal, highlighted and pressed states, an
 * edge arrow, a ghost with an alpha for each state, a text offset and color factors, plus pulse
 * and ping effects that each have scale and alpha ranges.
 */
using System;
using Garvetix.Data;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Localization;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Windows;

namespace Garvetix.Game;

[ReflectiveSerialization(Explicit = true)]
internal class ShipIndicatorRules
{
	[Serialize]
	public ISprite DotNormalSprite;

	[Serialize]
	public ISprite DotHighlightedSprite;

	[Serialize]
	public ISprite DotPressedSprite;

	[Serialize]
	public float ArrowDistFromEdge;

	[Serialize]
	public ISprite ArrowSprite;

	[Serialize]
	public float GhostDistFromEdge;

	[Serialize]
	public float GhostSize;

	/// <summary>
	/// Three alphas for the ghost, one for each dot state: normal, highlighted and pressed.
	/// </summary>
	[Serialize]
	public float NormalGhostAlpha;

	[Serialize]
	public float HighlightedGhostAlpha;

	[Serialize]
	public float PressedGhostAlpha;

	[Serialize]
	public Color GhostColorFactor;

	[Serialize]
	public Color DistanceColorFactor;

	[Serialize]
	public float TextOffset;

	/// <summary>
	/// A range of ship sizes rather than a single cutoff.
	/// </summary>
	[Serialize]
	public Range<float> ShowDotShipSizeThresholdRange;

	[Serialize]
	public ISprite PulseSprite;

	/// <summary>
	/// The pulse has an interval, while the ping below has PingDuration and its own PingSound.
	/// </summary>
	[Serialize]
	public float PulseInterval;

	[Serialize]
	public Range<float> PulseScaleRange;

	[Serialize]
	public Range<float> PulseAlphaRange;

	[Serialize]
	public ISprite PingSprite;

	[Serialize]
	public float PingDuration;

	[Serialize]
	public Range<float> PingScaleRange;

	[Serialize]
	public Range<float> PingAlphaRange;

	[Serialize]
	public ISoundEffect PingSound;
}
