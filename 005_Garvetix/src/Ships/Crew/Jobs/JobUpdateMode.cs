namespace Garvetix.Ships.Crew.Jobs
{
    /// <summary>
    /// What to do with a resource transfer job that a parallel search found: the searches only
    /// record their results, and the ship's job list is changed afterwards on one thread.
    /// </summary>
    internal enum JobUpdateMode
    {
        /// <summary>
        /// Add the new job to the ship's jobs.
        /// </summary>
        Add,

        /// <summary>
        /// Remove the job from the ship's jobs.
        /// </summary>
        Remove,

        /// <summary>
        /// Set the job's requested resources and distance.
        /// </summary>
        Update,
    }
}
