using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.News;
using Garvetix.Recording;
using Garvetix.Server;
using Halfling;
using Halfling.Application;
using Halfling.Developer;
using Halfling.Graphics;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Network;
using Halfling.ObjectText;
using Halfling.Random;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;
using Halfling.Windows;

namespace Garvetix;

/// <summary>
/// The game's hub: the command line, the settings file, the loaded data (<see cref="Assets"/> and
/// its <see cref="Rules"/>), networking, and the ways out of the game (exit, restart). Bootstrap
/// makes the one instance once Halfling.App has its platform and serializers, and the game starts
/// with the loading state <see cref="Data.Assets"/>.
/// </summary>
internal class GameApp
{
	/// <summary>
	/// What a developer build does right after the title screen appears (<see cref="Settings.InitState"/>).
	/// </summary>
	public enum InitialState
	{
		DoNothing,
		NewGameBountyMode,
		NewGameCreativeMode,
		LoadTestGame,
		LoadLastSave,
		MultiplayerLobby,
		TextureGeneratorEditor,
		PlanetGeneratorEditor,
		BackgroundEditor,
		ParticleEffectEditor
	}

	/// <summary>
	/// The command-line option that starts the game in developer mode (developer tools, initial
	/// state, no mod error dialogs).
	/// </summary>
	public const string DeveloperModeOption = "--dev";

	/// <summary>
	/// The command-line option that starts the game without mods (the crash dialog and the mods
	/// dialog restart with it).
	/// </summary>
	public const string NoModsOption = "--no-mods";

	/// <summary>
	/// The settings file's node that holds <see cref="Settings"/>; input bindings lie beside it
	/// under "InputSettings".
	/// </summary>
	private const string SETTINGS_NODE = "Settings";

	private const string INPUT_SETTINGS_NODE = "InputSettings";

	/// <summary>
	/// The settings file, in the user folder.
	/// </summary>
	private static AbsolutePath SettingsFilePath => Paths.UserFolder / "settings.txt";

	public static GameApp Instance { get; private set; } = null!;

	/// <summary>
	/// Set from the command line before any game type is used: static and field initialisers
	/// read it.
	/// </summary>
	public static bool IsDeveloperMode { get; private set; }

	public static bool IsNoModsMode { get; private set; }

	/// <summary>
	/// True when the Windows build runs under Wine, whose ntdll exports wine_get_version.
	/// </summary>
	public static bool IsRunningOnWine { get; } = DetectWine();

	/// <summary>
	/// The loading state, which keeps the loaded rules and mods. Set as soon as it is created.
	/// </summary>
	public static Assets Assets = null!;

	public static Rules Rules => Assets.Rules;

	/// <summary>
	/// The messenger multiplayer talks through; null until <see cref="InitializeNetworking"/>.
	/// </summary>
	public static NetworkMessenger Messenger { get; private set; } = null!;

	/// <summary>
	/// The connection to the lobby server while in an online lobby or game. The messenger's
	/// virtual LAN runs through it: games listed on the server are reached through its relay.
	/// </summary>
	public static RemoteConnection? VLanConnection
	{
		get => s_vlanSocket?.VLanConnection;
		set => s_vlanSocket!.VLanConnection = value!;
	}

	/// <summary>
	/// The socket <see cref="Messenger"/> talks through: the UDP socket, with the lobby server's
	/// virtual LAN (addresses on port 0) over <see cref="VLanConnection"/>.
	/// </summary>
	private static VirtualLanSocket? s_vlanSocket;

	/// <summary>
	/// A program to start once the game has shut down (the updater's installer): the file, its
	/// arguments and its working folder.
	/// </summary>
	public static (string file, string args, string workDir)? FileToRunOnExit { get; set; }

	public static AppDirector Director => App.Director;

	public static RealTimeClock Clock => App.Clock;

	public static Rand Rand => App.Rand;

	public static GraphicsManager Graphics => App.Graphics;

