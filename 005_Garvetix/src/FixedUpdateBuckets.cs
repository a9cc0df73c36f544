namespace Garvetix;

/// <summary>
/// The buckets of the sim's fixed updates (one per tick), so that every tick's work happens in
/// the same order on every peer: the ships' path contiguity first, then the weapons (their
/// firing, their targeting, the beams they emit), the space crew and their lookup tree, and the
/// stasis records last, once everything has moved.
/// </summary>
static class FixedUpdateBuckets
{
	/// <summary>The order within a bucket is not defined, and should not be relied on by anyone!</summary>

	public const int PathContiguityManager = -14;

	public const int BeginWeaponManager    = 5;
	public const int WeaponManager         = 6;
	public const int EmitBeams             = 8;

	public const int Crew                  = 13;
	public const int CrewTree              = 14;

	public const int StasisUpdates         = 20;

	/// <summary>
	/// The name of <paramref name="bucket"/>, for the integrity hash's reports; empty for a bucket
	/// this class does not name (many components use plain numbers).
	/// </summary>
	public static string GetBucketName(int bucket)
	{
		foreach (var fieldInfo in typeof(FixedUpdateBuckets).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
		{
			if (fieldInfo.IsLiteral && !fieldInfo.IsInitOnly && (int)fieldInfo.GetRawConstantValue()! == bucket)
			{
				return fieldInfo.Name;
			}
		}
		return string.Empty;
	}
}
