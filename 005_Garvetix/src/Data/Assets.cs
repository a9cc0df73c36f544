/*
 * Shows the loading screen while a background thread reads the game rules and applies mods, then
 * boots the game on the main thread. The constructor builds only the background, progress bar and
 * uncached-assets label; Pushed starts the loader thread, Draw copies its ProgressTracker into the
 * bar, and Update polls the volatile _loaded flag each frame. The loader thread applies pre-load
 * mods to the rules file, reads Rules, applies post-load mods and sets _loaded last. Once loaded,
 * Update reads input settings, sets the title screen and may jump to a developer start state; a
 * loader failure is rethrown in Update instead.
 */
using Garvetix.Backgrounds;
using Garvetix.Editors;
using Garvetix.Generators.Textures;
using Garvetix.Modes.Bounty;
using Garvetix.Modes.Creative;
using Garvetix.Mods;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Application;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Logging;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Halfling.Gui.Components.Text;
using Halfling.Serialization.Base;
using Garvetix.Modes;

namespace Garvetix.Data
{
	class Assets : GuiRoot
	{
		public Rules Rules { get; private set; }

		readonly List<ModInfo> _loadedMods = new List<ModInfo>();

		/// <summary>
		/// Null in developer mode, so mod load errors are not collected and no error dialogs follow
		/// boot; otherwise LoadMods appends (id, error) pairs and Update shows each one.
		/// </summary>
		private readonly List<(string id,string error)> _modLoadErrors = GameApp.IsDeveloperMode ? null : new();

		public HashSet<ModData> LoadedMultiplayerMods { get; } = new ();

		/// <summary>
		/// The loaded mods that change the game's rules: the same set as
		/// <see cref="LoadedMultiplayerMods"/>, named for saved games, which record them.
		/// </summary>
		public HashSet<ModData> LoadedGameplayMods => LoadedMultiplayerMods;

		/// <summary>
		/// Created in Pushed and advanced by the loader thread while Draw reads it on the main
		/// thread.
		/// </summary>
		ProgressTracker _pt;
		Thread _loaderThread;
		/// <summary>
		/// Set by the loader thread as its final step and polled by Update; volatile so the main
		/// thread sees the write without a lock.
		/// </summary>
		volatile bool _loaded;
		/// <summary>
		/// The loader thread's failure, kept for Update to throw on the main thread, where it ends
		/// the main loop and goes to the crash handler as any other error does.
		/// </summary>
		volatile ExceptionDispatchInfo _loadError;
		/// <summary>
		/// The FPS limit in effect before loading, saved in ActivatedDelayed and restored in
		/// DeactivatedDelayed.
		/// </summary>
		float _oldFpsLimit;
		/// <summary>
		/// Set by ModInfo.LoadMods; the notice for it is shown only on the default start path in
		/// Update.
		/// </summary>
		bool _modsDisabledOnUpgrade;
		public bool HasMods { get; private set; }

		/// <summary>
		/// Assigns the caller's variable before building any children, so it refers to this object
		/// from the start of construction.
		/// </summary>
		public Assets(ref Assets assets) : base(null)
		{
			// DO NOT try to load anything other than LoadingScreen here, as there is no progress tracker!
			assets = this;
			var otFile = new OTFile(Paths.LoadingScreenFile);

			Image bgImage = new Image();
			// The doubled background needs 4096-pixel textures in both axes and a window above
			// 1920x1080 in either axis: a 2560x1440 window with a maximum texture size of 8192
			// takes Background2x, while a 1920x1080 window always takes Background.
			if (App.Graphics.Capabilities.MaxTextureSize.X >= 4096
				&& App.Graphics.Capabilities.MaxTextureSize.Y >= 4096
				&& (App.Window.Size.X > 1920 || App.Window.Size.Y > 1080))
			{
				App.ObjectTextSerializer.ReadContentFromPath(otFile, "Background2x", bgImage);
			}
			else
			{
				App.ObjectTextSerializer.ReadContentFromPath(otFile, "Background", bgImage);
			}
			AddChild(bgImage);
			// Kept so PoppedDelayed can dispose it once the screen is gone.
			_bgTexture = bgImage.Sprite.Texture;

			_progressBar = new ProgressBar();
			App.ObjectTextSerializer.ReadContentFromPath(otFile, "LoadingBar", _progressBar);
			_progressBar.Value = 0;
			AddChild(_progressBar);

			_uncachedLabel = new Label();
			App.ObjectTextSerializer.ReadContentFromPath(otFile, "LoadingUncachedLabel", _uncachedLabel);
			// Hidden until Update sees LoadingUncachedAssets set.
			_uncachedLabel.SelfActive = false;
			AddChild(_uncachedLabel);
		}