	public static BinarySerializer BinarySerializer => App.BinarySerializer;

	public static ObjectTextSerializer ObjectTextSerializer => App.ObjectTextSerializer;

	/// <summary>
	/// The arguments the game was started with.
	/// </summary>
	public IReadOnlyList<string> CommandLineArgs { get; }

	/// <summary>
	/// The player's settings file: <see cref="Settings"/> and the input bindings, read at start
	/// and written at exit.
	/// </summary>
	public OTFile SettingsFile { get; }

	/// <summary>
	/// Raised once the main loop has ended, before the settings are written; what runs on other
	/// threads stops here.
	/// </summary>
	public event EventHandler? Exiting;

	/// <summary>
	/// Reads the command line and the settings file. App.Platform (for the user folder) and
	/// App.ObjectTextSerializer must be set.
	/// </summary>
	public GameApp(IEnumerable<string> commandLineArgs)
	{
		if (commandLineArgs == null)
			throw new ArgumentNullException(nameof(commandLineArgs));

		CommandLineArgs = commandLineArgs.ToArray();
		IsDeveloperMode = CommandLineArgs.Contains(DeveloperModeOption);
		IsNoModsMode = CommandLineArgs.Contains(NoModsOption);
		Instance = this;

		SettingsFile = ReadSettingsFile();
		if (SettingsFile.ExistsAtPath(SETTINGS_NODE))
			Settings.ReadFrom(SettingsFile.MakeAtPath(SETTINGS_NODE));
		Logger.Log("Settings:");
		Settings.WriteSettingsToLog("\t");
	}

	/// <summary>
	/// The settings file of the user folder, or an empty one (to be saved there) when it does not
	/// exist yet or cannot be read; a file that cannot be read is logged and replaced at exit.
	/// </summary>
	private static OTFile ReadSettingsFile()
	{
		var path = SettingsFilePath;
		if (File.Exists(path))
		{
			try
			{
				return new OTFile(path);
			}
			catch (Exception e)
			{
				Logger.Log($"The settings file {path} could not be read and starts empty: {e.Message}");
			}
		}
		return new OTFile { FilePath = path };
	}

	/// <summary>
	/// Makes the loading state, which loads the data and then sets the title screen.
	/// </summary>
	public Assets CreateInitialState()
	{
		return new Assets(ref Assets);
	}

	/// <summary>
	/// Called once, right after the title screen is set.
	/// </summary>
	public async void OnGameBooted()
	{
		Logger.Log("Game booted: the title screen is up.");
		App.Director.InputEnded += OnInputEnded;
		App.Director.DrawEnded += OnDrawEnded;
		// The file exists from the first start on, so a crash later does not lose the settings.
		SaveSettings();

		// The official servers of the online lobby come from the services address too.
		Multiplayer.ServerListManager.DownloadOfficialServers(Settings.ServicesUrl + "servers.txt");
		// Unless the player turned it off, the start checks for a new version as the Misc tab's
		// Check for update button does, from the same services address.
		if (Settings.VersionCheckMode != VersionCheckMode.Off)
			await AutoUpdater.CheckForNewVersion(Settings.ServicesUrl + (Settings.VersionCheckMode == VersionCheckMode.Unstable ? "rc_version.txt" : "version.txt"), false);

		// The news comes from the services address of the settings (this machine by default); a
		// failed check only logs. Unread articles open at once when the player wants them to.
		if (await NewsChecker.CheckForNews(Settings.ServicesUrl + "news.txt") && Settings.ShowNewsOnStartup)
			App.Director.PushState(new NewsDialog(NewsChecker.Articles.Where(a => a.IsUnread)));
	}

	public DeveloperTools CreateDevTools()
	{
		return new DeveloperTools();
	}

