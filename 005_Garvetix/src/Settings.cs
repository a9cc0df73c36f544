using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Garvetix.Codex;
using Garvetix.Modes.Pvp;
using Garvetix.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Roles;
using Garvetix.Tutorials;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Logging;
using Halfling.ObjectText;
using Halfling.Platforms;
using Halfling.Timing;

namespace Garvetix;

/// <summary>
/// The player's settings. GameApp reads them from its settings file with <see cref="ReadFrom"/>
/// at start and writes them back with <see cref="WriteTo"/>. Every public static property with a
/// public setter is one stored setting, kept under its own name; a setting that is absent from the
/// file keeps the default given here.
/// </summary>
internal static class Settings
{
	/// <summary>
	/// The stored settings: public static properties that have a public setter.
	/// </summary>
	private static readonly PropertyInfo[] s_storedSettings = typeof(Settings)
		.GetProperties(BindingFlags.Public | BindingFlags.Static)
		.Where(p => p.GetSetMethod() != null)
		.ToArray();

	#region Start
	/// <summary>
	/// True until settings have been read from a file that holds any, so on the very first start.
	/// Not itself stored.
	/// </summary>
	public static bool IsFirstBoot { get; private set; } = true;

	/// <summary>
	/// What a developer build does right after the title screen appears.
	/// </summary>
	public static GameApp.InitialState InitState { get; set; } = GameApp.InitialState.DoNothing;

	/// <summary>
	/// The version that last wrote the settings; null before any was written.
	/// </summary>
	public static string? LastGameVersion { get; set; }

	/// <summary>
	/// A file (such as a replaced updater) to delete at the next start; null for none.
	/// </summary>
	public static string? DeleteFileOnStartup { get; set; }

	/// <summary>
	/// The language ID of the strings; null or unsupported means the system's language.
	/// </summary>
	public static string? Language { get; set; }

	public static HashSet<string> EnabledMods { get; set; } = new HashSet<string>();
	public static bool AutoDisableMods { get; set; } = true;
	public static VersionCheckMode VersionCheckMode { get; set; } = VersionCheckMode.Stable;
	public static bool EnableMetrics { get; set; } = true;
	/// <summary>
	/// Where the game's online services live: the news file, the version files of the update
	/// check, and the error and feedback reports, each a file name under this address. By default
	/// this machine, so no run reaches outside it.
	/// </summary>
	public static string ServicesUrl { get; set; } = "http://127.0.0.1:35880/";
	public static bool ShowNewsOnStartup { get; set; } = true;
	public static bool ShowNewsAlerts { get; set; } = true;
	public static HashSet<string> HiddenNewsAlerts { get; set; } = new HashSet<string>();
	public static HashSet<string> ReadNewsArticles { get; set; } = new HashSet<string>();
	public static bool ShowTipsOnStartup { get; set; } = true;
	public static bool ShowTutorials { get; set; } = true;
	public static Dictionary<string, TutorialPageState> TutorialPageStates { get; set; } = new Dictionary<string, TutorialPageState>();
	public static Dictionary<string, CodexPageState> CodexPageStates { get; set; } = new Dictionary<string, CodexPageState>();
	public static int MainMenuBackgroundIndex { get; set; }
	public static bool CycleMainMenuBackground { get; set; } = true;
	public static bool DevModeSPRecording { get; set; }
	public static bool DevModeSPRecordingAutoLoad { get; set; }
	#endregion

