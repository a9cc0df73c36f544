namespace Garvetix.Modes.Career.Missions
{
    /// <summary>
    /// The result of a mission; InProgress is the default value. Unknown, Incomplete and Active are
    /// other names of InProgress that objectives use.
    /// </summary>
    internal enum CompletionState
    {
        InProgress,
        Completed,
        Failed,
        Unknown = InProgress,
        Incomplete = InProgress,
        Active = InProgress,
    }

    internal enum MissionAssociation
    {
        None,
        Untracked,
        Tracked
    }
}
