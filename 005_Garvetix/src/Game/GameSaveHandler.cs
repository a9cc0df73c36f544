/*
 * Saves a running game to disk and tracks save state for one GameRoot. A save file is a fixed
 * character header, then an uncompressed header node with the mode name, a PNG thumbnail,
 * mode-supplied fields and the loaded gameplay mods, then a gzip-compressed node holding a version
 * number and the serialized game. TrySaveAsAsync checks blocks and mode permission, can show a
 * "saving" dialog, runs SaveAs through Task.Run and then reports errors. Saving is blocked while a
 * counter is above zero; BlockGameSaving raises it and disposing the returned unblocker lowers it.
 */
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectBits;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Game
{
	internal class GameSaveHandler
	{
		#region Main Functions
		public GameSaveHandler(GameRoot game)
		{
			_game = game;
			// When the game root raises PushingDelayed, LastSaveTime is set to the current clock
			// time, so time since the last save is counted from that push.
			_game.PushingDelayed += OnGameRootPushed;
			// A game loaded from a file starts with that file as its last save file.
			LastSaveFile = GameLoadHandler.LastLoadedFile;
		}

		/// <summary>
		/// Adds save game files from different directories to the collection <paramref name="saveFiles"/>.
		/// </summary>
		public static void GetSaveFiles(
			ICollection<string> saveFiles,
			bool manualSaves = true,
			bool autoSaves = true,
			bool quickSaves = true)
		{
			// A missing folder is skipped rather than throwing. Files are appended in manual,
			// auto, quick order, and entries already in saveFiles are kept.
			if (manualSaves && Directory.Exists(Paths.SavedGamesFolder))
			{
				saveFiles.AddRange(Directory.GetFiles(Paths.SavedGamesFolder, "*.savedgame"));
			}
			if (autoSaves && Directory.Exists(Paths.AutoSavesFolder))
			{
				saveFiles.AddRange(Directory.GetFiles(Paths.AutoSavesFolder, "*.savedgame"));
			}
			if (quickSaves && Directory.Exists(Paths.QuickSavesFolder))
			{
				saveFiles.AddRange(Directory.GetFiles(Paths.QuickSavesFolder, "*.savedgame"));
			}
		}

		/// <summary>
		/// Returns the path to the last saved game file or <see langword="null"/> if no such file exists.
		/// </summary>
		public static string GetLastSavedGame()
		{
			// Files from all three folders go into a temporary list that is released when the
			// method returns.
			using var files = TempList<string>.Alloc();
			GetSaveFiles(files, true, true, true);

			string ret = null;
			DateTime lastTime = DateTime.MinValue;
			foreach (string filepath in files)
			{
				// The strict comparison keeps the first file found on a tie, so a manual save wins
				// over an auto save with the same write time. Example: a manual save at 10:00 and
				// a quick save at 10:05 return the quick save. With no files, null is returned.
				DateTime time = File.GetLastWriteTime(filepath);
				if (time > lastTime)
				{
					ret = filepath;
					lastTime = time;
				}
			}

			return ret;
		}

		public async void QuickSave()
		{
			// The name has one-second resolution, so two quick saves in the same second get the
			// same path and File.Create overwrites the earlier one.
			string filename = $"Quick-Save {DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
			string filepath = Paths.QuickSavesFolder / (filename + ".savedgame");

			// The result is ignored, so old quick saves are pruned even when this save failed.
			await TrySaveAsAsync(filepath, true, true, "LoadSaveGame/QuickSaving");

			try
			{
				// Mathx.Max keeps at least one quick save even when the setting is zero or
				// negative.
				GameApp.RemoveOldFiles(Paths.QuickSavesFolder, ".savedgame", Mathx.Max(Settings.QuickSavesToKeep, 1), null);
			}
			catch (Exception ex)
			{
				Logger.Log("Attempted to save to: " + filepath);
				ErrorReporter.OnException(ex);
			}

			// Resets the frame's elapsed time after the awaited save.
			App.Clock.ResetThisFrameElapsedTime();
		}

		/// <returns><see langword="true"/> if successful.</returns>
		/// <see cref="SaveAs(string)"/>
		public async Task<bool> TrySaveAsAsync(
			string filepath,
			bool showSavingDialog,
			bool showErrorDialog,
			string savingStringKey = "LoadSaveGame/Saving")
		{
			// A null path throws here instead of returning false like the other failures.
			ArgumentNullException.ThrowIfNull(filepath);
			try
			{
				// Blocked saving and a disallowing mode are both turned into a false result with
				// an optional error dialog, before any dialog or file work starts.
				if (IsGameSavingBlocked)
				{
					throw new InvalidOperationException("Game saving is currently blocked.");
				}
				if (!_game.Mode.AllowSaveGame)
				{
					throw new InvalidOperationException("Game mode does not allow the game to be saved.");
				}
			}
			catch (Exception ex)
			{
				await showErrorMessage(ex);
				return false;
			}

			IsSavingAsync = true;

			ZeroButtonDialog zbd = null;
			Task zbdTask = null;
			if (showSavingDialog)
			{
				zbd = new ZeroButtonDialog(Strings.GetText(savingStringKey));
				// While the dialog is up, the pause and speed keys still reach the speed bar, and
				// the paused label follows the simulation's displayed pause state.
				zbd.BeforeFrameInput += (_, _) =>
				{
					if (Inputs.Game.PauseToggle.WasPressed)
					{
						_game.Gui.GameSpeedBar.TogglePaused();
					}
					if (Inputs.Game.IncreaseSpeed.WasPressed)
					{
						_game.Gui.GameSpeedBar.IncreaseSpeed();
					}
					if (Inputs.Game.DecreaseSpeed.WasPressed)
					{
						_game.Gui.GameSpeedBar.DecreaseSpeed();
					}
					_game.Gui.PausedLabel.SelfActive = _game.Sim.IsPaused.Displayed;
				};
				zbdTask = App.Director.PushState(zbd, PopTaskMode.PopBeforeTaskResume);
				// Waits 0.3 clock seconds after pushing the dialog before the save work starts.
				await App.Clock.UntilElapsed(0.3f);
			}

			string error = null;
			bool ret = false;
			try
			{
				// Serialization, compression and file writing run through Task.Run rather than on
				// the awaiting caller.
				await Task.Run(() =>
				{
					SaveAs(filepath);
				});
				ret = true;
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
				ErrorReporter.OnException(ex);
				if (showErrorDialog)
				{
					if (ex is UnauthorizedAccessException)
					{
						// Paths and messages go through EscapeForXml before being placed in
						// localized text.
						error = Strings.FormatText("Misc/SaveGameUnauthorizedAccess", StringTools.EscapeForXml(filepath), StringTools.EscapeForXml(ex.Message));
					}
					else
					{
						error = Strings.FormatText("Misc/SaveGameError", StringTools.EscapeForXml(filepath), StringTools.EscapeForXml(ex.Message));
					}
				}
			}

			// The dialog is popped only if it is still the top state. Awaiting its task ensures it
			// is gone before an error dialog is shown.
			if (zbd != null && App.Director.PeekState() == zbd)
			{
				App.Director.PopState(zbd);
				await zbdTask;
			}
			IsSavingAsync = false;

			if (error != null)
			{
				await OneButtonDialog.Show(error);
			}
			// With both dev-mode recording settings on, the game that was just saved is
			// immediately quick-loaded, if the game allows loading.
			if (ret && Settings.DevModeSPRecording && Settings.DevModeSPRecordingAutoLoad && _game.AllowLoadGame)
			{
				_game.QuickLoad();
			}

			return ret;

			// Used only for the pre-checks. It always logs, and it shows a dialog only when
			// showErrorDialog is set.
			Task showErrorMessage(Exception ex)
			{
				Logger.Log(ex.ToString());
				if (!showErrorDialog)
				{
					return Task.CompletedTask;
				}
				string message = Strings.FormatText("Misc/SaveGameError", StringTools.EscapeForXml(filepath), StringTools.EscapeForXml(ex.Message));
				return OneButtonDialog.Show(message);
			}
		}

		/// <exception cref="ArgumentNullException">
		/// <paramref name="stream"/> is <see langword="null"/>.
		/// </exception>
		/// <exception cref="IOException"/>
		public void SaveTo(Stream stream, out OBNode toNode, bool force = false)
		{
			if (stream is null)
			{
				throw new ArgumentNullException(nameof(stream));
			}
			// force skips only the block check. The mode permission is not checked here.
			if (IsGameSavingBlocked && !force)
			{
				throw new InvalidOperationException("Game saving is currently blocked.");
			}

			stream.WriteHeader(SAVE_FILE_HEADER);

			// Header info
			var headerInfoNode = new OBNode();
			var headerInfo = new SaveHeaderInfo()
			{
				Mode = _game.Mode.GetType().GetCustomAttribute<SerialDerivedTypeAttribute>(false).TypeName,
			};
			// A 160x90 capture with aspect ratio 160/90 ≈ 1.78, stored as PNG bytes.
			using (var thumbnailData = _game.CaptureScreenShot(THUMBNAIL_SIZE, THUMBNAIL_SIZE.X / (float)THUMBNAIL_SIZE.Y))
			{
				using var thumbnailDataStream = new MemoryStream();
				thumbnailData.SaveTo(thumbnailDataStream, ImageFileFormat.Png);
				headerInfo.ThumbnailData = thumbnailDataStream.ToArray();
			}
			// The mode fills whichever fields it provides. Fields left null are allowed because
			// every header field is optional.
			_game.Mode.FillSaveHeaderInfo(headerInfo);
			static bool setMods()
			{
				return GameApp.Assets.LoadedGameplayMods.Count > 0;
			}
			if (setMods())
			{
				// Copies the mod list so later changes to the loaded mods do not alter this
				// header.
				headerInfo.Mods = new List<ModData>(GameApp.Assets.LoadedGameplayMods);
			}
			
			App.ObjectBitsSerializer.Write(headerInfoNode, headerInfo);
			// The header node is written uncompressed ahead of the game data, so it can be read
			// without inflating the rest.
			headerInfoNode.WriteTo(stream);
			
			// Actual game data
			toNode = new OBNode();
			// Blocks are ignored because this method already checked them or was forced.
			SaveTo(toNode, true);
			// leaveOpen keeps the caller's stream open. Disposing the writer and then the
			// GZipStream at method end flushes the compressed data.
			using var compressed = new GZipStream(stream, CompressionMode.Compress, true);
			using var cw = new BinaryWriter(compressed);
			toNode.WriteTo(cw);
		}

		/// <exception cref="ArgumentNullException"/>
		/// <exception cref="InvalidOperationException">
		/// <see cref="GameRoot.Mode"/> does not allow the game to be saved.
		/// </exception>
		/// <exception cref="InvalidOperationException">
		/// Game saving is currently blocked.
		/// </exception>
		/// <exception cref="IOException"/>
		/// <exception cref="UnauthorizedAccessException">
		/// The file is read-only.
		/// </exception>
		private void SaveAs(string filepath)
		{
			if (filepath is null)
			{
				throw new ArgumentNullException(nameof(filepath));
			}
			if (IsGameSavingBlocked)
			{
				throw new InvalidOperationException("Game saving is currently blocked.");
			}
			if (!_game.Mode.AllowSaveGame)
			{
				throw new InvalidOperationException("Game mode does not allow the game to be saved.");
			}

			// Set after the checks but before writing, so a write that fails still updates
			// LastSaveTime.
			LastSaveTime = App.Clock.Time;

			string directoryPath = Path.GetDirectoryName(filepath);
			// GetDirectoryName returns null for a root path, and CreateDirectory does nothing for
			// an existing folder.
			if (directoryPath != null)
			{
				Directory.CreateDirectory(directoryPath);
			}
			OBNode savedObjectsNode;
			using (var writer = File.Create(filepath))
			{
				SaveTo(writer, out savedObjectsNode);
			}
			Logger.Log("Saved game as \"" + Path.GetFileNameWithoutExtension(filepath) + "\".");

			// Updated only after the file was written without an exception.
			LastSaveFile = new AbsolutePath(filepath);
		}

		public void SaveTo(OBNode toNode, bool ignoreSaveBlocks)
		{
			if (!ignoreSaveBlocks && IsGameSavingBlocked)
			{
				throw new InvalidOperationException("Game saving is currently blocked.");
			}
			if (toNode is null)
			{
				throw new ArgumentNullException(nameof(toNode));
			}

			OBNode versionNode = toNode.GetOrMakeChild("Version");
			// The version number 10 goes into a "Version" child, and the game is then written into
			// the same node.
			App.ObjectBitsSerializer.Write(versionNode, 10);
			App.ObjectBitsSerializer.Write(toNode, _game);
		}

		/// <summary>
		/// Disposing calls UnblockGameSaving once. Each instance returned by BlockGameSaving should
		/// be disposed exactly once. A default instance has a null handler and throws
		/// NullReferenceException on Dispose.
		/// </summary>
		public readonly struct GameSavingUnblocker : IDisposable
		{
			private readonly GameSaveHandler _saveHandler;

			/// <param name="saveHandler"/>
			/// <exception cref="ArgumentNullException"/>
			public GameSavingUnblocker(GameSaveHandler saveHandler)
			{
				_saveHandler = saveHandler ?? throw new ArgumentNullException(nameof(saveHandler));
			}

			public void Dispose()
			{
				_saveHandler.UnblockGameSaving();
			}
		}

		public GameSavingUnblocker BlockGameSaving()
		{
			// Interlocked keeps the increment correct when blocks are taken from more than one
			// thread.
			Interlocked.Increment(ref this._gameSaveBlocks);
			return new GameSavingUnblocker(this);
		}

		private void UnblockGameSaving()
		{
			// An unbalanced unblock throws instead of letting the counter go negative.
			if (_gameSaveBlocks == 0)
			{
				throw new InvalidOperationException("Too many calls to UnblockGameSaving.");
			}
			Interlocked.Decrement(ref _gameSaveBlocks);
		}

		private void OnGameRootPushed(object sender, EventArgs args)
		{
			LastSaveTime = App.Clock.Time;
		}

		private readonly GameRoot _game;

		private int _gameSaveBlocks;

		/// <summary>
		/// Written at the start of each save by SaveTo(Stream, ...).
		/// </summary>
		public static readonly char[] SAVE_FILE_HEADER = new[] { 'C', 'O', 'S', 'M', 'O', 'S', 'A', 'V', 'E' };
		public static readonly char[] SAVE_FILE_HEADER_OLD = new[] { 'C', 'O', 'S', 'M', 'O', 'G', 'A', 'M', 'E' };
		private static readonly IntVector2 THUMBNAIL_SIZE = new(160, 90);

		/// <summary>
		/// With Explicit set, only fields marked Serialize are written. Optional lets any of them
		/// be absent when read.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		public class SaveHeaderInfo
		{
			[Serialize(Optional = true)]
			public string Mode;

			[Serialize(Alias = "Thumbnail", Optional = true)]
			public byte[] ThumbnailData;

			[Serialize(Optional = true)]
			public int? Credits;

			[Serialize(Optional = true)]
			public int? Fame;

			[Serialize(Optional = true)]
			public Range<int>? Tier;

			[Serialize(Optional = true)]
			public List<ModData> Mods;
		}

		public Halfling.IO.AbsolutePath LastSaveFile { get; private set; }

		public int GameSaveBlocks => _gameSaveBlocks;

		public bool IsSavingAsync { get; private set; }

		public event EventHandler<EventArgs> LastSaveTimeChanged;

		public Time LastSaveTime
		{
			get => p_lastSaveTime;
			// LastSaveTimeChanged fires only when the value actually changes.
			private set
			{
				if (value == p_lastSaveTime)
				{
					return;
				}
				p_lastSaveTime = value;
				LastSaveTimeChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public bool IsGameSavingBlocked => _gameSaveBlocks > 0;
		private Time p_lastSaveTime;

		#endregion
	}
}
