using Halfling.Timing;

namespace Halfling.Graphics;

/// <summary>
/// A sprite whose image changes over time. Its own sprite members describe the first frame; the
/// animation keeps no clock of its own, so one animation can be shown by many drawers at once.
/// </summary>
public interface IAnimatedSprite : ISprite
{
	/// <summary>
	/// The frame shown once the animation has run for <paramref name="time"/>.
	/// </summary>
	ISprite GetFrame(Time time);
}