	#region Graphics
	public static FpsTargetMode TargetFps { get; set; } = FpsTargetMode.FpsTarget60;
	public static DpiScaleMode DpiScaleMode { get; set; } = DpiScaleMode.Dpi100;
	public static bool PreferBorderlessWindowToggle { get; set; } = true;
	public static bool LockCursor { get; set; }
	public static bool FancyParticles { get; set; } = true;
	public static bool ScreenShake { get; set; } = true;
	public static bool AnimateBackgrounds { get; set; } = true;
	public static bool BackgroundGrid { get; set; } = true;
	public static bool UncompressedTextures { get; set; }
	public static bool UIAnimations { get; set; } = true;
	private static bool s_dontDimDialogBackgrounds;
	/// <summary>
	/// Dialogs dim what lies behind them by their background scaled by the global background
	/// scale, which this makes clear. The dialogs' type sets that scale when first used, so that
	/// runs before.
	/// </summary>
	public static bool DontDimDialogBackgrounds
	{
		get => s_dontDimDialogBackgrounds;
		set
		{
			s_dontDimDialogBackgrounds = value;
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Halfling.Gui.Dialogs.DialogBase).TypeHandle);
			Halfling.Gui.GuiRoot.GlobalBackgroundColorScale = value ? new Color(1f, 1f, 1f, 0f) : Color.White;
		}
	}
	#endregion

	#region Audio
	private static float s_masterVolume = 1f;
	private static float s_effectsVolume = 1f;
	private static float s_interfaceVolume = 1f;

	/// <summary>
	/// From 0 to 1, like the two below; setting any of the three also sets the volumes of
	/// <see cref="AudioGroups"/>.
	/// </summary>
	public static float MasterVolume
	{
		get => s_masterVolume;
		set
		{
			s_masterVolume = value;
			AudioGroups.UpdateVolumes();
		}
	}

	public static float EffectsVolume
	{
		get => s_effectsVolume;
		set
		{
			s_effectsVolume = value;
			AudioGroups.UpdateVolumes();
		}
	}

	public static float InterfaceVolume
	{
		get => s_interfaceVolume;
		set
		{
			s_interfaceVolume = value;
			AudioGroups.UpdateVolumes();
		}
	}

	public static bool MuteWhenUnfocused { get; set; } = true;
	public static bool PlayEnemyPings { get; set; } = true;
	public static bool PlayFriendlyPings { get; set; } = true;
	#endregion

	#region Camera
	public static EdgePanMode EdgePanMode { get; set; } = EdgePanMode.None;
	public static float EdgePanSpeed { get; set; } = 1f;
	public static float KeyboardPanSpeed { get; set; } = 1f;
	/// <summary>
	/// Rotation per second while a rotate key is held.
	/// </summary>
	public static Angle KeyboardRotSpeed { get; set; } = Angle.FromDegrees(90f);
	/// <summary>
	/// The zoom factor per second is this value squared.
	/// </summary>
	public static float KeyboardZoomSpeed { get; set; } = 1.5f;
	public static bool EnableMouseWheelZoom { get; set; } = true;
	public static bool InvertMouseWheelZoom { get; set; }
	public static bool MouseWheelZoomAtCursor { get; set; } = true;
	public static float MouseWheelZoomSpeed { get; set; } = 1f;
	public static bool StickyFocus { get; set; }
	public static bool ShowMidpointFocusWidget { get; set; } = true;
	public static bool RotateMinimap { get; set; }
	public static bool AutoTrackOnScreenShips { get; set; }
	public static bool RestoreZoomOnToolboxExit { get; set; } = true;
	public static MiniviewCombatMode MiniviewInCombatMode { get; set; } = MiniviewCombatMode.Auto;
	public static MiniviewNonCombatMode MiniviewNotInCombatMode { get; set; } = MiniviewNonCombatMode.DontShow;
	public static bool MiniviewLockRotation { get; set; }
	/// <summary>
	/// Width of the miniview in pixels once the player has resized it; null for the default.
	/// </summary>
	public static float? MiniviewSize { get; set; }
	#endregion

	#region Gameplay
	public static bool AutoPauseOnLostFocus { get; set; }
	/// <summary>
	/// The clock scale that the game slows to when an enemy comes into view; 0 or less pauses the
	/// game instead (ObjectIndicator.ShowPing).
	/// </summary>
	public static float AutoSlowWhenEnemySpotted { get; set; }
	public static bool PauseWhenHailedByEnemy { get; set; } = true;
	public static bool PauseOnOpenDialogueWithEnemy { get; set; } = true;
	/// <summary>
	/// Whether opening the blueprints pauses the game where the net manager allows it. Off by
	/// default: a multiplayer game opens them while it is made (the build battle), when its
	/// stand-in net manager answers no questions.
	/// </summary>
	public static bool BlueprintAutoPause { get; set; }
	public static bool AutoFtlJump { get; set; }
	public static bool AutoSave { get; set; } = true;
	/// <summary>
	/// The shortest autosave interval the settings screen accepts.
	/// </summary>
	public static readonly Time MIN_AUTO_SAVE_INTERVAL = Time.FromMinutes(1);
	public static Time AutoSaveInterval { get; set; } = Time.FromMinutes(5);
	public static int AutoSavesToKeep { get; set; } = 5;
	public static bool FtlAutoSave { get; set; } = true;
	public static int QuickSavesToKeep { get; set; } = 5;
	public static bool SaveLostShips { get; set; } = true;
	public static int LostShipsTokeep { get; set; } = 20;
	public static bool AllowShipDeselection { get; set; } = true;
	public static bool CtrlSelectsParts { get; set; }
	public static bool ShowAdvancedCommands { get; set; }
	public static bool ShowAllCommands { get; set; }
	public static bool AlwaysShowCommandWidgets { get; set; }
	public static bool BreakFormationToAttack { get; set; } = true;
	public static bool EnableCollisionAvoidance { get; set; } = true;
	public static bool EnableArrivalMatching { get; set; } = true;
	public static bool PreferShipRelativeAttackAngle { get; set; }
	public static bool PreferWorldRelativeFollowAngle { get; set; }
	public static bool PingNearbyEnemies { get; set; } = true;
	public static bool ShowOffScreenBlips { get; set; } = true;
	public static bool ShowOnShipIndicators { get; set; } = true;
	/// <summary>
	/// Stored under this spelling; <see cref="ShowZoomedOutBlips"/> reads it.
	/// </summary>
	public static bool ShowZoomedOutBlibs { get; set; } = true;
	public static bool ShowZoomedOutBlips => ShowZoomedOutBlibs;
	public static bool ShowBreadcrumbTrails { get; set; } = true;
	public static int ShowNearbyMissionsCount { get; set; } = 3;
	public static bool DisplayAllShips { get; set; } = true;
	public static bool ShowSelectedPartStatusBars { get; set; } = true;
	public static ResourceDisplayMode ResourceDisplayMode { get; set; } = ResourceDisplayMode.Context;
	#endregion

	#region Direct control
	public static bool DirectControlEnableWeapons { get; set; } = true;
	public static bool DirectControlAimAssist { get; set; } = true;
	public static bool DirectControlAutoBrake { get; set; } = true;
	public static bool DirectControlAutoFaceCursor { get; set; } = true;
	public static bool DirectControlAutoRotateView { get; set; }
	public static bool DirectControlAutoZoomView { get; set; } = true;
	public static bool DirectControlViewFollowsCursor { get; set; } = true;
	public static bool DirectControlShowWeaponCoverage { get; set; } = true;
	#endregion

	#region Designer (build, repair, crew, resources and paint toolboxes)
	private static bool s_partToolTipsDefaultToStats;

	/// <summary>
	/// Raised (with a null sender) when <see cref="PartToolTipsDefaultToStats"/> changes.
	/// </summary>
	public static event EventHandler? PartToolTipsDefaultToStatsChanged;

	public static bool PartToolTips { get; set; } = true;

	/// <summary>
	/// Whether part tooltips show the stats page first.
	/// </summary>
	public static bool PartToolTipsDefaultToStats
	{
		get => s_partToolTipsDefaultToStats;
		set
		{
			if (value == s_partToolTipsDefaultToStats)
				return;
			s_partToolTipsDefaultToStats = value;
			PartToolTipsDefaultToStatsChanged?.Invoke(null, EventArgs.Empty);
		}
	}

	public static int RowsOfParts { get; set; } = 2;
	public static DefaultBuildTool DefaultBuildTool { get; set; } = DefaultBuildTool.Select;
	public static DefaultDecalTool DefaultDecalTool { get; set; } = DefaultDecalTool.Select;
	public static bool PreferBlueprintMode { get; set; }
	public static bool ConstructExitsBuild { get; set; }
	public static bool ShowInteriors { get; set; } = true;
	public static bool ShowStatBars { get; set; } = true;
	public static bool ShowInvalidBlueprints { get; set; } = true;
	public static bool ShowAutoRemovedParts { get; set; } = true;
	public static bool ShowAutoRemovedDecals { get; set; } = true;
	public static bool GrabLeavesCorridors { get; set; }
	public static bool BuildAllowOverwrite { get; set; }
	public static bool BuildAutoDoors { get; set; } = true;
	public static bool BuildAutoInteriors { get; set; } = true;
	public static bool BuildAutoRotate { get; set; } = true;
	public static bool BuildEnforceCrewAccess { get; set; } = true;
	public static bool BuildShowNearestPaths { get; set; } = true;
	public static bool BuildMirrorEnabled { get; set; }
	public static bool BuildMirrorMode { get; set; }
	public static MirrorAxis BuildMirrorAxis { get; set; } = MirrorAxis.Vertical;
	public static bool RepairAutoDoors { get; set; } = true;
	public static bool RepairAutoRotate { get; set; } = true;
	public static bool CrewAutoRotate { get; set; } = true;
	public static bool CrewMirrorEnabled { get; set; }
	public static MirrorAxis CrewMirrorAxis { get; set; } = MirrorAxis.Vertical;
	public static bool AutoHireCrew { get; set; } = true;
	public static bool ShowCrewHomes { get; set; }
	public static bool ShowCrewPaths { get; set; }
	public static bool ShowUnselectedCrewAssignment { get; set; }
	public static bool ResourcesAutoRotate { get; set; } = true;
	public static bool ShowAllResourceTypes { get; set; }
	public static bool ShowResourceCounts { get; set; } = true;
	public static bool ShowResourceTransfers { get; set; } = true;
	public static bool ShowUnselectedResourceAssignment { get; set; }
	public static bool PaintAllowOverwrite { get; set; } = true;
	public static bool PaintAutoRotate { get; set; } = true;
	public static bool PaintMirrorMode { get; set; }
	/// <summary>
	/// The roles given to new ships; null until the player saves some.
	/// </summary>
	public static List<Role>? DefaultRoles { get; set; }
	/// <summary>
	/// The paint scheme given to new ships; null until the player saves one.
	/// </summary>
	public static PaintScheme? DefaultPaintScheme { get; set; }
	public static List<PaintScheme> PaintSchemes { get; set; } = new List<PaintScheme>();
	public static string DefaultAuthorName { get; set; } = "";
	#endregion

	#region New games
	/// <summary>
	/// ID of the single-player mode chosen last; null for the first in the list.
	/// </summary>
	public static string? DefaultGameMode { get; set; }

	// The indexes below pick from the rules' lists and are clamped to them where they are used.
	public static int DefaultBountyModeDifficulty { get; set; }
	public static int DefaultBountyModeMapSize { get; set; }
	public static int DefaultBountyModeStarterShip { get; set; }
	public static int DefaultCreativeModeMapSize { get; set; }
	public static int DefaultCareerModeMapSize { get; set; }
	public static int DefaultCareerModeStarterShip { get; set; }

	// -1 leaves the mode's own default in place.
	public static int DefaultCareerModeCombatDifficulty { get; set; } = -1;
	public static int DefaultCareerModeEconDifficulty { get; set; } = -1;
	public static int DefaultCareerModeCrewScarcity { get; set; } = -1;
	public static bool DefaultCareerModeDisableCrewConstruction { get; set; }
	public static bool DefaultCareerModeDisableExploration { get; set; }
	public static bool DefaultCareerModeDisableNebulas { get; set; }
	public static bool DefaultCareerModeDisableSalvaging { get; set; }
	#endregion

	#region Multiplayer
	public static string PlayerName { get; set; } = "";
	public static bool AllowP2PConnections { get; set; } = true;
	public static bool PreferLAN { get; set; }
	public static string? DefaultMPJoinHostname { get; set; }
	/// <summary>
	/// Index into the official servers followed by <see cref="CustomServers"/>.
	/// </summary>
	public static int DefaultServer { get; set; }
	public static List<ServerInfo> CustomServers { get; set; } = new List<ServerInfo>();
	/// <summary>
	/// The player's own rulesets, by ruleset group.
	/// </summary>
	public static Dictionary<string, List<CustomRuleset>> CustomRulesets { get; set; } = new Dictionary<string, List<CustomRuleset>>();
	public static HashSet<MachineID> BannedPlayers { get; set; } = new HashSet<MachineID>();
	public static HashSet<MachineID> MutedPlayers { get; set; } = new HashSet<MachineID>();
	public static MPShipColorMode MPShipColorMode { get; set; } = MPShipColorMode.Original;
	public static MPBlipColorMode MPBlipColorMode { get; set; } = MPBlipColorMode.FriendAndFoe;
	public static bool MPShowDamagePoints { get; set; } = true;
	#endregion

	#region Accessibility colors
	// Null means the rules' default color (see GetCurrentPlayerColor and the two after it).
	public static Color? PlayerColor { get; set; }
	public static Color? EnemyColor { get; set; }
	public static Color? NeutralColor { get; set; }

	public static Color GetCurrentPlayerColor() => PlayerColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultPlayerColor;

	public static Color GetCurrentEnemyColor() => EnemyColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultEnemyColor;

	public static Color GetCurrentNeutralColor() => NeutralColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultNeutralColor;
	#endregion

	#region Media and feedback
	public static ImageFileFormat DefaultScreenshotFormat { get; set; } = ImageFileFormat.Png;
	public static bool EnableGifRecorder { get; set; }
	public static int GifRecorderFramerate { get; set; } = 20;
	/// <summary>
	/// Width of the recorded gif in pixels.
	/// </summary>
	public static int GifRecorderResolution { get; set; } = 480;
	public static int GifRecorderSeconds { get; set; } = 10;
	public static string FeedbackEmail { get; set; } = "";
	#endregion

	/// <summary>
	/// Interface scale needs room: a scale is allowed when the display, shrunk by it, still holds
	/// the smallest layout the interface is made for.
	/// </summary>
	public static bool IsDpiScaleAllowedForResolution(DpiScaleMode mode, IntVector2 resolution)
	{
		const int MIN_LAYOUT_WIDTH = 1280;
		const int MIN_LAYOUT_HEIGHT = 720;
		float scale = (int)mode / 100f;
		return mode == DpiScaleMode.Dpi100
			|| (resolution.X / scale >= MIN_LAYOUT_WIDTH && resolution.Y / scale >= MIN_LAYOUT_HEIGHT);
	}

	#region Reading and writing
	/// <summary>
	/// Reads every stored setting found in <paramref name="node"/>. A setting that cannot be read
	/// is logged and keeps its current value, so one bad entry does not lose the others.
	/// </summary>
	public static void ReadFrom(IOTNode node)
	{
		if (node == null)
			throw new ArgumentNullException(nameof(node));

		bool anyRead = false;
		foreach (PropertyInfo setting in s_storedSettings)
		{
			if (!node.ExistsAtPath(setting.Name))
				continue;
			anyRead = true;
			try
			{
				setting.SetValue(null, App.ObjectTextSerializer.ReadFromPath(node, setting.Name, setting.PropertyType));
			}
			catch (Exception e)
			{
				Logger.Log($"Setting {setting.Name} could not be read and keeps its value: {e.Message}");
			}
		}
		if (anyRead)
			IsFirstBoot = false;
	}

	/// <summary>
	/// Writes every stored setting into <paramref name="node"/>, each under its name.
	/// </summary>
	public static void WriteTo(IOTNode node)
	{
		if (node == null)
			throw new ArgumentNullException(nameof(node));

		foreach (PropertyInfo setting in s_storedSettings)
			App.ObjectTextSerializer.WriteToPath(node, setting.Name, setting.GetValue(null), setting.PropertyType);
	}

	/// <summary>
	/// Logs every stored setting, one line each, as "name = value" after <paramref name="indent"/>;
	/// collections show their items.
	/// </summary>
	public static void WriteSettingsToLog(string indent)
	{
		foreach (PropertyInfo setting in s_storedSettings)
		{
			object? value = setting.GetValue(null);
			string text = value switch
			{
				null => "null",
				string s => s,
				IEnumerable items => "[" + string.Join(", ", items.Cast<object?>()) + "]",
				_ => value.ToString() ?? ""
			};
			Logger.Log($"{indent}{setting.Name} = {text}");
		}
	}
	#endregion
}
