namespace Halfling.Platforms;

/// <summary>
/// Folders whose place the operating system decides (see <see cref="Platform.TryGetSpecialFolder"/>).
/// </summary>
public enum SpecialFolder
{
	User,
	Desktop,
	Documents,
	Downloads,
	Music,
	Pictures,
	ProgramFiles,
	LocalAppData,
	RoamingAppData,
	SavedGames,
	Temp,
	/// <summary>The same as <see cref="RoamingAppData"/>.</summary>
	AppData = RoamingAppData,
}
