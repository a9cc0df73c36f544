/*
 * Settings for move orders. Many fields match BaseFollowCommandRules by name and type, including
 * the right-click threshold, circle, rotation line, ghost colours, blinking, fade ranges and the
 * three widgets. This class derives from BaseCommandRules directly, though, so move and follow
 * values are separate data. Only the separation radius factor and the satisfied-distance fraction
 * are marked PortableHash.
 */
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class MoveCommandRules : BaseCommandRules
{
	[Serialize, PortableHash]
	public float                             SeparationRadiusFactor;
	/// <summary>
	/// Given as a fraction of the ship's radius, not as an absolute distance.
	/// </summary>
	[Serialize, PortableHash]
	public float                             SatisfiedDistanceAsRadiusFraction;
	[Serialize]
	public float                             RightClickAdjustPixelThreshold;
	[Serialize]
	public CircleRenderer                    Circle;
	[Serialize]
	public Time                              CircleDuration;
	/// <summary>
	/// A grow factor, where the follow settings have a shrink-from factor for their circle.
	/// </summary>
	[Serialize]
	public float                             CircleGrowFactor;
	/// <summary>
	/// One path line with one camera-scale exponent, where follow orders draw separate move and
	/// target paths.
	/// </summary>
	[Serialize]
	public CappedLine                        PathLine;
	[Serialize]
	public float                             PathLineCamScaleExponent;
	[Serialize]
	public CappedLine                        RotationTargetLine;
	[Serialize]
	public Color                             GhostColorFactor;
	[Serialize]
	public Color                             GhostBlinkColorFactor;
	[Serialize]
	public float                             BlinkInterval;
	[Serialize]
	public int                               BlinkCount;
	[Serialize]
	public float                             FadeMinDistance;
	[Serialize]
	public float                             FadeMaxDistance;
	[Serialize]
	public Angle                             FadeMinAngle;
	[Serialize]
	public Angle                             FadeMaxAngle;
	[Serialize]
	public CommandWidgetRules                MoverWidget;
	[Serialize]
	public CommandWidgetRules                RotatorWidget;
	[Serialize]
	public CommandWidgetRules                DeleterWidget;
}
