/*
 * Declares the simulation's tunable rule records, which are filled by reflective serialization and
 * carry no logic of their own apart from ordering game speeds. SimRules is the root: it holds
 * physics, clock, stasis and sight values directly and nests NetworkRules, SimGuiRules and an
 * array of GameSpeed. The PortableHash marks sit on timing, physics, network, stasis and game
 * speed values, while camera, grid, media effect and GUI settings carry only Serialize. Changing
 * which fields carry which mark therefore changes what the portable hash covers.
 */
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
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class SimRules
	{
		[Serialize(), PortableHash()] public Time ClockScaleIncreaseDuration;
		[Serialize(), PortableHash()] public Time ClockScaleDecreaseDuration;
		[Serialize(), PortableHash()] public float PhysicsUpdatesPerSecond;
		[Serialize(), PortableHash()] public float CCDThresholdVelocity;
		/// <summary>
		/// This field carries PortableHash, and NetworkRules is itself marked for reflective
		/// portable hashing, so all four network values are part of the hash.
		/// </summary>
		[Serialize(), PortableHash()] public NetworkRules Network;
		/// <summary>
		/// Stasis: objects out of the players' reach are kept as light records (see
		/// SimStasisManager). A record within the live range of a player's ship is spawned as a
		/// live object; within the preload range its spawning is prepared ahead. Records are
		/// updated every update interval and sorted into square cells of the cell size.
		/// </summary>
		[Serialize(), PortableHash()] public float StasisLiveRange;
		[Serialize(), PortableHash()] public float StasisPreloadRange;
		[Serialize(), PortableHash()] public Time StasisUpdateInterval;
		[Serialize(), PortableHash()] public float StasisCellSize;
		/// <summary>
		/// Serialized but not hashed, like every field from here down to SimGui, so these can
		/// differ without changing the hash.
		/// </summary>
		[Serialize()] public MultiMediaEffectRules AtmosphericMediaEffects;
		[Serialize()] public GridRules Grid;
		[Serialize()] public CameraRules Camera;
		/// <summary>
		/// How long a sight circle takes to fade in as it appears and out as it goes.
		/// </summary>
		[Serialize()] public Time SightCircleFadeDuration;
		[Serialize()] public SimGuiRules SimGui;
		/// <summary>
		/// Because GameSpeed compares by Speed alone, sorting this array orders entries by speed,
		/// whatever order they were serialized in.
		/// </summary>
		[Serialize(), PortableHash()] public GameSpeed[] GameSpeeds;
	}

	/// <summary>
	/// Every field in this class carries both marks, so adding a field without PortableHash would
	/// leave it out of the hash, unlike its siblings.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class NetworkRules
	{
		[Serialize(), PortableHash()] public float InputTicksPerSecond;
		[Serialize(), PortableHash()] public int MinInputTickDelay;
		[Serialize(), PortableHash()] public int MaxInputTickDelay;
		[Serialize(), PortableHash()] public float InputTickDelayLatencyFactor;
	}

	/// <summary>
	/// Unlike the other rule classes, this one has no portable hashing attribute and is held by a
	/// field without PortableHash, so GUI sprites, sounds, cursors and colours stay out of the
	/// hash.
	/// </summary>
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
		[Serialize()] public CircleRenderer TentativeFtlCommandCircle;
		[Serialize()] public Cursor SalvageCursor;
		[Serialize()] public Cursor CancelSalvageCollectCursor;
		[Serialize()] public ISprite SalvageCollectionSelectionOutlineSprite;
		[Serialize()] public ISprite SalvageCollectionSelectionFillSprite;
		[Serialize()] public ISprite CancelSalvageCollectionSelectionOutlineSprite;
		[Serialize()] public ISprite CancelSalvageCollectionSelectionFillSprite;
		[Serialize()] public NineSlice TentativeSalvageNineSlice;
		[Serialize()] public NineSlice CancelSalvageNineSlice;
		[Serialize()] public ISprite NuggetLocationOverlaySprite;
		[Serialize()] public ISprite TentativeNuggetCollectSprite;
		[Serialize()] public ISprite NuggetCancelCollectSprite;
		[Serialize()] public ISoundEffect SalvageSound;
		[Serialize()] public ISoundEffect SalvageCancelSound;
		[Serialize()] public ISoundEffect NuggetCollectSound;
		[Serialize()] public ISoundEffect NuggetCollectCancelSound;
	}

	/// <summary>
	/// A readonly struct, so copies in the GameSpeeds array cannot be changed after loading. Only
	/// Speed is hashed; the two name keys are serialized only.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	readonly struct GameSpeed : IComparable<GameSpeed>
	{
		[Serialize(), PortableHash()] public readonly float Speed;
		[Serialize()] public readonly KeyString NameKey;
		[Serialize()] public readonly KeyString LongNameKey;
		/// <summary>
		/// Builds a speed with both name keys null. Comparison still works, since it never reads
		/// the keys.
		/// </summary>
		public GameSpeed(float speed)
		{
			Speed = speed;
			NameKey = null;
			LongNameKey = null;
		}
		/// <summary>
		/// Implemented explicitly, so it is reached through IComparable&lt;GameSpeed&gt;, as
		/// generic sorting does. Equal speeds compare as 0 and keep no defined order. For example,
		/// speeds 2, 0.5 and 1 sort to 0.5, 1, 2. Per float.CompareTo, a NaN speed sorts before all
		/// others.
		/// </summary>
		int IComparable<GameSpeed>.CompareTo(GameSpeed other) => Speed.CompareTo(other.Speed);
	}
}
