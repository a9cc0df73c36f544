/*
 * Sound and drawing settings for weapon targeting. A nine-slice and a circle mark confirmed
 * targets, and a second pair marks tentative ones. A target line has its own fade-out time, and
 * the confirmed markers have shrink durations and starting inflations. A reticle sprite completes
 * the set, and the issue sound may be left out of the data.
 */
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class WeaponTargetRules
{
	[Serialize(Optional = true)]
	public ISoundEffect  IssueSound;

	#region Confirmed target
	[Serialize]
	public NineSlice     TargetNineSlice;
	[Serialize]
	public CircleRenderer TargetCircle;
	#endregion

	#region Tentative target
	[Serialize]
	public NineSlice      TentativeTargetNineSlice;
	[Serialize]
	public CircleRenderer TentativeTargetCircle;
	#endregion

	/// <summary>
	/// No field here carries PortableHash, although the class takes part in reflective portable
	/// hashing.
	/// </summary>
	[Serialize]
	public CappedLine          TargetLine;
	[Serialize]
	public Time                TargetLineFadeOutDuration;
	[Serialize]
	public Time                TargetNineSliceShrinkDuration;
	[Serialize]
	public float               TargetNineSliceShrinkFromInflate;
	[Serialize]
	public Time                TargetCircleShrinkDuration;
	[Serialize]
	public float               TargetCircleShrinkFromInflate;
	[Serialize]
	public ISprite             ReticleSprite;
}