		private readonly ProgressBar _progressBar;
		private readonly Label _uncachedLabel;
		private readonly Texture _bgTexture;
		public bool LoadingUncachedAssets { get; set; }

		public override void Draw()
		{
			App.Graphics.Clear();
			// Null until Pushed, so the bar stays at 0 before the loader starts.
			if (_pt != null)
			{
				_progressBar.Value = _pt.CurrentProgress;
			}

			base.Draw();
		}

		protected override void Update(Action updateParent)
		{
			// A failed load (a data error) is thrown here with the loader thread's stack trace.
			_loadError?.Throw();
			_uncachedLabel.SelfActive = LoadingUncachedAssets;
			// Everything below runs on the main thread in the frame after the loader thread
			// finishes.
			if (_loaded)
			{
				if (GameApp.IsDeveloperMode)
				{
					App.Dev = GameApp.Instance.CreateDevTools();
					App.Director.PushDevState(App.Dev);
				}
				Garvetix.Input.Inputs.ReadFrom(App.ObjectTextSerializer.CreateGenericSerialReader(GameApp.Instance.SettingsFile.MakeAtPath("InputSettings")));
				// The cursor stays in the window from the start when the player locks it.
				if (Settings.LockCursor)
					App.Mouse.Trap();
				// Each start shows the next menu background, unless the player keeps one.
				if (Settings.CycleMainMenuBackground)
					Settings.MainMenuBackgroundIndex = Mathx.Wrap(Settings.MainMenuBackgroundIndex + 1, Rules.Menus.MainMenuBackgrounds.Length);
				TitleScreen titleScreen = new TitleScreen();
				// The title screen is set first so the states pushed below sit on top of it; the
				// editor cases replace it with SetState instead.
				App.Director.SetState(titleScreen);
				// Settings.InitState is honoured only in developer mode and is skipped while
				// ViTildeBacktick is held; otherwise DoNothing reaches the default branch and
				// leaves the title screen.
				switch (GameApp.IsDeveloperMode && !App.Keyboard.ViTildeBacktick
						   ? Settings.InitState
						   : GameApp.InitialState.DoNothing)
				{
					case GameApp.InitialState.NewGameBountyMode:
					{
						GameRoot game = new GameRoot(
							g => new BountyGameModeManager(g, Rules.BountyMode.MapSizes[Settings.DefaultBountyModeMapSize].MapGenerator, Rules.BountyMode.DifficultyLevels[Settings.DefaultBountyModeDifficulty], Rules.BountyMode.StarterShips[Settings.DefaultBountyModeStarterShip].Ship),
							g => new SPManager(g));
						App.Director.PushState(game);
						break;
					}
					case GameApp.InitialState.NewGameCreativeMode:
					{
						GameRoot game = new GameRoot(
							g => new CreativeGameModeManager(g, Rules.CreativeMode.MapSizes[Settings.DefaultCreativeModeMapSize].MapGenerator, null),
							g => new SPManager(g));
						App.Director.PushState(game);
						break;
					}
					case GameApp.InitialState.LoadTestGame:
					{
						var savedGameFile = Paths.SavedGamesFolder / "Test.savedgame";
						if (File.Exists(savedGameFile))
						{
							GameRoot game = null;
							// TryLoad runs on a pool thread and boot blocks until it finishes; the
							// game is then bound to this thread because it was built on another. A
							// null result leaves only the title screen.
							Task.Run(() => game = GameRoot.TryLoad(
								savedGameFile,
								g => new SPManager(g),
								false,
								true)).Wait();

							if (game != null)
							{
								game.SetMainThread(Thread.CurrentThread);
								App.Director.PushState(game);
							}
						}

						break;
					}
					case GameApp.InitialState.LoadLastSave:
					{
						var savedGameFile = GameRoot.GetLastSavedGame();
						if (savedGameFile != null)
						{
							GameRoot game = null;
							// Same load path as the test game, for the most recent save; nothing
							// is pushed when GetLastSavedGame returns null.
							Task.Run(() => game = GameRoot.TryLoad(
								savedGameFile,
								g => new SPManager(g),
								false,
								true)).Wait();

							if (game != null)
							{
								game.SetMainThread(Thread.CurrentThread);
								App.Director.PushState(game);
							}
						}

						break;
					}
					case GameApp.InitialState.MultiplayerLobby:
					{
						// Networking is initialised before either lobby is built, and each lobby
						// gets its own clone of the title background.
						GameApp.InitializeNetworking();
						
						if (Settings.PreferLAN)
						{
							App.Director.PushState(new LanLobbyScreen(titleScreen.Background.Clone()));
						}
						else
						{
							App.Director.PushState(new OnlineLobbyScreen(null,titleScreen.Background.Clone()));
						}

						break;
					}
					case GameApp.InitialState.TextureGeneratorEditor:
						App.Director.SetState(new TextureGeneratorEditor());
						break;
					case GameApp.InitialState.PlanetGeneratorEditor:
						App.Director.SetState(new PlanetGeneratorEditor());
						break;
					case GameApp.InitialState.BackgroundEditor:
						App.Director.SetState(new BackgroundEditor());
						break;
					case GameApp.InitialState.ParticleEffectEditor:
						App.Director.SetState(new ParticleEffectEditor());
						break;
					default:
						// Reached only on the normal start, so the developer start states skip
						// this notice.
						if (_modsDisabledOnUpgrade)
						{
							OneButtonDialog.Show(Strings.GetText("Mods/AutoDisabled"));
						}
						break;
				}
				GameApp.Instance.OnGameBooted();
				
				// Shown after the start state is set; stays null in developer mode.
				if(_modLoadErrors != null)
					ShowErrors(_modLoadErrors);
			}
		}

