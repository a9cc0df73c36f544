/*
 * Counts time toward an automatic save and writes one when due. It only counts while auto-save is
 * on, this instance is the network host and the map display is off. The host's game clock `_clock`
 * advances by real elapsed time only while the simulation is unpaused or input came within the
 * last 30 seconds. Each manual or automatic save resets the count through `LastSaveTimeChanged`.
 */
using System;
using System.Threading.Tasks;
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Application;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Timing;

namespace Garvetix.Game
{
	class AutoSaver
	{
		private readonly GameRoot _game;
		private readonly GameSaveHandler _saveHandler;
		private readonly Clock _clock;
		private Time _lastUpdateTime;
		private static Time MAXIMUM_INACTIVITY_TIME = Time.FromSeconds(30);

		public AutoSaver(GameRoot game, GameSaveHandler saveHandler)
		{
			_game = game;
			_saveHandler = saveHandler;
			_clock = new Clock();
			_game.ActivatingDelayed += OnGameRootActivated;
			saveHandler.LastSaveTimeChanged += OnLastSaveTimeChanged;
		}

		public async void Update()
		{
			// Returning here skips the refresh of `_lastUpdateTime`, so the time spent with the
			// map shown is added on the next advance.
			if (_game.MapDisplayFactor > 0)
				return;
			if (!Settings.AutoSave || !_game.NetManager.IsHost)
			{
				// Holding the count at zero means turning auto-save back on starts a full
				// interval.
				_clock.SetTime(0);
			}
			else if (!_game.Sim.IsPaused.Confirmed || IsUserNotInactive())
			{
				// Example: while paused with the last input 45 s ago, nothing is added, yet
				// `_lastUpdateTime` still moves on, so that pause time is never counted.
				_clock.Advance(App.Clock.Time - _lastUpdateTime);

				if (IsIntervalElapsed() && IsSavingAllowed() && !_game.NetManager.IsViewingReplay)
				{
					await AutoSave();
				}
			}

			_lastUpdateTime = App.Clock.Time;
		}

		public async Task AutoSave()
		{
			string savename = $"Auto-Save {DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
			var filepath = (string)(FilePath)(Paths.AutoSavesFolder / (savename + ".savedgame"));
			await _saveHandler.TrySaveAsAsync(filepath, true, true, "LoadSaveGame/AutoSaving");
			try
			{
				// At least one auto-save is kept even if the setting is zero or negative.
				GameApp.RemoveOldFiles((string)(FilePath)Paths.AutoSavesFolder, ".savedgame", Math.Max(Settings.AutoSavesToKeep, 1));
			}
			catch (Exception e)
			{
				Logger.Log("Attempted to save to: " + filepath);
				ErrorReporter.OnException(e);
			}
			App.Clock.ResetThisFrameElapsedTime();
		}

		private void OnGameRootActivated(object sender, EventArgs args)
		{
			// Otherwise the time spent inactive would be counted on the next update.
			if (_game.AlwaysUpdate)
				return;
			_lastUpdateTime = App.Clock.Time;
		}

		private void OnLastSaveTimeChanged(object sender, EventArgs args)
		{
			// Example: a save stamped at the current app time gives a count of 0, restarting the
			// interval.
			_clock.SetTime(App.Clock.Time - _saveHandler.LastSaveTime);
			_lastUpdateTime = App.Clock.Time;
		}

		private bool IsIntervalElapsed() { return _clock.Time > Settings.AutoSaveInterval; }
		private bool IsSavingAllowed() { return !_saveHandler.IsGameSavingBlocked && _game.Mode.AllowSaveGame; }
		private bool IsUserNotInactive() { return MAXIMUM_INACTIVITY_TIME >= _game.NetManager.TimeSinceLastProcessedInput; }

	}
}
