using System;
using Garvetix.Generators.Planets;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Backgrounds;

/// <summary>
/// A generated planet drawn in a background (see <see cref="BackgroundRenderer.AddBackgroundObject"/>).
/// The planet lies at its info's location less <c>origin</c> (the galaxy map location of the
/// node whose sim shows it, so the planets of a node lie around it), and turns with
/// <c>clock</c>.
/// </summary>
internal class BackgroundPlanetObject : IDisposable
{
	private readonly Clock _clock;
	private Planet? _planet;

	public BackgroundPlanetObjectInfo Info { get; }

	/// <summary>
	/// Where the planet is drawn, in the background's frame.
	/// </summary>
	public Rect Rect { get; }

	public BackgroundPlanetObject(Clock clock, Vector2 origin, BackgroundPlanetObjectInfo info)
	{
		_clock = clock ?? throw new ArgumentNullException(nameof(clock));
		Info = info ?? throw new ArgumentNullException(nameof(info));

		_planet = new Planet(info.Style, GameApp.Rules.GalaxyMap.PlanetPixelSize, info.GenerationID, extraRot: info.Rotation);
		Rect = Rect.CenteredOn(info.Location - origin, info.Scale, info.Scale);
	}

	/// <summary>
	/// Draws the planet, tinted by <paramref name="colorScale"/>; it turns only while the settings
	/// animate backgrounds.
	/// </summary>
	public void Draw(Color colorScale)
	{
		_planet?.Draw(Rect, Info.LightNormal, Settings.AnimateBackgrounds ? _clock.Time : Time.Zero, colorScale);
	}

	public void Dispose()
	{
		_planet?.Dispose();
		_planet = null;
	}
}