		/// <summary>
		/// async void: each dialog is awaited before the next, so errors appear one at a time,
		/// while the caller returns without waiting.
		/// </summary>
		private static async void ShowErrors(IEnumerable<(string id, string error)> errors)
		{
			foreach (var (id,error) in errors)
			{
				await ExceptionDialog.Show(Strings.FormatText("Mods/ModLoadError", id, error));
			}

		}

		protected override void ActivatedDelayed()
		{
			// Loading runs capped at 30 FPS with the cursor hidden; the previous limit is kept for
			// DeactivatedDelayed.
			_oldFpsLimit = App.Window.FpsLimit;
			App.Window.FpsLimit = 30.0f;
			App.Window.Cursors.ShowCursor = false;
		}

		protected override void DeactivatedDelayed()
		{
			App.Window.FpsLimit = _oldFpsLimit;
			App.Window.Cursors.ShowCursor = true;
		}

		protected override void Pushed()
		{
			base.Pushed();
			App.Director.ExitRequested += OnExitRequested;

			// Guard so a second push does not start another loader; the thread is a background
			// thread, so it will not keep the process alive on exit.
			if (_pt == null)
			{
				_pt = new ProgressTracker(1);
				_loaderThread = new Thread(LoaderThread) { IsBackground = true };
				_loaderThread.Start();
			}
		}

