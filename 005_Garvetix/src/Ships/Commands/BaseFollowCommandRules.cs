/*
 * Serialized settings shared by follow-style orders and extended by FollowCommandRules and
 * AttackCommandRules. They cover mouse thresholds for right-click adjustments and the drawing of
 * selection circles, path lines, rotation lines, ghost colours, blinking and fade ranges. They
 * also hold the widget rules for the mover, rotator and deleter handles. Only MatchVelocityFactor
 * is marked PortableHash; every other field is only serialized.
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
class BaseFollowCommandRules : BaseCommandRules
{
	#region Mouse adjustments
	[Serialize]
	public float                   RightClickAdjustPixelThreshold;
	/// <summary>
	/// The one field in this class that also carries PortableHash, unlike the purely visual
	/// settings around it.
	/// </summary>
	[Serialize, PortableHash]
	public float                   MatchVelocityFactor;
	[Serialize]
	public Angle                   RightClickSetsAngleThreshold;
	#endregion
	#region Selection circle
	[Serialize]
	public CircleRenderer          Circle;
	[Serialize]
	public float                   CircleAddedRadius;
	[Serialize]
	public Time                    CircleDuration;
	[Serialize]
	public float                   CircleShrinkFromFactor;
	[Serialize]
	public CircleRenderer          RadiusAngleCircle;
	[Serialize]
	public CappedLine              RadiusAngleLines;
	/// <summary>
	/// Move and target paths each get their own line style and camera-scale exponent, where
	/// MoveCommandRules has a single PathLine.
	/// </summary>
	[Serialize]
	public CappedLine              MovePathLine;
	[Serialize]
	public float                   MovePathLineCamScaleExponent;
	[Serialize]
	public CappedLine              TargetPathLine;
	[Serialize]
	public float                   TargetPathLineCamScaleExponent;
	[Serialize]
	public CappedLine              RotationTargetLine;
	[Serialize]
	public Color                   GhostColorFactor;
	[Serialize]
	public Color                   GhostBlinkColorFactor;
	[Serialize]
	public float                   BlinkInterval;
	[Serialize]
	public int                     BlinkCount;
	[Serialize]
	public float                   FadeMinDistance;
	[Serialize]
	public float                   FadeMaxDistance;
	[Serialize]
	public Angle                   FadeMinAngle;
	[Serialize]
	public Angle                   FadeMaxAngle;
	#endregion
	#region Widgets
	/// <summary>
	/// Each handle entry has the type CommandWidget takes as its Rules, giving sprites for the
	/// none, over and down states.
	/// </summary>
	[Serialize]
	public CommandWidgetRules      MoverWidget;
	[Serialize]
	public CommandWidgetRules      RotatorWidget;
	[Serialize]
	public CommandWidgetRules      DeleterWidget;
	#endregion
}
