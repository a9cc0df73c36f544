/*
 * Three bullet render buckets with the explicit int values 0, 1 and 2.
 */
namespace Garvetix.Bullets.Graphics;

internal enum BulletRenderBucket : int
{
	Lower = 0, Middle = 1, Upper = 2
}