	/// <summary>
	/// Called by Bootstrap once the main loop has ended: raises <see cref="Exiting"/>, closes the
	/// network and writes the settings.
	/// </summary>
	public void OnExit()
	{
		Logger.Log("Exiting.");
		Exiting?.Invoke(this, EventArgs.Empty);
		// The loop that handled the messenger's messages has ended, so connections are dropped
		// at once rather than closed with a message, and the socket is closed here.
		Messenger?.ShutdownNetworking(false);
		Messenger?.SendReceiveMessages();
		Messenger = null!;
		s_vlanSocket = null;
		SaveSettings();
	}

	/// <summary>
	/// Writes <see cref="Settings"/> and, once the loaded rules have made them, the input
	/// bindings into <see cref="SettingsFile"/> and saves it.
	/// </summary>
	public void SaveSettings()
	{
		try
		{
			Settings.WriteTo(SettingsFile.MakeAtPath(SETTINGS_NODE));
			if (Assets?.Rules != null)
				Input.Inputs.WriteTo(App.ObjectTextSerializer.CreateGenericSerialWriter(SettingsFile.MakeAtPath(INPUT_SETTINGS_NODE)));
			Directory.CreateDirectory(SettingsFilePath.Directory!);
			SettingsFile.Save();
		}
		catch (Exception e)
		{
			Logger.Log($"The settings could not be saved to {SettingsFile.FilePath}: {e.Message}");
		}
	}

	/// <summary>
	/// Opens the messenger multiplayer talks through, on the port of the command line; it handles
	/// its messages at the start of every frame. Does nothing when it is already open.
	/// </summary>
	/// <exception cref="System.Net.Sockets.SocketException">The port is taken.</exception>
	public static void InitializeNetworking()
	{
		if (Messenger != null)
			return;

		s_vlanSocket = new VirtualLanSocket(NetworkMessenger.CreateSocket(Multiplayer.MPConfig.Port));
		Messenger = new NetworkMessenger(Multiplayer.MPConfig.AppID, s_vlanSocket, Multiplayer.MPConfig.LanBroadcastPort);
		App.Director.FrameStarting += (_, _) => Messenger.SendReceiveMessages();
		Logger.Log($"Networking started on port {Multiplayer.MPConfig.Port} as {Messenger.UniqueID}.");
	}

	/// <summary>
	/// The player quits the game: the main loop ends after this frame.
	/// </summary>
	public static void UserExit()
	{
		App.Director.Exit();
	}

