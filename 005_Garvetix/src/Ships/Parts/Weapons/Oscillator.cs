/*
 * Swings a part's rotation back and forth. It feeds the time since a stored start through a
 * mirrored wave of the rules' interval, scales the result by the rules' angle and subtracts it
 * from the base rule rotation. While operational, it invalidates the rotation every frame or every
 * fixed tick depending on Interpolate, and Interpolate also picks clock time or logical time.
 */
using System.Runtime.CompilerServices;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

#region Implementation

internal class Oscillator : OperationalChainablePartComponent
{
	private const int UpdatePriority = 6;
	private const int FixedUpdatePriority = -22;

    public OscillatorRules Rules
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Unsafe.As<OscillatorRules>(base.Rules);
    }

	/// <summary>
	/// While operational, this holds the start time. While stopped without a reset, it holds start
	/// minus stop time, so negating it gives the phase reached at the stop.
	/// </summary>
	private Time _startTime;

    public Oscillator( OscillatorRules rules ) : base( rules )
    {
    }

    protected sealed override void OnOperational()
    {
		// Registration and unregistration must pick the same callback, so Interpolate decides
		// both.
		if (Rules.Interpolate)
			this.Ship.Parts.RegisterUpdateCallback(UpdatePriority, this.OnUpdate);
		else
			this.Ship.Parts.RegisterFixedUpdateCallback( FixedUpdatePriority, this.OnFixedUpdate );

		if (Rules.ResetWhenOperational)
		{
			// The wave starts a quarter interval in, not at zero elapsed.
			_startTime = GetTime() - Rules.Interval / 4;
			this.InvalidateRotation();
		}
		else
        {
            // Restores the phase: starting at 10 and stopping at 14 stores -4, and resuming at 20
            // gives 16, so elapsed time continues from 4.
            _startTime += GetTime();
		}
	}

    protected sealed override void OnNonOperational()
	{
		if (Rules.Interpolate)
			this.Ship.Parts.UnregisterUpdateCallback(UpdatePriority, this.OnUpdate);
		else
			this.Ship.Parts.UnregisterFixedUpdateCallback( FixedUpdatePriority, this.OnFixedUpdate );

		if (Rules.ResetWhenNonOperational)
		{
			_startTime = Time.Zero;
			this.InvalidateRotation();
		}
		else
        {
            _startTime -= GetTime();
		}
	}

	private void OnFixedUpdate( Halfling.Timing.FixedUpdater fixedUpdater, Halfling.Scene2D.SceneRoot root )
	{
		this.InvalidateRotation();
	}

	private void OnUpdate( Halfling.Scene2D.SceneRoot root )
	{
		this.InvalidateRotation();
	}

	protected override Direction GetRulesRotation()
	{
		var rot = base.GetRulesRotation();
		// When stopped, time is zero, so elapsed is the negated stored offset: the rotation
		// freezes at the stop phase, or at zero elapsed after a reset.
		var time = IsOperational ? GetTime() : Time.Zero;

		return rot - Mathx.MirrorWave((float)(time - _startTime), (float)Rules.Interval) * (float)Rules.Angle;
	}

	private Time GetTime()
	{
		if (!Rules.Interpolate)
			return Sim.LogicalTime;
        else
            return Sim.Clock.Time;
    }
}

#endregion
#region Rules

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Oscillator")]
[ReflectivePortableHashing(Explicit = true)]
internal class OscillatorRules : OperationalChainablePartComponentRules
{
	[Serialize]
    [PortableHash]
    public Angle Angle;
	[Serialize]
    [PortableHash]
    public Time Interval;
	[Serialize(Optional = true)]
    [PortableHash]
    public bool Interpolate;
	[Serialize(Optional = true)]
    [PortableHash]
    public bool ResetWhenOperational;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool ResetWhenNonOperational;

	public override PartComponent CreateComponent()
	{
		return new Oscillator(this);
	}
}

#endregion
