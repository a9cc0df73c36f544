/*
 * Defines integer map render buckets, from Background at -10 up to Names at 20, and turns a bucket
 * number back into its constant's name through reflection.
 */
using System;

namespace Garvetix;

static class MapRenderBuckets
{
    public const int Background = -10;
    public const int BackgroundGrid = -9;
    public const int HexGrid = 0;
    public const int Orbits = 4;
    public const int MapObjects = 5;
    public const int Nodes = 10;
    public const int Names = 20;

    public static string GetBucketName(int bucket)
    {
        foreach (var fieldInfo in typeof(MapRenderBuckets).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
        {
            // Only const fields pass this check. Their raw value is compared with the number asked
            // for.
            if (fieldInfo.IsLiteral && !fieldInfo.IsInitOnly && (int)fieldInfo.GetRawConstantValue()! == bucket)
            {
                return fieldInfo.Name;
            }
        }
        // Any number with no matching constant ends up here, such as 3.
        throw new InvalidOperationException($"Bucket {bucket} does not exist.");
    }
}
