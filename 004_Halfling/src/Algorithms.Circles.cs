using System;
using Halfling.Geometry;
using Halfling.Random;

namespace Halfling;

public static partial class Algorithms {
    private const int SeparateCirclesMaxIterations = 100;

    /// <summary>
    /// Moves circles apart until none overlap (or an iteration limit is hit). Circles
    /// 0 .. movableCount-1 may move; the next <paramref name="fixedCount"/> circles stay put and
    /// only push. Overlapping movable circles each move half the overlap; a movable circle
    /// overlapping a fixed one moves all of it. Circles count as overlapping when closer than their
    /// radii plus <paramref name="buffer"/>. Circles with the same center separate in a random
    /// direction from <paramref name="rand"/>. Each movable circle's final center is passed to
    /// <paramref name="setCenter"/>.
    /// </summary>
    public static void SeparateCircles(Rand rand, int movableCount, int fixedCount, Func<int, Circle> getCircle,
        Action<int, Vector2> setCenter, float buffer = 0f) {
        SeparateCircles(rand, movableCount, fixedCount, getCircle, setCenter, null, buffer);
    }

    /// <summary>
    /// <see cref="SeparateCircles(Rand, int, int, Func{int, Circle}, Action{int, Vector2}, float)"/>
    /// with every circle movable. Circles with the same center separate along the line from
    /// <paramref name="getSeparationOrigin"/>(i, j) to that center, or randomly when that gives no
    /// direction either.
    /// </summary>
    public static void SeparateCircles(Rand rand, int count, Func<int, Circle> getCircle, Action<int, Vector2> setCenter,
        Func<int, int, Vector2> getSeparationOrigin, float buffer = 0f) {
        SeparateCircles(rand, count, 0, getCircle, setCenter, getSeparationOrigin, buffer);
    }

    private static void SeparateCircles(Rand rand, int movableCount, int fixedCount, Func<int, Circle> getCircle,
        Action<int, Vector2> setCenter, Func<int, int, Vector2>? getSeparationOrigin, float buffer) {
        if (rand == null)
            throw new ArgumentNullException(nameof(rand));
        if (getCircle == null)
            throw new ArgumentNullException(nameof(getCircle));
        if (setCenter == null)
            throw new ArgumentNullException(nameof(setCenter));
        if (movableCount < 0)
            throw new ArgumentOutOfRangeException(nameof(movableCount));
        if (fixedCount < 0)
            throw new ArgumentOutOfRangeException(nameof(fixedCount));

        int total = movableCount + fixedCount;
        var circles = new Circle[total];
        for (int i = 0; i < total; i++)
            circles[i] = getCircle(i);

        for (int iteration = 0; iteration < SeparateCirclesMaxIterations; iteration++) {
            bool anyOverlap = false;
            for (int i = 0; i < movableCount; i++) {
                for (int j = 0; j < total; j++) {
                    if (j == i || (j < movableCount && j < i))
                        continue;

                    Vector2 offset = circles[i].Center - circles[j].Center;
                    float distance = offset.Length;
                    float minDistance = circles[i].Radius + circles[j].Radius + buffer;
                    if (distance >= minDistance)
                        continue;

                    anyOverlap = true;
                    Vector2 direction;
                    if (distance > 1e-6f) {
                        direction = offset * (1f / distance);
                    } else {
                        Vector2 fromOrigin = getSeparationOrigin == null
                            ? Vector2.Zero
                            : circles[i].Center - getSeparationOrigin(i, j);
                        float fromOriginLength = fromOrigin.Length;
                        direction = fromOriginLength > 1e-6f
                            ? fromOrigin * (1f / fromOriginLength)
                            : Vector2.FromAngle(rand.Single() * Mathx.TwoPi);
                    }

                    float push = minDistance - distance;
                    if (j < movableCount) {
                        circles[i].Center += direction * (push * 0.5f);
                        circles[j].Center -= direction * (push * 0.5f);
                    } else {
                        circles[i].Center += direction * push;
                    }
                }
            }

            if (!anyOverlap)
                break;
        }

        for (int i = 0; i < movableCount; i++)
            setCenter(i, circles[i].Center);
    }
}