	/// <summary>
	/// Starts the game again with this run's command line less <paramref name="leaveOut"/> (the
	/// mods dialog leaves out --no-mods, so that the mods it enabled load; the settings dialog
	/// nothing) and ends this run.
	/// </summary>
	public static void RestartApp(params string[] leaveOut)
	{
		var processArgs = new List<string>();
		// Started through the dotnet host, the game's dll comes first.
		if (!string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), typeof(GameApp).Assembly.GetName().Name, StringComparison.OrdinalIgnoreCase))
			processArgs.Add(typeof(GameApp).Assembly.Location);
		processArgs.AddRange(Instance.CommandLineArgs.Where(arg => !leaveOut.Contains(arg)));
		FileToRunOnExit = (Environment.ProcessPath!, string.Join(" ", processArgs.Select(QuoteArgument)), Environment.CurrentDirectory);
		Logger.Log("Restarting with: " + FileToRunOnExit.Value.args);
		App.Director.Exit();
	}

	private static string QuoteArgument(string arg)
	{
		return arg.Length > 0 && !arg.Any(c => char.IsWhiteSpace(c) || c == '"') ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";
	}

	/// <summary>
	/// Set by the screenshot key outside a game: the frame's picture is taken once it is drawn.
	/// </summary>
	private bool _screenshotRequested;

	/// <summary>
	/// The global keys, read once a frame after the states' input, except while the key capture
	/// dialog is taking a key.
	/// </summary>
	private void OnInputEnded(object? sender, EventArgs e)
	{
		if (App.Director.PeekState() is Gui.SettingsConfig.CustomizeInputDialog)
			return;

		if (Inputs.General.ToggleFullscreen.WasPressed)
		{
			App.Window.WindowMode = App.Window.WindowMode is WindowMode.BorderlessFullScreen or WindowMode.ExclusiveFullScreen
				? WindowMode.Resizable
				: Settings.PreferBorderlessWindowToggle ? WindowMode.BorderlessFullScreen : WindowMode.ExclusiveFullScreen;
		}
		if (Inputs.General.TakeScreenshot.WasPressed)
		{
			// In a game the picture is the game's view, as it is drawn for the saves.
			if (App.Director.States.OfType<GameRoot>().FirstOrDefault() is GameRoot game)
				Gui.SaveMediaDialog.SaveImage(game.CaptureScreenShot());
			else
				_screenshotRequested = true;
		}
		if (Inputs.General.CaptureGif.WasPressed)
		{
			var frames = GifRecorder.GetRecordedFrames(true);
			if (frames.Length > 0)
				Gui.SaveMediaDialog.SaveGif(frames, Settings.GifRecorderFramerate);
		}
		if (Inputs.General.SubmitFeedback.WasPressed && !App.Director.States.OfType<Gui.FeedbackDialog>().Any())
			App.Director.PushState(new Gui.FeedbackDialog());
		if (Inputs.General.RestartApp.WasPressed)
			RestartApp();
	}

	/// <summary>
	/// Once the frame is drawn: the screenshot asked for outside a game, and the GIF recorder's
	/// frame.
	/// </summary>
	private void OnDrawEnded(object? sender, EventArgs e)
	{
		if (_screenshotRequested)
		{
			_screenshotRequested = false;
			var screen = App.Graphics.CreateFullViewportRenderTarget();
			App.Graphics.CopyBackBufferTo(screen);
			Gui.SaveMediaDialog.SaveImage(screen);
		}
		GifRecorder.Record();
	}

	/// <summary>
	/// Deletes the oldest files of <paramref name="folder"/> ending in <paramref name="extension"/>
	/// so that <paramref name="filesToKeep"/> remain, by last write time; <paramref name="exceptFile"/>
	/// is never deleted. A missing folder or a file that cannot be deleted is skipped.
	/// </summary>
	public static void RemoveOldFiles(string folder, string extension, int filesToKeep, string? exceptFile = null)
	{
		if (!Directory.Exists(folder))
			return;

		var old = new DirectoryInfo(folder).GetFiles()
			.Where(f => f.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
			.Where(f => exceptFile == null || !string.Equals(f.FullName, Path.GetFullPath(exceptFile), StringComparison.OrdinalIgnoreCase))
			.OrderByDescending(f => f.LastWriteTimeUtc)
			.Skip(filesToKeep);
		foreach (var file in old)
		{
			try
			{
				file.Delete();
			}
			catch (IOException e)
			{
				Logger.Log($"Could not delete {file.FullName}: {e.Message}");
			}
			catch (UnauthorizedAccessException e)
			{
				Logger.Log($"Could not delete {file.FullName}: {e.Message}");
			}
		}
	}

	/// <summary>
	/// Tells the player where a screenshot was saved, with a button that opens its folder.
	/// </summary>
	public static async void ShowScreenshotSavedDialog(AbsolutePath path)
	{
		var result = await TwoButtonDialog.Show(Strings.FormatText("SaveMedia/SavedFmt", path.EscapeForXml()), null, Strings.GetText("Misc/ScreenshotOpenFolder"));
		if (result == TwoButtonDialog.DialogResponse.Button2)
		{
			try
			{
				Util.ShellExecute(path.Directory!);
			}
			catch (Exception e)
			{
				await OneButtonDialog.Show(e.Message, null);
			}
		}
	}

	private static bool DetectWine()
	{
		if (!OperatingSystem.IsWindows())
			return false;
		if (!NativeLibrary.TryLoad("ntdll.dll", out var ntdll))
			return false;
		return NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _);
	}
}
