using System;
using Halfling;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Platforms;

namespace Garvetix;

/// <summary>
/// The game's folders and files. Data that ships with the game lies under <see cref="DataFolder"/>,
/// next to the executable; what the player makes (saves, ships, mods, screenshots, logs) lies under
/// <see cref="UserFolder"/>, which the platform places. Both are fixed on first use.
/// </summary>
internal static class Paths
{
	/// <summary>
	/// Name of the game's folder inside the platform's user folder.
	/// </summary>
	private const string USER_FOLDER_NAME = "Garvetix";

	private static AbsolutePath? s_dataFolder;
	private static AbsolutePath? s_userFolder;

	#region Data that ships with the game
	/// <summary>
	/// The "Data" folder beside the executable.
	/// </summary>
	public static AbsolutePath DataFolder => s_dataFolder ??= new AbsolutePath(AppContext.BaseDirectory) / "Data";

	public static AbsolutePath RulesFile => DataFolder / "rules.rules";

	/// <summary>
	/// Read before anything else, so the loading screen can show while the rules load.
	/// </summary>
	public static AbsolutePath LoadingScreenFile => DataFolder / "loading_screen.rules";

	public static AbsolutePath CreditsFile => DataFolder / "credits.txt";

	public static AbsolutePath StringsFolder => DataFolder / "strings";

	public static AbsolutePath ShipGeneratorsFolder => DataFolder / "ship_generators";

	/// <summary>
	/// Mods that ship with the game; they are listed beside the player's own mods.
	/// </summary>
	public static AbsolutePath BuiltInModsFolder => new AbsolutePath(AppContext.BaseDirectory) / "Mods";
	#endregion

	#region The player's files
	/// <summary>
	/// The platform's saved-games folder, else its documents folder, else the local application
	/// data folder, with the game's own folder inside.
	/// </summary>
	public static AbsolutePath UserFolder
	{
		get
		{
			if (s_userFolder == null)
			{
				if (!App.Platform.TryGetSpecialFolder(SpecialFolder.SavedGames, out AbsolutePath? folder)
				    && !App.Platform.TryGetSpecialFolder(SpecialFolder.Documents, out folder))
				{
					folder = App.Platform.GetSpecialFolder(SpecialFolder.LocalAppData);
				}
				s_userFolder = folder! / USER_FOLDER_NAME;
			}
			return s_userFolder;
		}
	}

	public static AbsolutePath SavedGamesFolder => UserFolder / "Saves";

	public static AbsolutePath AutoSavesFolder => SavedGamesFolder / "Auto";

	public static AbsolutePath QuickSavesFolder => SavedGamesFolder / "Quick";

	public static AbsolutePath SavedShipsFolder => UserFolder / "Ships";

	/// <summary>
	/// Ships lost with unsaved changes are kept here (see <see cref="Settings.SaveLostShips"/>).
	/// </summary>
	public static AbsolutePath LostShipsFolder => SavedShipsFolder / "Lost";

	public static AbsolutePath UserModsFolder => UserFolder / "Mods";

	public static AbsolutePath ScreenshotsFolder => UserFolder / "Screenshots";

	public static AbsolutePath GifsFolder => ScreenshotsFolder / "Gifs";

	public static AbsolutePath LogsFolder => UserFolder / "Logs";

	public static AbsolutePath MPRecordingsFolder => UserFolder / "Recordings";

	public static AbsolutePath ShaderCacheFolder => UserFolder / "ShaderCache";

	public static AbsolutePath TextureCacheFolder => UserFolder / "TextureCache";
	#endregion

	/// <summary>
	/// Opens <paramref name="url"/> in the system's browser. A failure is logged, and told to the
	/// player in a dialog when <paramref name="showError"/> is set.
	/// </summary>
	public static void OpenUrl(string url, bool showError = true)
	{
		if (url == null)
			throw new ArgumentNullException(nameof(url));

		try
		{
			Util.ShellExecute(url);
		}
		catch (Exception e)
		{
			Logger.Log($"Could not open {url}: {e.Message}");
			if (showError)
				OneButtonDialog.Show(e.Message);
		}
	}
}
