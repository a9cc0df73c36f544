/*
 * A circle of sight contributed by a source object (a ship or anything else). Its Alpha fades in
 * after AppearTime and fades out after DisappearTime, each over the rules'
 * SightCircleFadeDuration. Circles sort by their Circle's own comparison.
 */
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Timing;

namespace Garvetix.Simulation;

class SightCircle : IComparable<SightCircle>
{
    public Circle Circle { get; set; }
    public Vector2 PrevCenter { get; set; }
    public float TweenedRadius { get; set; }
    public int? SeesHiddenIndex { get; set; }

    /// <summary>
    /// When this circle should start being removed.
    /// </summary>
    public Time DisappearTime { get; set; } = Time.MaxValue;

    public object Source { get; }

    public Ship? Ship => Source as Ship;

    public Time AppearTime { get; }

    /// <summary>
    /// For example, with a 1 s fade, AppearTime 10 s and DisappearTime 20 s, at 10.5 s a is 0.5 and
    /// 1 − b is above 1, so Alpha is 0.5. At 20.25 s, b is 0.25, so Alpha is 0.75.
    /// </summary>
    public float Alpha
    {
        get
        {
            float a = Mathx.InverseLerp(AppearTime, AppearTime + GameApp.Rules.Simulation.SightCircleFadeDuration, App.Clock.Time);
            float b = Mathx.InverseLerp(DisappearTime, DisappearTime + GameApp.Rules.Simulation.SightCircleFadeDuration, App.Clock.Time);
            return Mathx.Min(a, 1 - b);
        }
    }

    public SightCircle(Circle circle, int? seesHiddenIndex, object source, Time appearTime)
    {
        Circle = circle;
        // The previous center and tweened radius start at the given circle's own values, so
        // initially they match the current circle.
        PrevCenter = circle.Center;
        TweenedRadius = circle.Radius;
        SeesHiddenIndex = seesHiddenIndex;
        Source = source;
        AppearTime = appearTime;
    }

    public int CompareTo(SightCircle? other)
    {
        // A null other counts as smaller, so null sorts before any circle.
        if (other is null)
            return 1;

        // Both circles are copied into locals because Circle.CompareTo takes a ref, and a property
        // cannot be passed by ref.
        Circle circle = Circle;
        Circle otherCircle = other.Circle;
        return circle.CompareTo(ref otherCircle);
    }
}