		protected override void Popped()
		{
			base.Popped();
			App.Director.ExitRequested -= OnExitRequested;
		}

		protected override void PoppedDelayed()
		{
			base.PoppedDelayed();
			_bgTexture?.Dispose();
		}

		/// <summary>
		/// Ends the process at once on any exit request while this screen is pushed, skipping
		/// normal shutdown.
		/// </summary>
		static void OnExitRequested(object sender, CancelEventArgs e)
		{
			//app gets stuck here when trying to close sometimes
			Process.GetCurrentProcess().Kill();
		}

		void LoaderThread()
		{
			try
			{
				Load();
			}
			catch (Exception e)
			{
				Logger.Log("Loading the game data failed.");
				// Captured rather than rethrown here, since an exception escaping this thread
				// would not reach the main loop; Update rethrows it with this stack trace.
				_loadError = ExceptionDispatchInfo.Capture(e);
			}
		}

		void Load()
		{
			var now = DateTime.Now;

			var rulesFile = new OTFile(Paths.RulesFile);
			// Order matters: mods patch the rules file before Read parses it, and strings are
			// notified only after every mod has been applied.
			ApplyPreLoadMods(rulesFile);
			
			Strings.AfterModsApplied();

			// The label is a GUI object, so its text is set through the main thread rather than
			// from this loader thread.
			App.Director.ExecuteOnMainThread(() => _uncachedLabel.TextProvider = Strings.KeyString("Misc/LoadingUncachedAssets"));
			
			using (var state = SerialState.BeginOperation())
			{
				// Rules is set through SetRulesInstance, registered as a custom object on the
				// serial state only for the duration of this read.
				state.SetCustomObject<Action<Rules>>(SetRulesInstance);
				var r = App.ObjectTextSerializer.Read<Rules>(rulesFile, progressTracker: _pt);
			}

			// Post-load mods run only once Rules has been read.
			ApplyPostLoadMods();

			double time = (DateTime.Now - now).TotalSeconds;
			Logger.Log($"Loaded game data in {time:.0} seconds.");
			_loaderThread = null;
			// Set last so that Update, on seeing it true, also sees Rules and the mod lists
			// complete.
			_loaded = true;
		}

		private void ApplyPreLoadMods(OTFile rulesFile)
		{
			// Drops enabled mod names whose folder is in neither the built-in nor the user mods
			// folder; this runs before the no-mods check, so the settings are pruned in either
			// mode.
			Settings.EnabledMods.RemoveWhere(folderName => !Directory.Exists(Paths.BuiltInModsFolder / folderName) && !Directory.Exists(Paths.UserModsFolder / folderName));

			if (GameApp.IsNoModsMode)
			{
				return;
			}
			
			// Compatibility checks run only when auto-disable is on and the last played version
			// differs from the one named here.
			bool checkCompat = Settings.LastGameVersion != "0.15.18" && Settings.AutoDisableMods;

			Logger.Log("Enabled mods:");
			foreach (var mod in ModInfo.LoadMods(true, checkCompat, out _modsDisabledOnUpgrade, checkConflictingIDs: true, _modLoadErrors))
			{
				Logger.Log($"\t{mod.ID} ({mod.Version})");
				HasMods = true;
				mod.ApplyPreLoadMods(rulesFile);
				_loadedMods.Add(mod);
				// Only mods that change multiplayer are recorded here, which also makes them the
				// set reported as LoadedGameplayMods.
				if(mod.ModifiesMultiplayer)
					LoadedMultiplayerMods.Add(new ModData(mod));
			}
		}

		private void ApplyPostLoadMods()
		{
			if (GameApp.IsNoModsMode)
			{
				return;
			}
			
			// Runs in the order the mods were loaded; the list is then cleared because this pass
			// is its only use.
			foreach (var mod in _loadedMods)
			{
				mod.ApplyPostLoadMods();
			}
			_loadedMods.Clear();
		}

		private void SetRulesInstance(Rules rules)
		{
			Rules = rules;
		}
	}
}
