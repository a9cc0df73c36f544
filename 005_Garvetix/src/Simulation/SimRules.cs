using Garvetix.Backgrounds;
using Garvetix.Localization;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Simulation.Overlays;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.Windows;
using System;
using Garvetix.Game;

namespace Garvetix.Simulation
{
	/// <summary>
	/// Explicit mode means only members marked Serialize or PortableHash are read or hashed, so an
	/// unmarked new field is silently skipped.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class SimRules
	{
		/// <summary>
		/// Fields marked PortableHash feed the consistency hash; changing any of them changes the
		/// hash, while Serialize-only fields can change freely.
		/// </summary>
		[Serialize(), PortableHash()] public Time ClockScaleIncreaseDuration;
		[Serialize(), PortableHash()] public Time ClockScaleDecreaseDuration;
		[Serialize(), PortableHash()] public float PhysicsUpdatesPerSecond;
		[Serialize(), PortableHash()] public float CCDThresholdVelocity;
		[Serialize(), PortableHash()] public NetworkRules Network;
		/// <summary>
		/// The visual, camera and GUI settings below are left out of the hash, so they can differ
		/// without affecting it.
		/// </summary>
		[Serialize()] public MultiMediaEffectRules AtmosphericMediaEffects;
		[Serialize()] public GridRules Grid;
		[Serialize()] public CameraRules Camera;
		[Serialize()] public SimGuiRules SimGui;
		/// <summary>
		/// Only each entry's Speed is hashed, so renaming a speed leaves the hash unchanged.
		/// </summary>
		[Serialize(), PortableHash()] public GameSpeed[] GameSpeeds;
	}

	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class NetworkRules
	{
		[Serialize(), PortableHash()] public float InputTicksPerSecond;
		[Serialize(), PortableHash()] public int MinInputTickDelay;
		[Serialize(), PortableHash()] public int MaxInputTickDelay;
		[Serialize(), PortableHash()] public float InputTickDelayLatencyFactor;
	}

	[ReflectiveSerialization(Explicit = true)]
	internal class SimGuiRules
	{
		[Serialize()] public Color ShipTextColorFactor;
		[Serialize()] public ISprite SelectionOutlineSprite;
		[Serialize()] public ISprite SelectionFillSprite;
		[Serialize()] public ISprite FocusOutlineSprite;
		[Serialize()] public ISprite FocusFillSprite;
		[Serialize()] public CircleRenderer TentativeShipCircle;
		[Serialize()] public CircleRenderer SelectedShipCircle;
		[Serialize()] public CircleRenderer FocusShipCircle;
		[Serialize()] public CircleRenderer TentativeAttackCommandCircle;
		[Serialize()] public CircleRenderer TentativeFollowCommandCircle;
		[Serialize()] public Cursor FocusModeCursor;
		[Serialize()] public Cursor PartModeCursor;
		[Serialize()] public Time BlueprintTransitionDuration;
		[Serialize()] public Time BackgroundTransitionDuration;
		[Serialize()] public float BackgroundDimOpacity;
		[Serialize()] public Time GridTransitionDuration;
		[Serialize()] public Color ShipGridLiveModeColor;
		[Serialize()] public Color ShipGridBlueprintModeColor;
		[Serialize()] public Color ShipDarkenColor;
		[Serialize()] public NineSlice SelectedPartNineSlice;
		[Serialize()] public NineSlice TentativePartNineSlice;
		[Serialize()] public NineSlice FocusPartNineSlice;
		[Serialize()] public ISprite HealthBarBlockSprite;
		[Serialize()] public float HealthBarHPPerBlock;
		[Serialize()] public ISoundEffect ShipSelectSound;
		[Serialize()] public ISoundEffect ShipFocusSound;
		[Serialize()] public ISoundEffect PartSelectSound;
		[Serialize()] public ISoundEffect FtlReadySound;
	}

	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	readonly struct GameSpeed : IComparable<GameSpeed>
	{
		[Serialize(), PortableHash()] public readonly float Speed;
		/// <summary>
		/// The name keys are loaded but not hashed.
		/// </summary>
		[Serialize()] public readonly KeyString NameKey;
		[Serialize()] public readonly KeyString LongNameKey;
		/// <summary>
		/// Builds a speed with no display names; both keys are set to null because a struct
		/// constructor must assign every readonly field.
		/// </summary>
		public GameSpeed(float speed)
		{
			Speed = speed;
			NameKey = null;
			LongNameKey = null;
		}
		/// <summary>
		/// Ordering uses only Speed, so two speeds with equal values but different names compare as
		/// equal. float.CompareTo places NaN below every other value.
		/// </summary>
		int IComparable<GameSpeed>.CompareTo(GameSpeed other) => Speed.CompareTo(other.Speed);
	}
}
