/*
 * Serialized GUI settings for the career missions display. They cover icons, nullable sound
 * effects, color animation tracks, timings for the reward sequence after a completed mission, the
 * tracking cap, and map icons with offsets for tracked and untracked missions.
 */
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Career.Missions;

[ReflectiveSerialization(Explicit = true)]
internal class MissionsGuiRules
{
	[Serialize]
	public ISprite LogIcon;

	[Serialize]
	public ISprite ReputationIcon;

	[Serialize]
	public ISprite TrackedIcon;

	[Serialize]
	public ISprite UntrackedIcon;

	[Serialize]
	public ISoundEffect? NewMissionSound;

	[Serialize]
	public ISoundEffect? MissionCompletedSound;

	[Serialize]
	public ISoundEffect? MissionFailedSound;

	[Serialize]
	public ISoundEffect? FameLevelUpSound;

	[Serialize]
	public ISoundEffect? ReputationLevelUpSound;

	[Serialize]
	public ISoundEffect? ReputationLevelDownSound;

	/// <summary>
	/// Each color animation is an optional array of (Time, Color) pairs; the completed animation
	/// has separate In and Out tracks for the panel, the name and the rewards.
	/// </summary>
	[Serialize]
	public (Time Time, Color Color)[]? NewMissionColorAnim;

	[Serialize]
	public (Time Time, Color Color)[]? NewMissionNameColorAnim;

	[Serialize]
	public (Time Time, Color Color)[]? MissionCompletedColorAnimIn;

	[Serialize]
	public (Time Time, Color Color)[]? MissionCompletedNameColorAnimIn;

	/// <summary>
	/// Reward timings for the completed-mission animation: a delay before the first reward, a delay
	/// for each further reward, a tick duration, and a pause after the last reward.
	/// </summary>
	[Serialize]
	public Time MissionCompletedFirstRewardAnimDelayIn;

	[Serialize]
	public Time MissionCompletedAdditionalRewardAnimDelayIn;

	[Serialize]
	public (Time Time, Color Color)[]? MissionCompletedRewardColorAnimIn;

	[Serialize]
	public Time MissionCompletedRewardTickDuration;

	[Serialize]
	public Time MissionCompletedDelayAfterLastReward;

	[Serialize]
	public (Time Time, Color Color)[]? MissionCompletedColorAnimOut;

	[Serialize]
	public (Time Time, Color Color)[]? MissionCompletedNameColorAnimOut;

	/// <summary>
	/// The Out phase has its own reward delays, separate from the In values above.
	/// </summary>
	[Serialize]
	public Time MissionCompletedFirstRewardAnimDelayOut;

	[Serialize]
	public Time MissionCompletedAdditionalRewardAnimDelayOut;

	[Serialize]
	public (Time Time, Color Color)[]? MissionCompletedRewardColorAnimOut;

	[Serialize]
	public (Time Time, Color Color)[]? MissionFailedColorAnim;

	[Serialize]
	public (Time Time, Color Color)[]? MissionFailedNameColorAnim;

	[Serialize]
	public (Time Time, Color Color)[]? FameLevelUpColorAnim;

	[Serialize]
	public (Time Time, Color Color)[]? FameLevelUpNameColorAnim;

	[Serialize]
	public (Time Time, Color Color)[]? ReputationLevelUpColorAnim;

	[Serialize]
	public (Time Time, Color Color)[]? ReputationLevelUpNameColorAnim;

	[Serialize]
	public (Time Time, Color Color)[]? ReputationLevelDownColorAnim;

	[Serialize]
	public (Time Time, Color Color)[]? ReputationLevelDownNameColorAnim;

	/// <summary>
	/// MissionManager.AddMission checks this cap only when auto-tracking a new mission;
	/// TrackMission and loading a save do not enforce it.
	/// </summary>
	[Serialize]
	public int MaxTrackedMissions;

	/// <summary>
	/// Each map icon is paired with the offset field that follows it, with separate tracked and
	/// untracked variants for landmarks, POIs and nodes.
	/// </summary>
	[Serialize]
	public ISprite TrackedMissionLandmarkIcon;

	[Serialize]
	public Vector2 TrackedMissionLandmarkIconOffset;

	[Serialize]
	public ISprite TrackedMissionPOIIcon;

	[Serialize]
	public Vector2 TrackedMissionPOIIconOffset;

	[Serialize]
	public ISprite TrackedMissionNodeIcon;

	[Serialize]
	public Vector2 TrackedMissionNodeIconOffset;

	[Serialize]
	public ISprite UntrackedMissionLandmarkIcon;

	[Serialize]
	public Vector2 UntrackedMissionLandmarkIconOffset;

	[Serialize]
	public ISprite UntrackedMissionPOIIcon;

	[Serialize]
	public Vector2 UntrackedMissionPOIIconOffset;

	[Serialize]
	public ISprite UntrackedMissionNodeIcon;

	[Serialize]
	public Vector2 UntrackedMissionNodeIconOffset;
}
