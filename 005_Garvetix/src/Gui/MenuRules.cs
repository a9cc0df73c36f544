/*
 * Holds the menu's data-driven settings: backgrounds, the logo ship, sounds, icons, the lobby name
 * generator and latency levels. All are filled by reflective serialization, and only fields marked
 * Serialize are read. GetLatencyLevel maps a measured latency to the first level whose MaxLatency
 * covers it, so LatencyLevels must be listed from lowest to highest limit.
 */
using Garvetix.Ships;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.Geometry;
using Garvetix.Backgrounds;
using Garvetix.Data;

namespace Garvetix.Gui
{
	[ReflectiveSerialization(Explicit = true)]
	internal class MenuRules
	{
		[Serialize] public MenuBackgroundRules[] MainMenuBackgrounds;
		[Serialize] public MenuBackgroundRules CreditsBackground;
		[Serialize] public Vector2 MenuBackgroundLensSize;
		[Serialize] public ShipFile LogoShip;
		[Serialize] public Vector2 LogoShipOffset;

		[Serialize] public Sound MasterVolumeAdjustSound;
		[Serialize] public Sound EffectsVolumeAdjustSound;
		[Serialize] public Sound InterfaceVolumeAdjustSound;

		[Serialize] public ISoundEffect CountdownBeepSound;
		[Serialize] public ISoundEffect ChatMessageSound;

		[Serialize] public ISprite ShipColorSprite;

		[Serialize] public ISprite PlayerInGameSprite;
		[Serialize] public ISprite SearchIcon;
		[Serialize] public ISprite ExitIcon;
		/// <summary>
		/// Stands for a ship that has no picture of its own (e.g. a build battle round not played yet).
		/// </summary>
		[Serialize] public ISprite ShipLibraryIcon;
		/// <summary>
		/// Names the Steam lobbies, seeded with each lobby's ID so every client shows the same
		/// name.
		/// </summary>
		[Serialize(Optional = true)] public Generators.Names.NameGenerator LobbyNameGenerator;
		[Serialize] public ISprite LockIcon;
		[Serialize] public ISprite HostIcon;
		[Serialize] public ISprite AiIcon;
		[Serialize] public ISprite ObserverIcon;

		[Serialize] public ISprite DisconnectedIcon;
		[Serialize] public ISprite WaitingIcon;
		[Serialize] public ISprite Spinner;
		[Serialize] public Angle SpinnerSpeed;
		[Serialize] public LatencyLevel[] LatencyLevels;

		/// <summary>
		/// With limits of 50 ms, 150 ms and infinity, 120 ms gives the second level; when no level
		/// covers the latency, null is returned.
		/// </summary>
		public LatencyLevel GetLatencyLevel(Time latency)
		{
			foreach(var level in LatencyLevels)
				if(latency <= level.MaxLatency)
					return level;

			return null;
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	internal class MenuBackgroundRules
	{
		/// <summary>
		/// Refers to a background style by ID rather than holding the style itself.
		/// </summary>
		[Serialize] public ID<BackgroundStyleRules> BackgroundStyle;
		[Serialize(Optional = true)] public BackgroundPlanetObjectInfo Planet;
	}

	[ReflectiveSerialization(Explicit = true)]
	internal class LatencyLevel
	{
		[Serialize] public ISprite Sprite;
		/// <summary>
		/// Left out, the limit is infinite, so a last level without it catches every latency.
		/// </summary>
		[Serialize(Optional = true)] public Time MaxLatency = Time.PositiveInfinity;
	}
}
