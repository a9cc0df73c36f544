using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Halfling.Performance;
using Halfling.Scene2D;
using Halfling.Timing;
using System;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// Subclasses hide Rules with a typed `new` property.
/// </summary>
abstract class MediaEffect : SceneComponent
{
	public new MediaEffectRules Rules { get; }
	/// <summary>
	/// Valid only once Node is set to a MultiMediaEffectNode. Otherwise the cast throws.
	/// </summary>
	public MediaEffectParams Parameters => ((MultiMediaEffectNode)Node).Parameters;

	public event EventHandler<EventArgs> Finished;
	/// <summary>
	/// Null when the root is not a SimRoot. Game then throws.
	/// </summary>
	public SimRoot Sim => RootNode as SimRoot;
	public Garvetix.Game.GameRoot Game => Sim.Game;

	protected MediaEffect(MediaEffectRules rules)
	{
		if (rules == null) throw new ArgumentNullException("rules");

		Rules = rules;
	}

	public override string ToString() => GetType().Name;

	public abstract bool PlayOneShot(bool suppressDelay = false);
	public abstract void PlayContinuous();
	public abstract void EndContinuous(bool immediate);

	/// <summary>
	/// True means the play was deferred, and the caller should return without starting.
	/// </summary>
	protected bool ConfigureOneShotDelay(Time delay, bool suppressDelay)
	{
		if (!suppressDelay && delay > 0)
		{
			DelayOneShot(delay);
			return true;
		}
		return false;
	}

	/// <summary>
	/// async void, so exceptions never reach the caller. If the delayed play declines, Finished is
	/// still raised so listeners are not left waiting.
	/// </summary>
	async void DelayOneShot(Time delay)
	{
		await RootNode.Clock.UntilElapsed(delay);
		if (!PlayOneShot(true))
		{
			OnFinished();
		}
	}

	protected virtual void OnFinished()
	{
		Finished?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The table's factor for how far the effect is from the middle of the view, measured in the
	/// view's own units (the world distance over the camera's scale), so that it depends on how
	/// far off screen the effect is, not on the zoom. With <paramref name="useCustomShapeForDistance"/>
	/// the distance runs to the nearest point of the effect's custom shape (a beam), when it has
	/// one. With <paramref name="checkSight"/> an effect out of the local player's sight gives 0.
	/// </summary>
	protected float GetViewScaledDistanceFactor(FloatLookupTable distToFactor, bool useCustomShapeForDistance, bool checkSight)
	{
		var sim = Sim;
		Halfling.Geometry.Vector2 viewCenter = sim.Camera.WorldLocation;
		Halfling.Geometry.Vector2 loc = useCustomShapeForDistance && Parameters.CustomShape != null
			? Parameters.CustomShape.FindClosestPoint(viewCenter)
			: Node.WorldLocation;

		if (checkSight && !sim.Ships.LocalPlayerSightCirclesContains(loc))
			return 0f;

		float distance = viewCenter.DistanceTo(loc) / sim.Camera.UniformScale;
		return distToFactor.Lookup(distance);
	}

	protected float GetZoomFactor(FloatLookupTable distToFactor)
	{
		// Camera scale stands in for distance here.
		float distanceFromCamera = Sim.Camera.UniformScale;
		return distToFactor.Lookup(distanceFromCamera);
	}
}

class MediaEffectParams
{
	float p_intensity;

	public event EventHandler<EventArgs> IntensityChanged;
	public float Intensity
	{
		get => p_intensity;
		set
		{
			// Setting the same value raises no event.
			if (!value.Equals(p_intensity))
			{
				p_intensity = value;
				IntensityChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
	public Halfling.Geometry.Vector2 WorldVelocity { get; set; }
	public Halfling.Geometry.Vector2 FrameOfReference { get; set; }
	public Halfling.Geometry.Vector2? SourceLocation { get; set; }
	public Ship SourceShip { get; set; }
	public Garvetix.Bullets.Bullet SourceBullet { get; set; }
	public Ship TargetShip { get; set; }
	public Ship HitShip { get; set; }
	public Garvetix.Ships.Parts.Part HitPart { get; set; }
	public Garvetix.Ships.Parts.Defenses.ArcShield HitShield { get; set; }
	public Garvetix.Bullets.Targeting.BulletTargetable HitBullet { get; set; }
	public Garvetix.Crew.SpaceCrew HitCrew { get; set; }
	/// <summary>
	/// The surface normal where the effect's hit landed; null when it is not known.
	/// </summary>
	public Halfling.Geometry.Vector2? HitNormal { get; set; }
	/// <summary>
	/// A colour the effect takes from its source (a part under construction, say); white by
	/// default.
	/// </summary>
	public Halfling.Graphics.Color Color { get; set; }
	public float RoofOpacity { get; set; }
	public bool IsPenetrating { get; set; }
	public float BeamLength { get; set; }
	public ICustomEffectShape CustomShape { get; set; }

	public System.Collections.Generic.Dictionary<BuffType, float> Buffs { get; } = new();

	public MediaEffectParams()
	{
		ResetToDefault();
	}

	public void AddBuffs(System.Collections.Generic.IDictionary<BuffType, float> buffs)
	{
		if (buffs != null)
		{
			foreach (var pair in buffs)
			{
				// Dictionary.Add throws on a duplicate key, so a buff already present cannot be
				// added again.
				Buffs.Add(pair.Key, pair.Value);
			}
		}
	}

	public void ResetToDefault()
	{
		// Subscribers are cleared first, so the Intensity reset below notifies no one.
		IntensityChanged = null;
		Intensity = 1;
		WorldVelocity = default;
		FrameOfReference = default;
		SourceLocation = default;
		SourceShip = default;
		SourceBullet = default;
		TargetShip = default;
		HitShip = default;
		HitPart = default;
		HitShield = default;
		HitBullet = default;
		HitCrew = default;
		HitNormal = default;
		Color = Halfling.Graphics.Color.White;
		RoofOpacity = 0f;
		IsPenetrating = false;
		BeamLength = 0;
		CustomShape = null;
		Buffs.Clear();
	}
}
