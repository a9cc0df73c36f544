/*
 * Declares the data-driven tuning for Domination: values that apply to the whole mode, the
 * selectable map styles, and per-type settings for capture points and spawn points. Fields marked
 * [PortableHash] hold gameplay values. Sprites, renderers, sounds, text keys and display offsets
 * are serialized but carry no [PortableHash].
 */
using Garvetix.Localization;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp.Domination
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class DominationModeRules : PvpModeRules
	{
		[Serialize] public ISprite Icon;

		[Serialize, PortableHash] public Time IncomeInterval;

		[Serialize, PortableHash] public float SpawnSeparationRadiusFactor;

		// Spawn junk

		[Serialize, PortableHash] public float JunkDamageFractionPerTick;
		[Serialize, PortableHash] public float JunkDamageChancePerTick;

		// Boundary

		[Serialize, PortableHash] public float PerimeterDistance;
		
		// Map generation

		[Serialize, PortableHash] public DominationMapRules[] MapStyles;

		/// <summary>
		/// Entry i here matches entry i of each map style's CapturePointTypeCounts and
		/// StartingCapturePointTypeCountsPerTeam, because the map generator reads all three arrays
		/// with the same index.
		/// </summary>
		[Serialize, PortableHash] public CapturePointRules[] CapturePointTypes;
		[Serialize, PortableHash] public SpawnPointRules SpawnPointType;
	}

	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class DominationMapRules
	{
		[Serialize] public KeyString NameKey;
		[Serialize] public KeyString DescriptionKey;

		/// <summary>
		/// The generator divides each type's count among this many teams and makes one spawn per
		/// team.
		/// </summary>
		[Serialize, PortableHash] public int Teams;
		/// <summary>
		/// During generation each count is reduced to a multiple of Teams plus at most one lone
		/// point.
		/// </summary>
		[Serialize, PortableHash] public int[] CapturePointTypeCounts;
		/// <summary>
		/// For each type, this is how many of its sets start owned, with one point per team.
		/// </summary>
		[Serialize, PortableHash] public int[] StartingCapturePointTypeCountsPerTeam;
	}

	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class CapturePointRules
	{
		[Serialize, PortableHash] public float Radius;

		[Serialize, PortableHash] public Time TimeToCapture;
		[Serialize, PortableHash] public Time TimeToUncapture;

		[Serialize, PortableHash] public float IncomeRate;
		[Serialize, PortableHash] public float CaptureBonus;
		/// <summary>
		/// This spacing is enforced around the point when later points are placed near it, and it
		/// is also used as the point's own spacing when it is placed.
		/// </summary>
		[Serialize, PortableHash] public float MinDistanceBuffer;

		/// <summary>
		/// This is the area each point of this type adds when the map circle is sized.
		/// </summary>
		[Serialize, PortableHash] public float AreaExpand;

		[Serialize] public CircleRenderer Circle;
		[Serialize] public CircleRenderer ProgressCircle;
		[Serialize] public float CircleRadiusOffset;
		[Serialize] public float TextYOffset;

		[Serialize] public float MinimapThicknessScale;

		[Serialize] public Time ProgressCircleTransitionDuration;

		[Serialize] public Time ColorTransitionDuration;
		[Serialize] public Color TransitionColorMultiply;

		[Serialize] public ISprite NeutralIcon;
		[Serialize] public ISprite OwnedIcon;

		[Serialize] public ISoundEffect AlertSound;
		[Serialize] public ISoundEffect ActivateSound;
		[Serialize] public ISoundEffect DeactivateSound;
	}

	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class SpawnPointRules
	{
		[Serialize, PortableHash] public float Radius;
		[Serialize, PortableHash] public float SightRadius;

		[Serialize, PortableHash] public float EnemyDamageFractionPerTick;
		[Serialize, PortableHash] public float EnemyDamageChancePerTick;

		[Serialize, PortableHash] public float MinDistanceBuffer;

		/// <summary>
		/// This area is added once per team when the map circle is sized.
		/// </summary>
		[Serialize, PortableHash] public float AreaExpand;

		[Serialize] public CircleRenderer Circle;
		[Serialize] public float CircleRadiusOffset;

		[Serialize] public float MinimapThicknessScale;
	}
}
