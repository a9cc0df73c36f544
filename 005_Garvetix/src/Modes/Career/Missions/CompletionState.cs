namespace Garvetix.Modes.Career.Missions
{
    /// <summary>
    /// The result of a mission; InProgress is the default value.
    /// </summary>
    internal enum CompletionState
    {
        InProgress,
        Completed,
        Failed
    }

    internal enum MissionAssociation
    {
        None,
        Untracked,
        Tracked
    }
}
