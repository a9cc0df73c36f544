using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Platforms;
using Halfling.Random;
using Halfling.Scripting;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;

namespace Garvetix;

/// <summary>
/// Starts the game: the log and the crash handler, the platform and its window, graphics, input
/// and audio, Halfling.App's services, <see cref="GameApp"/>, then the director's main loop with
/// the loading state until the game exits. On Windows the platform is HalflingPlatformWDX; on any
/// other OS the engine's HeadlessPlatform runs over the host platform (the portable build only),
/// so the game runs without a window, sound or input. There, SIGINT or SIGTERM (Ctrl+C) asks the
/// game to exit as its Exit button does.
/// </summary>
internal static class Bootstrap
{
	private const string CAPTION = "Garvetix";

	/// <summary>
	/// The option of the process a <see cref="FreezeDetector"/> starts: the frozen game's process
	/// id and the pipe to write its stacks to follow.
	/// </summary>
	private const string FREEZELOG_OPTION = "--freezelog";

	private static bool s_crashed;

	public static void RunApp(string[] args)
	{
		if (args.FirstOrDefault() == FREEZELOG_OPTION)
		{
			WriteFreezeLog(args);
			return;
		}
		AppDomain.CurrentDomain.UnhandledException += (_, e) => OnCrash(e.ExceptionObject as Exception);
		try
		{
			Run(args);
		}
		catch (Exception e)
		{
			OnCrash(e);
			Environment.ExitCode = 1;
		}
		finally
		{
			App.Platform?.Dispose();
		}
	}

	/// <summary>
	/// Runs the game, from its platform to the end of the main loop.
	/// </summary>
	private static void Run(string[] args)
	{
		var gameApp = Start(args);

		// Each frame tells the detector that the main loop is alive.
		var freezeDetector = new FreezeDetector();
		App.Director.FrameStarting += (_, _) => freezeDetector.OnNotFrozen();
		using (ListenForExitSignals())
			App.Director.Run();
		freezeDetector.Stop();
		Logger.Log("Main loop ended.");

		Shutdown(gameApp);
	}

	/// <summary>
	/// Writes the stacks of a frozen game to the pipe its detector gave, or, without one (started
	/// by hand), of another running game to freezelog.txt.
	/// </summary>
	private static void WriteFreezeLog(string[] args)
	{
		int? processID = args.Length > 1 ? int.Parse(args[1]) : FreezeDetector.GetOtherGarvetixProcessID();
		if (processID == null)
			Console.WriteLine("No other game is running.");
		else if (args.Length > 2)
			FreezeDetector.WriteFreezeLogToAnonPipe(processID.Value, args[2]);
		else
			FreezeDetector.WriteFreezeLogToFile(processID.Value, "freezelog.txt");
	}

	/// <summary>
	/// Brings the game up to its first frame: the platform and the log, Halfling.App's services,
	/// <see cref="GameApp"/> (which reads the settings), the window, graphics, input and audio,
	/// and the director with the loading state pushed. The caller runs the director's frames.
	/// </summary>
	public static GameApp Start(string[] args)
	{
		Logger.Log($"Starting {CAPTION} ({RuntimeInformation.OSDescription}, {RuntimeInformation.FrameworkDescription}); arguments: {string.Join(" ", args)}");

		App.Platform = CreatePlatform();
		Logger.LogFile = Paths.LogsFolder / "log.txt";
		// What the engine only traces (a rules member that was not read, ...) goes to the log too.
		if (!Trace.Listeners.OfType<LogTraceListener>().Any())
			Trace.Listeners.Add(new LogTraceListener());
		Logger.Log($"Platform: {App.Platform.GetDebugText() ?? App.Platform.GetType().Name}");
		Logger.Log($"System: {App.Platform.GetSystemInfo()}");

		App.BinarySerializer = new BinarySerializer(true);
		App.ObjectBitsSerializer = new ObjectBitsSerializer(App.BinarySerializer);
		App.ObjectTextSerializer = new ObjectTextSerializer();
		App.Preferences = new Preferences();
		App.Scripts = new ScriptManager();
		App.Rand = new FastRand();
		App.Clock = new RealTimeClock();

		var gameApp = new GameApp(args);
		Logger.Log($"Developer mode: {GameApp.IsDeveloperMode}; no mods: {GameApp.IsNoModsMode}");

		App.Window = App.Platform.CreateWindow(caption: CAPTION);
		Logger.Log($"Window: {App.Window.GetType().Name} {App.Window.Size.X}x{App.Window.Size.Y}");
		App.Graphics = App.Platform.CreateGraphicsManager(App.Window);
		Logger.Log($"Graphics: {App.Graphics.GetType().Name}");
		App.Input = App.Platform.CreateInputManager(App.Window);
		Logger.Log($"Input: {App.Input.GetType().Name}");
		App.Audio = App.Platform.CreateAudioManager();
		Logger.Log($"Audio: {App.Audio.GetType().Name}");
		// The rules name their images, shaders, fonts, sounds and cursors by file; these read and write them.
		App.ObjectTextSerializer.RegisterCustomSerializer(App.Graphics.Textures);
		App.ObjectTextSerializer.RegisterCustomDeserializer(App.Graphics.Textures);
		App.ObjectTextSerializer.RegisterCustomSerializer(App.Graphics.Shaders);
		App.ObjectTextSerializer.RegisterCustomDeserializer(App.Graphics.Shaders);
		App.ObjectTextSerializer.RegisterCustomSerializer(App.Graphics.Fonts);
		App.ObjectTextSerializer.RegisterCustomDeserializer(App.Graphics.Fonts);
		App.ObjectTextSerializer.RegisterCustomSerializer(App.Audio.Sounds);
		App.ObjectTextSerializer.RegisterCustomDeserializer(App.Audio.Sounds);
		App.ObjectTextSerializer.RegisterCustomSerializer(App.Window.Cursors);
		App.ObjectTextSerializer.RegisterCustomDeserializer(App.Window.Cursors);
		AudioGroups.Create();
		GuiRoot.GlobalDefaultAudioGroup = AudioGroups.Interface;
		GuiRoot.GlobalUIScale = (int)Settings.DpiScaleMode / 100f;
		if (App.Platform is HeadlessPlatform)
		{
			// No display paces a null window, so the loop keeps to the frame rate the game targets.
			App.Window.FpsLimit = (int)Settings.TargetFps;
		}

		App.Director = new AppDirector();
		App.Director.FrameStarting += AudioGroups.OnFrameStarting;
		App.Director.PushState(gameApp.CreateInitialState());
		Logger.Log("Loading.");
		return gameApp;
	}

