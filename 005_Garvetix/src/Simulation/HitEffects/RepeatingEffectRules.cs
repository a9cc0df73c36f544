/*
 * Runs a set of child hit effects several times. After an initial delay it fires HitEffects and
 * MediaEffects Count times, waits Interval between rounds and scales each round's effect scale.
 * DoEffect clones the hit parameters, reads the count, interval and delay from the clone, and
 * hands off to an async loop that runs on after the call returns. The loop registers a snapshot
 * closure with the sim's resumable-effects manager. ResumeEffect restarts the loop from the saved
 * delay, remaining rounds and world point.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Timing;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Vector2 = System.Numerics.Vector2;


namespace Garvetix.Simulation.HitEffects;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Repeating")]
class RepeatingEffectRules : ResumableHitEffectRules<RepeatingEffectRules.ResumeData>
{
	/// <summary>
	/// Min and Max give the multiplier for the first and last rounds. With a single value, every
	/// round uses Min unchanged.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public Range<BuffableFloat> HitEffectsScaleOverIterations = new BuffableFloat(1f);
	/// <summary>
	/// A number that changes the interpolation value used to scale the effects over each iteration. An exponent of 1 is linear, while higher values give an exponential curve. A value of 0 will eliminate any scaling effect and simply produce the maximum value.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public float HitEffectsScaleOverIterationsExponent = 1f;
	[Serialize]
	[PortableHash]
	public MultiHitEffectRules HitEffects;
	[Serialize(Optional = true)]
	public MultiMediaEffectRules MediaEffects;
	[Serialize]
	[PortableHash]
	public BuffableTime Interval;
	[Serialize]
	[PortableHash]
	public BuffableInt Count;
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableTime InitialDelay;
	/// <summary>
	/// If this is enabled, the RepeatingEffect will do nothing if it has run off the ship.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool RequireHitPart;
	
	public override void DoEffect(HitEffectParams effectParams)
	{
		// This check runs here and again before each round, so the effect neither starts nor goes
		// on once the hit part has no ship.
		if (RequireHitPart) 
		{
			Part? part = effectParams.HitPart;
			Ship? shipOfPart = part?.Ship;

			if (shipOfPart is null)
			{
				return;
			}
		}

		// The loop writes WorldPoint and EffectScale onto this object each round, not onto
		// effectParams.
		HitEffectParams clonedEffectParams = HitEffectParams.AllocClone(effectParams);

		int count = Count.GetValue(clonedEffectParams);
		Time interval = Interval.GetValue(clonedEffectParams);
		Time effectDelay = InitialDelay.GetValue(clonedEffectParams);
		
		DoEffect(clonedEffectParams, effectDelay, interval, count, clonedEffectParams.WorldPoint, clonedEffectParams.EffectScale);
	}

	public override void ResumeEffect(ResumeData data)
	{
		DoEffect(data.EffectParams, data.CurrentDelay, data.Interval, data.RemainingCount, data.WorldPoint, data.BaseEffectScale);
	}
	
	/// <summary>
	/// Fresh hits and resumed saves both use this method. initialDelay is either InitialDelay or
	/// the delay left at save time, and targetCount is the number of rounds still to run. Because
	/// the method is async void, the caller gets control back at the first await. Both using scopes
	/// end only when the loop finishes or breaks, which releases the params and unregisters the
	/// save handle.
	/// </summary>
	private async void DoEffect(HitEffectParams effectParams, Time initialDelay, Time interval, int targetCount, Vector2 worldPoint, float baseEffectScale)
	{
		using IDisposable retainer = effectParams.Retain();
		HitEffectDelay hitEffectDelay = new();
		
		// The value starts at -1 so that a save during the initial delay records targetCount -
		// (-1) - 1 = targetCount rounds left. Example: with 5 rounds, a save while waiting after
		// round 1 records 5 - 1 - 1 = 3.
		int iteration = -1;
		using SimResumableEffectsManager.EffectSaveHandle hitEffectBackup = effectParams.Sim.ResumableEffects.RegisterResumableEffect(this, () =>
		{
			var resumeData = new ResumeData(effectParams)
			{
				CurrentDelay = hitEffectDelay.RemainingDelay,
				Interval = interval,
				RemainingCount = targetCount - iteration - 1,
				WorldPoint = hitEffectDelay.CurrentWorldPoint,
				BaseEffectScale = baseEffectScale
			};

			return resumeData;
		});
		
		// StartDelay returns the world point for the next round and is given the hit ship. The
		// save closure reads this same delay object's RemainingDelay and CurrentWorldPoint.
		worldPoint = await hitEffectDelay.StartDelay(effectParams.Sim, initialDelay, worldPoint, effectParams.HitShip);
		
		for (iteration = 0; iteration < targetCount; iteration++)
		{
			if (RequireHitPart) 
			{
				Part? part = effectParams.HitPart;
				Ship? shipOfPart = part?.Ship;

				if (shipOfPart is null)
				{
					break;
				}
			}

			effectParams.WorldPoint = worldPoint;
			effectParams.EffectScale = CalculateEffectScale(effectParams, baseEffectScale, iteration, targetCount);
			
			HitEffects?.DoEffect(effectParams);
			
			PlayMediaEffects(effectParams);

			// No wait follows the last round, so the loop ends and unregisters right after firing
			// it.
			if (iteration < targetCount - 1)
			{
				worldPoint = await hitEffectDelay.StartDelay(effectParams.Sim, interval, worldPoint, effectParams.HitShip);
			}
		}
	}

	private float CalculateEffectScale(HitEffectParams ep, float baseEffectScale, int currentIteration, int targetIterations)
	{
		if (!HitEffectsScaleOverIterations.IsRanged)
		{
			return baseEffectScale * HitEffectsScaleOverIterations.Min.GetValue(ep);
		}

		// Divides by targetIterations - 1; a single round uses the full norm. Example: 5 rounds and
		// exponent 2 give round 2 a norm of (2/4)^2 = 0.25.
		float norm = Mathx.Pow(targetIterations > 1 ? (float)currentIteration / (targetIterations - 1) : 1f, HitEffectsScaleOverIterationsExponent);
		// Example: base scale 1, Min 0.5, Max 1.5 and norm 0.25 give 1 × (0.5 + 0.25 × 1.0) =
		// 0.75.
		return baseEffectScale * Mathx.Lerp(HitEffectsScaleOverIterations.Min.GetValue(ep), HitEffectsScaleOverIterations.Max.GetValue(ep), norm);
	}
	
	private void PlayMediaEffects(HitEffectParams effectParams)
	{
		if (MediaEffects == null)
		{
			return;
		}
		
		MultiMediaEffectNode media = MultiMediaEffectNode.Alloc(MediaEffects, effectParams.Sim, effectParams.WorldPoint, effectParams.WorldDirection, 1, false);
		media.Parameters.AddBuffs(effectParams.Buffs);
		// Media take the hit ship body's velocity at the hit point, or zero when there is no ship
		// or body. Their intensity follows the round's scaled EffectScale.
		Vector2 tempFrame = effectParams.HitShip?.Physics.Body?.GetLinearVelocityFromWorldPoint(effectParams.WorldPoint) ?? Vector2.Zero;
		media.Parameters.FrameOfReference = tempFrame;
		media.Parameters.WorldVelocity = media.Parameters.FrameOfReference;
		media.Parameters.Intensity = effectParams.EffectScale;
		media.Parameters.HitShip = effectParams.HitShip;
		media.Parameters.HitPart = effectParams.HitPart;
		media.Parameters.HitShield = effectParams.HitShield;
		media.Parameters.HitBullet = effectParams.HitBullet;
		media.Parameters.HitCrew = effectParams.HitCrew;
		media.Parameters.SourceShip = effectParams.SourceShip;
		media.Parameters.TargetShip = effectParams.TargetShip;
		media.Parameters.SourceBullet = effectParams.SourceBullet;
		media.PlayOneShot();
	}
    
    [SerialDerivedType(TypeName = "RepeatingEffectResumeData")]
    public class ResumeData : EffectResumeData
    {
        /// <summary>
        /// This is the number of rounds left at save time. On resume it becomes targetCount, and
        /// CurrentDelay becomes the first wait.
        /// </summary>
        public int RemainingCount;
        public Time Interval;
        public Time CurrentDelay;
        public Vector2 WorldPoint;
        public float BaseEffectScale;
        
        public ResumeData(HitEffectParams effectParams) : base(effectParams)
        {
        }
    }
}
