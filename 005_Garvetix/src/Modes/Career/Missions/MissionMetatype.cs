/*
 * Serialized description of a mission type: localization keys, a category ID, and flags the
 * manager reads when a mission is added or completed.
 */
using System.Linq;
using Garvetix.Data;
using Garvetix.Localization;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Missions;

[ReflectiveSerialization(Explicit = true)]
internal class MissionMetatype
{
	[Serialize]
	public string NameKey;

	[Serialize(Optional = true)]
	public string? DescriptionKey;

	[Serialize]
	public ID<MissionCategory> CategoryID;

	[Serialize(Optional = true)]
	public KeyString OverrideMissionCompletedKey;

	[Serialize(Optional = true)]
	public bool KeepInLog;

	[Serialize(Optional = true)]
	public bool AutoTrack = true;

	/// <summary>
	/// Looks the category up by ID on every access; LINQ First throws if no category has that ID.
	/// </summary>
	public MissionCategory Category => GameApp.Rules.CareerMode.MissionCategories.First((MissionCategory c) => c.ID == CategoryID);
}
