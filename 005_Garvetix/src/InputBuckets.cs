using System;

namespace Garvetix;

/// <summary>
/// Game objects are sorted into input buckets based on the inputs they contain.
/// Rendering happens in reverse order (top to bottom). Input objects can override that
/// and set a higher bucket (lower input priority), which effectively gives them priority.
/// The input system uses that to find out which object is clicked or otherwise receives input.
/// <br/>
/// Buckets have to stay fixed because they are serialized with the game objects
/// (which in turn are used to remember which ship to open a conflict for).
/// </summary>
static class InputBuckets
{
	public const int ViewController            = 1;
	public const int ScreenShakeController     = 2;

	/// <summary>
	/// Finds the name of the constant holding this value, for readable output. A value no constant
	/// has throws InvalidOperationException.
	/// </summary>
	public static string GetBucketName(int bucket)
	{
		foreach (var fieldInfo in typeof(InputBuckets).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
		{
			// IsLiteral without IsInitOnly matches const fields only, not static readonly ones.
			if (fieldInfo.IsLiteral && !fieldInfo.IsInitOnly && (int)fieldInfo.GetRawConstantValue()! == bucket)
			{
				return fieldInfo.Name;
			}
		}
		throw new InvalidOperationException($"Bucket {bucket} does not exist.");
	}
}