	/// <summary>
	/// Ends the game once its main loop has ended: <see cref="GameApp.OnExit"/>, the managers and
	/// the window, then the program left to run after the game.
	/// </summary>
	public static void Shutdown(GameApp gameApp)
	{
		gameApp.OnExit();
		App.Audio.Dispose();
		App.Graphics.Dispose();
		App.Window.Close();
		RunFileOnExit();
		Logger.Log("Exited.");
	}

	/// <summary>
	/// The Windows platform where the game runs on Windows; elsewhere the headless platform over
	/// the host platform, which the portable build carries.
	/// </summary>
	private static Platform CreatePlatform()
	{
		if (OperatingSystem.IsWindows())
			return Platform.Create();
#if HOST_PLATFORM
		return new HeadlessPlatform(new Halfling.Platforms.Host.HostPlatform());
#else
		throw new PlatformNotSupportedException($"This build of {CAPTION} runs on Windows only; the portable build runs elsewhere.");
#endif
	}

	/// <summary>
	/// Headless, SIGINT and SIGTERM ask the game to exit (on the main thread, as the title
	/// screen's Exit button does); a second signal ends the process at once.
	/// </summary>
	private static IDisposable? ListenForExitSignals()
	{
		if (App.Platform is not HeadlessPlatform)
			return null;

		bool asked = false;
		void OnSignal(PosixSignalContext context)
		{
			if (asked)
				return;
			asked = true;
			context.Cancel = true;
			Logger.Log($"{context.Signal}: exiting.");
			App.Director.SynchronizationContext.Post(GameApp.UserExit);
		}

		return new SignalRegistrations(
			PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal),
			PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal));
	}

	/// <summary>
	/// Writes traced lines to the log.
	/// </summary>
	private sealed class LogTraceListener : TraceListener
	{
		private readonly System.Text.StringBuilder _line = new System.Text.StringBuilder();

		public override void Write(string? message)
		{
			_line.Append(message);
		}

		public override void WriteLine(string? message)
		{
			_line.Append(message);
			Logger.Log(_line.ToString());
			_line.Clear();
		}
	}

	private sealed class SignalRegistrations : IDisposable
	{
		private readonly PosixSignalRegistration[] _registrations;

		public SignalRegistrations(params PosixSignalRegistration[] registrations)
		{
			_registrations = registrations;
		}

		public void Dispose()
		{
			foreach (var registration in _registrations)
				registration.Dispose();
		}
	}

	/// <summary>
	/// Starts the program the game left to run after it (an installer, or the game itself on a
	/// restart).
	/// </summary>
	private static void RunFileOnExit()
	{
		if (GameApp.FileToRunOnExit is not { } run)
			return;

		var (file, args, workDir) = run;
		Logger.Log($"Running {file} {args}");
		using (Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = workDir }))
		{
		}
	}

	/// <summary>
	/// Logs the exception, hands it to the game's reporter (<see cref="Metrics.OnException"/>) and
	/// shows it: in the game's ErrorBox on Windows, through the platform elsewhere (or on standard
	/// error when there is no platform yet). Only the first crash is shown.
	/// </summary>
	private static void OnCrash(Exception? e)
	{
		if (s_crashed)
			return;
		s_crashed = true;

		string details = e?.ToString() ?? "Unknown error";
		Logger.LogError(details);
		if (e != null)
		{
			App.Platform?.LogPlatformSpecificExceptionInfo(e);
			// The game's metrics and error reporter decide for themselves whether to send it; the
			// metrics post is waited for (a while), or the process would end before it is made.
			try
			{
				Metrics.OnException(e).Wait(TimeSpan.FromSeconds(10));
			}
			catch (Exception reportError)
			{
				Logger.LogError("The error could not be reported: " + reportError);
			}
		}
		string message = e?.Message ?? "Unknown error";
		try
		{
			if (OperatingSystem.IsWindows())
				ShowErrorBox(message, details);
			else if (App.Platform != null)
				App.Platform.ShowError(message, details, Logger.LogFile);
			else
				Console.Error.WriteLine(message);
		}
		catch (Exception showError)
		{
			Logger.LogError("The error could not be shown: " + showError);
		}
	}

	/// <summary>
	/// Shows the game's ErrorBox (WinForms). A method of its own, so that the crash handler is
	/// compiled without the WinForms types, which the portable build does not carry.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static void ShowErrorBox(string message, string details)
	{
		Gui.ErrorBox.Show(message, details, Logger.LogFile!, GameApp.Assets?.HasMods ?? false);
	}
}
