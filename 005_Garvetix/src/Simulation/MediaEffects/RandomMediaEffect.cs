/*
 * Plays one set of child effects per play, chosen at random by weight. Every set is built up front
 * against the same node, and the choice is made anew at each PlayOneShot or PlayContinuous. The
 * effect finishes once every child it started has finished.
 */
using Halfling;
using Halfling.Collections;
using Halfling.Random;
using Halfling.Scene2D;
using System;
using System.Collections.Generic;

namespace Garvetix.Simulation.MediaEffects;

class RandomMediaEffect : MediaEffect, IDisposable
{
    public RandomMediaEffectRules Rules { get; }


    /// <summary>
    /// Holds each option's effects paired with that option's weight.
    /// </summary>
    private readonly FloatRouletteWheel<MediaEffect[]> _effectSets = new FloatRouletteWheel<MediaEffect[]>();

    private readonly List<MediaEffect> _playingEffects = new List<MediaEffect>();


    public RandomMediaEffect(RandomMediaEffectRules rules, MultiMediaEffectNode node) : base(rules)
    {
        CtorHelper.EnsureArgumentNotNull(rules, nameof(rules));

        Rules = rules;

        EventHandler<EventArgs> effectFinished = OnEffectFinished;
        foreach (var entry in rules.RandomOptions)
        {
            var effSet = new MediaEffect[entry.MediaEffects.Effects.Length];
            for (int i = 0; i < effSet.Length; i++)
            {
                // Children are tied to the owning node, not to this effect.
                var eff = entry.MediaEffects.Effects[i].CreateEffect(node);
                eff.Finished += effectFinished;
                effSet[i] = eff;
            }
            _effectSets.Add(effSet, entry.RandomWeight);
        }
    }


    public void Dispose()
    {
        foreach (var wo in _effectSets)
        {
            foreach (var eff in wo.Object)
                (eff as IDisposable)?.Dispose();
        }
    }


    /// <summary>
    /// Returns true when the play is delayed, or when at least one child of the chosen set has
    /// started.
    /// </summary>
    public override bool PlayOneShot(bool suppressDelay = false)
    {
        if (ConfigureOneShotDelay(Rules.Delay.GetValue(Parameters), suppressDelay))
            return true;

        foreach (var eff in PickEffectSet())
        {
            if (eff.PlayOneShot(suppressDelay))
                _playingEffects.Add(eff);
        }
        return _playingEffects.Count > 0;
    }


    public override void PlayContinuous()
    {
        var set = PickEffectSet();
        _playingEffects.AddRange(set);

        for (int i = 0; i < set.Length; i++)
        {
            MediaEffect eff = set[i];
            eff.PlayContinuous();
        }
    }


    /// <summary>
    /// The index steps back to make up for children that finish during their own end call, since
    /// OnEffectFinished removes them at once.
    /// </summary>
    public override void EndContinuous(bool immediate)
    {
        for (int i = 0; i < _playingEffects.Count; i++)
        {
            var numBefore = _playingEffects.Count;
            _playingEffects[i].EndContinuous(immediate);
            var numAfter = _playingEffects.Count;
            i -= numBefore - numAfter;
        }
    }


    private MediaEffect[] PickEffectSet()
    {
        // With Deterministic set, the pick draws from the simulation generator and then restores
        // its state, so the pick follows that state while later simulation draws stay the same.
        // Otherwise the app's generator is used.
        if (Rules.Deterministic)
        {
            Sim.Rand.GetState(out ulong lo, out ulong hi);
            var randomEffectSet = _effectSets.PickRandom(Sim.Rand).Object;
            Sim.Rand.SetState(lo, hi);
            return randomEffectSet;
        }

        return _effectSets.PickRandom(App.Rand).Object;
    }


    private void OnEffectFinished(object sender, EventArgs e)
    {
        var eff = (MediaEffect)sender;

        _playingEffects.Remove(eff);

        if (_playingEffects.Count == 0)
            OnFinished();
    }
}
