/*
 * Emits particles for one media effect rule, either into a particle system the effect owns or into
 * one shared through the simulation. A one-shot play must pass the intensity, quality setting,
 * filter and on-screen checks, then emits once; an owned system is checked after each update, and
 * the effect finishes once that system holds no particles. Continuous play creates an emitter that
 * Update advances each frame, using the same checks. EndContinuous drops the emitter and finishes
 * either at once or after the owned particles die out.
 */
#nullable enable

using Halfling;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Scene2D;
using System;

namespace Garvetix.Simulation.MediaEffects;

class ParticleEffect : MediaEffect, IDisposable
{
    public ParticleEffectRules Rules { get; }


    /// <summary>
    /// Owned by this effect when Sharing is None; otherwise it is a reference to the shared system.
    /// </summary>
    private SimParticleSystem? _sps;

    /// <summary>
    /// Non-null only during continuous play.
    /// </summary>
    private ParticleEmitter? _pe;


    public ParticleEffect(ParticleEffectRules rules) : base(rules)
    {
        CtorHelper.EnsureArgumentNotNull(rules, nameof(rules));

        Rules = rules;

        UpdateBucket = 7;
        // Updates stay off until PlayContinuous, so Update does no work during one-shot play.
        UpdatingEnabled = false;
    }


    public void Dispose()
    {
        // Only an owned system is disposed; shared systems are left alone.
        if (_sps != null && Rules.Sharing == ParticleEffectSharing.None)
        {
            _sps.Dispose();
            _sps = null;
        }
    }


