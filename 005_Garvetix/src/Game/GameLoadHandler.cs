/*
 * Reads saved games from disk or streams into a `GameRoot`. A file path is opened and handed to
 * the stream overload. That overload checks for the current or old header and gzip-decompresses
 * the rest into an `OBNode`. The node overload upgrades and deserializes it. `TryLoad` and
 * `TryLoadAsync` wrap this chain, log failures and return null. `GetHeaderInfo` reads only the
 * header fields for listing saves.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Halfling;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectBits;
using Halfling.Serialization;


namespace Garvetix.Game
{
	class GameLoadHandler
	{
		private readonly GameRoot _game;
		public static AbsolutePath LastLoadedFile { get; private set; } = null;

		public GameLoadHandler(GameRoot game)
		{
			_game = game;
		}

		public void QuickLoad()
		{
			// Does nothing when no save file has been recorded.
			if (!String.IsNullOrEmpty(_game.LastSaveFile))
				_game.NetManager.LoadGame(_game.LastSaveFile);
		}

		public static GameRoot Load(string filepath, NetManagerFactory netManager, bool paused = false)
		{
			using (DataStack.PushStackFrame(new AbsolutePath(filepath)))
			{
				var filename = Path.GetFileNameWithoutExtension(filepath);
				using (var stream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
				{
					// Set before reading, so it names the file even when the load below throws.
					LastLoadedFile = new AbsolutePath(filepath);
					var game = Load(stream, netManager, paused);
					Logger.Log($"Loaded game named '{filename}'.");
					return game;
				}
			}
		}

		public static GameRoot Load(Stream stream, NetManagerFactory netManager, bool paused = false)
		{
			var header = GameSaveHandler.SAVE_FILE_HEADER;
			if (stream.CheckHeader(header))
			{
				var node = new OBNode(stream);
			}
			else if (!stream.CheckHeader(GameSaveHandler.SAVE_FILE_HEADER_OLD))
				throw new IncompatibleSavedGameVersionException();

			using (var memStream = stream.DecompressGzip())
			{
				var node = new OBNode(memStream);
				var game = Load(node, netManager, paused);
				return game;
			}
		}

		public static GameSaveHandler.SaveHeaderInfo GetHeaderInfo(string filepath)
		{
			// On a missing file, a wrong header or any read error, this default-constructed object
			// is returned unchanged.
			var headerInfo = new GameSaveHandler.SaveHeaderInfo();
			try
			{
				using (var stream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
				{
					if (stream.CheckHeader(GameSaveHandler.SAVE_FILE_HEADER))
					{
						var node = new OBNode(stream);
						App.ObjectBitsSerializer.ReadContent(node, headerInfo);
						// Fills these from named paths only when the content read left them null.
						headerInfo.Mode ??= App.ObjectBitsSerializer.ReadOptionalFromPath<string>(node, "Mode");
						headerInfo.ThumbnailData ??= App.ObjectBitsSerializer.ReadOptionalFromPath<byte[]>(node, "Thumbnail");
					}
				}
			}
			catch { }

			return headerInfo;
		}

		public static GameRoot Load(OBNode node, NetManagerFactory netManager, bool paused = false)
		{
			if (netManager == null)
				throw new ArgumentNullException(nameof(netManager));

			// The node is upgraded in place before deserialization.
			SavedGameUpgrader.Upgrade(node);

			using var state = SerialState.BeginOperation();
			// The net manager is attached to the current serial operation so `GameRoot`
			// deserialization can reach it; `state` ends the operation when this method returns.
			SerialState.CurrentOperation.SetCustomObject(netManager);
			var game = App.ObjectBitsSerializer.Read<GameRoot>(node);
			if (paused)
			{
				// The pause is forced in three places: the sim flag, the clock's paused state and
				// a zero time scale.
				game.Sim.IsPaused = new MPValue<bool>(true);
				game.Sim.Clock.Paused = true;
				game.Sim.Clock.ScaleFactor = 0f;
			}

			return game;
		}

		public static GameRoot TryLoad(string filepath, NetManagerFactory netManager, bool showErrorDialog, bool paused = false)
		{
			GameRoot ret = null;

			try
			{
				ret = Load(filepath, netManager, paused);
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
				if (showErrorDialog)
					OneButtonDialog.Show(Strings.FormatText("Misc/LoadGameError", e.GetBaseException().Message.EscapeForXml()));
			}

			return ret;
		}

		public static async Task<GameRoot> TryLoadAsync(string filepath, NetManagerFactory netManager, bool showLoadingDialog, bool showErrorDialog, bool paused = false)
		{
			ZeroButtonDialog zbd = null;
			System.Threading.Tasks.Task zbdTask = null;
			if (showLoadingDialog)
			{
				zbd = new ZeroButtonDialog(Strings.GetText("LoadSaveGame/Loading"));
				zbdTask = App.Director.PushState(zbd);
				// The loading dialog gets 0.3 s to appear before the load starts.
				await App.Clock.UntilElapsed(0.3f);
			}

			GameRoot ret = null;
			string error = null;

			try
			{
				// Loading runs on a worker thread; the game is then bound to the thread resuming
				// after the await.
				ret = await Task.Run(() => Load(filepath, netManager, paused));
				ret.SetMainThread(System.Threading.Thread.CurrentThread);
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
				if (showErrorDialog)
					error = Strings.FormatText("Misc/LoadGameError", e.GetBaseException().Message.EscapeForXml());
			}

			if (zbd != null)
			{
				App.Director.PopState(zbd);
				await zbdTask;
			}

			// Any error dialog is shown only after the loading dialog has been popped.
			if (error != null)
				await OneButtonDialog.Show(error);

			return ret;
		}
	}
}
