/*
 * Plays a group of SimEffects built from one MultiEffectRules on a single scene node, with all of
 * them sharing one EffectParameters. Playing attaches each effect to the node and tracks the
 * running ones. Each effect's Finished is handled on the main thread, where the effect is
 * detached, removed and disposed. When none remain, the node removes itself from its parent and
 * raises Finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvetix.Game;
using Garvetix.Simulation.Effects;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Effects
{
	/// <summary>
	/// A node that groups game-side effects created from a set of effect rules and plays them together.
	/// </summary>
	class MultiEffectNode : SceneNode
	{
		public event EventHandler<EventArgs> Finished;
		public SimRoot Sim => Root as SimRoot;

		private readonly List<SimEffect> _allEffects = new List<SimEffect>();
		private readonly List<SimEffect> _playingEffects = new List<SimEffect>();

		public EffectParameters Parameters { get; }

		private readonly EventHandler<EventArgs> _finishedEventHandler;

		public MultiEffectNode(MultiEffectRules rules, EffectParameters parameters) : base("unnamed node")
		{
			Parameters = parameters;
			_finishedEventHandler = OnEffectFinished;
			for (var i = 0; i < rules.Effects.Length; i++)
			{
				var childRules = rules.Effects[i];
				var gameEffect = childRules.CreateGameEffect(Parameters);
				_allEffects.Add(gameEffect);
			}
		}

		/// <summary>
		/// Effects that decline to start are detached again. If none start, the node removes itself
		/// and returns false without raising Finished.
		/// </summary>
		public bool PlayOneShot()
		{
			for (var i = 0; i < _allEffects.Count; i++)
			{
				var gameEffect = _allEffects[i];
				gameEffect.Node = this;
				if (gameEffect.PlayOneShot())
				{
					_playingEffects.Add(gameEffect);
					gameEffect.Finished += _finishedEventHandler;
				}
				else
				{
					gameEffect.Node = null;
				}
			}
			if (_playingEffects.Count == 0)
			{
				Parent = null;
				return false;
			}
			return true;
		}

		public void PlayContinuous()
		{
			for (var i = 0; i < _allEffects.Count; i++)
			{
				var gameEffect = _allEffects[i];
				gameEffect.Node = this;
				// Unlike one-shot play, every effect is tracked here.
				_playingEffects.Add(gameEffect);
				gameEffect.Finished += _finishedEventHandler;
				gameEffect.PlayContinuous();
			}
		}

		public void EndContinuous()
		{
			for (var i = 0; i < _playingEffects.Count; i++)
			{
				// Example: with three effects, if the first finishes at once the count drops to 2.
				// i becomes -1, and the loop increment returns it to 0, where the former second
				// effect now sits.
				var countBefore = _playingEffects.Count;
				_playingEffects[i].EndContinuous();
				var countAfter = _playingEffects.Count;
				// Effects that finish immediately are removed during iteration,
				// so the index is adjusted accordingly.
				i -= (countBefore - countAfter);
			}
		}

		public override string ToString()
		{
			var bfr = new StringBuilder("*");
			for (var i = 0; i < _playingEffects.Count; i++) bfr.Append("\n" + _playingEffects[i]);
			return bfr.ToString();
		}

		private void OnEffectFinished(object sender, EventArgs e)
		{
			var effect = (SimEffect)sender;
			// Unsubscribed immediately, so a later Finished from the same effect cannot schedule a
			// second removal.
			effect.Finished -= _finishedEventHandler;

			Garvetix.Game.Extensions.ExecuteOnMainThread(effect.Sim, () =>
			{
				effect.Node = null;
				_playingEffects.Remove(effect);
				(effect as IDisposable)?.Dispose();
				if (_playingEffects.Count == 0)
				{
					Parent = null;
					Finished?.Invoke(this, EventArgs.Empty);
				}
			});
		}
	}
}