    public override bool PlayOneShot(bool suppressDelay = false)
    {
        float intensity = Parameters.Intensity;

        if (intensity < Rules.MinIntensity)
            return false;

        // Fancy-only rules are skipped when fancy particles are off, and simple-only rules are
        // skipped when they are on. A rule with neither flag plays in both modes.
        if ((!Settings.FancyParticles && Rules.IsFancy) || (Settings.FancyParticles && Rules.IsSimple))
            return false;

        if (!Rules.Filter.ValidateMediaEffect(Parameters))
            return false;

        if (!IsOnScreenForEmission())
            return false;

        // When the delay helper reports true, the method returns true without emitting now.
        if (ConfigureOneShotDelay(Rules.Delay.GetValue(Parameters), suppressDelay))
            return true;

        // Example: intensity 0.5 and beam length 4, with both flags set, give an emission scale of
        // 2.
        float emissionScale = 1;
        if (Rules.ScaleEmissionWithIntensity)
            emissionScale *= intensity;
        if (Rules.ScaleEmissionWithBeamLength)
            emissionScale *= Parameters.BeamLength;

        // The frame makes the node and the parameters visible to the emission code, and is popped
        // when the method returns.
        using var _ = DataStack.PushStackFrame();
        DataStack.Set(Node);
        DataStack.Set(Parameters);

        switch (Rules.Sharing)
        {
            case ParticleEffectSharing.None:
                _sps = new SimParticleSystem(App.Graphics, Rules.Def, Rules.CaptureBackBuffer);
                // Emission is turned off on the system itself, so particles come only from
                // EmitOneShot here or from an emitter.
                _sps.EnableEmission = false;
                _sps.UpdateBucket = 6;
                _sps.RenderBucket = Rules.GetBucket(Parameters).ToRenderBucket();
                _sps.Node = Node;
                _sps.RenderInWorldSpace = Rules.UnsharedRenderInWorldSpace;
                _sps.UpdateInRealTime = Rules.UseRealTime;
                // Lets the effect finish and dispose of the system once the last particle is gone.
                _sps.AfterUpdate += OnAfterUpdateParticles;

                Rules.EmitterDef.EmitOneShot(_sps, Rules.UseRealTime ? App.Clock.DeltaTime : RootNode.Clock.DeltaTime, emissionScale);

                // Returns true because Finished will follow later, from OnAfterUpdateParticles.
                return true;
            case ParticleEffectSharing.Global:
                var eh = Sim.SharedParticleSystems.Get(
                    Rules.Def, Rules.GetBucket(Parameters), Rules.UseRealTime, Rules.CaptureBackBuffer);

                Rules.EmitterDef.EmitOneShot(eh, Rules.UseRealTime ? App.Clock.DeltaTime : RootNode.Clock.DeltaTime, emissionScale);

                // Returns false because the shared system keeps the particles, and this effect has
                // nothing left to finish.
                return false;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }


    public override void PlayContinuous()
    {
        switch (Rules.Sharing)
        {
            case ParticleEffectSharing.None:
                _sps = new SimParticleSystem(App.Graphics, Rules.Def, Rules.CaptureBackBuffer);
                _sps.EnableEmission = false;
                _sps.UpdateBucket = 6;
                _sps.RenderBucket = Rules.GetBucket(Parameters).ToRenderBucket();
                _sps.Node = Node;
                _sps.RenderInWorldSpace = Rules.UnsharedRenderInWorldSpace;
                _sps.UpdateInRealTime = Rules.UseRealTime;
                break;
            case ParticleEffectSharing.Global:
                _sps = Sim.SharedParticleSystems.Get(
                    Rules.Def, Rules.GetBucket(Parameters), Rules.UseRealTime, Rules.CaptureBackBuffer);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // The emitter is created the same way for both sharing modes, and turning updates on lets
        // Update drive it.
        _pe = new ParticleEmitter(Rules.EmitterDef, _sps);
        UpdatingEnabled = true;
    }


    public override void EndContinuous(bool immediate)
    {
        // Clearing the emitter first is what OnAfterUpdateParticles checks for before it finishes
        // the effect.
        _pe = null;

        switch (Rules.Sharing)
        {
            case ParticleEffectSharing.None:
                if (immediate)
                {
                    // An immediate end drops the owned particles and finishes now; otherwise the
                    // effect waits for them to die out.
                    _sps!.Clear();
                    OnFinished();
                    UpdatingEnabled = false;
                }
                else
                {
                    _sps!.AfterUpdate += OnAfterUpdateParticles;
                }
                break;

            default:
                // A shared system keeps its particles, so the effect only lets go of it and
                // finishes.
                _sps = null;
                OnFinished();
                UpdatingEnabled = false;
                break;
        }
    }


    protected override void Update(SceneRoot root)
    {
        // Returns before any checks when the effect is not in continuous play.
        if (_pe == null)
            return;

        float intensity = Parameters.Intensity;

        // These checks skip the emitter's update for this frame only; emission resumes once they
        // pass again.
        if (intensity < Rules.MinIntensity)
            return;

        if ((!Settings.FancyParticles && Rules.IsFancy) || (Settings.FancyParticles && Rules.IsSimple))
            return;

        if (!Rules.Filter.ValidateMediaEffect(Parameters))
            return;

        if (!IsOnScreenForEmission())
            return;

        float emissionScale = 1;
        if (Rules.ScaleEmissionWithIntensity)
            emissionScale *= intensity;
        if (Rules.ScaleEmissionWithBeamLength)
            emissionScale *= Parameters.BeamLength;
        _pe.EmissionScale = emissionScale;

        using var _ = DataStack.PushStackFrame();
        DataStack.Set(Node);
        DataStack.Set(Parameters);

        _pe.Update(Rules.UseRealTime ? App.Clock.DeltaTime : root.Clock.DeltaTime);
    }


    /// <summary>
    /// Returns false when the camera is zoomed past MaxEmissionZoom. With DontEmitWhenOffScreen
    /// set, it also returns false when the area lies outside both the inflated view rectangle and
    /// the miniview rectangle, or outside every local player sight circle.
    /// </summary>
    private bool IsOnScreenForEmission()
    {
        if (Sim.Camera.UniformScale > Rules.MaxEmissionZoom)
            return false;

        if (Rules.DontEmitWhenOffScreen)
        {
            var screenRect = Sim.WorldViewRect.Inflate(Rules.DontEmitWhenOffScreenSizeInflate, Rules.DontEmitWhenOffScreenSizeInflate);
            var miniviewRect = Sim.WorldMiniviewRect?.Inflate(Rules.DontEmitWhenOffScreenSizeInflate, Rules.DontEmitWhenOffScreenSizeInflate);

            // With a custom shape, the whole shape is tested; otherwise only the node's world
            // point is tested, using the inflate size as the sight circle radius.
            if (Rules.UseCustomShapeForOffScreenCheck)
            {
                var shape = Parameters.CustomShape;
                if (!shape.IntersectsWith(screenRect) && (miniviewRect == null || !shape.IntersectsWith(miniviewRect.Value)))
                    return false;

                // The custom shapes like the beam one for lasers are intersecting with other
                // ships that the local player doesn't see, but shouldn't affect the player
                // So treat them like a little circle as well
                if (!Sim.Ships.LocalPlayerSightCirclesIntersectWith(shape))
                    return false;
            }
            else
            {
                var nodeLoc = Node.WorldLocation;
                if (!screenRect.Contains(ref nodeLoc) &&
                    (miniviewRect == null || !miniviewRect.Value.IntersectsWith(Node.WorldLocation)))
                    return false;

                // Cull also anything that is outside of the players' sight,
                // this is relevant mostly for really big particles like explosions
                nodeLoc = Node.WorldLocation;
                if (!Sim.Ships.LocalPlayerSightCirclesIntersectWith(new Circle(ref nodeLoc, Rules.DontEmitWhenOffScreenSizeInflate)))
                    return false;
            }
        }

        return true;
    }


    private void OnAfterUpdateParticles(object? sender, EventArgs e)
    {
        // Runs after each update of the owned system. The emitter must be gone first, so a
        // continuous effect that is still running never finishes here.
        if (_pe == null && _sps!.ParticleCount == 0)
        {
            var sps = _sps;
            sps.AfterUpdate -= OnAfterUpdateParticles;
            _sps = null;
            // Turning off updates and disposal are deferred to the simulation queue instead of
            // running inside the system's own AfterUpdate call; the local copy keeps the system
            // reachable after _sps is cleared.
            Sim.EnqueueNonDeterministic(() => { UpdatingEnabled = false; sps.Dispose(); });
            OnFinished();
        }
    }
}
