using Halfling.Serialization;

namespace Garvetix.Modes.Pvp;

/// <summary>
/// A ruleset the player saved under a name of their own; kept in the settings file by ruleset
/// group (Settings.CustomRulesets).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class CustomRuleset : Ruleset
{
	[Serialize]
	public string Name { get; private set; }

	public CustomRuleset(string name)
	{
		Name = name;
	}

	/// <summary>
	/// For reading from the settings file.
	/// </summary>
	private CustomRuleset()
	{
	}
}
