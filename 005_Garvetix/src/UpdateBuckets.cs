using System;

namespace Garvetix;

/// <summary>
/// There are a lot of components that need to get updated each frame.
/// They are grouped into these buckets, so that everything happens in the
/// correct order.
/// </summary>
static class UpdateBuckets
{
	//Don't change numeric values! They are used for save games

	/// <summary>The order within a bucket is not defined, and should not be relied on by anyone!</summary>

	public const int BlueprintContiguity       = 0;
	public const int BlueprintPartsAndDoors    = 1;

	public const int PartComponents            = 2;

	public const int UploadCrewQuads           = 3;

	//Particles:
	public const int EffectAnchor              = 4;
	public const int Effects                   = 5;
	public const int ParticleUpdate            = 6;
	public const int ParticleEmit              = 7;
	public const int BulletSprites             = 8;

	public const int ScreenShakeController     = 9;

	public const int CullSelectedShips         = 10;
	public const int ViewController            = 11;

	/// <summary>
	/// Maps a bucket number back to its constant's name through reflection. A number with no
	/// constant throws InvalidOperationException. If two constants shared a value, whichever field
	/// reflection lists first would be returned.
	/// </summary>
	public static string GetBucketName(int bucket)
	{
		foreach (var fieldInfo in typeof(UpdateBuckets).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
		{
			if (fieldInfo.IsLiteral && !fieldInfo.IsInitOnly && (int)fieldInfo.GetRawConstantValue()! == bucket)
			{
				return fieldInfo.Name;
			}
		}
		throw new InvalidOperationException($"Bucket {bucket} does not exist.");
	}
}
