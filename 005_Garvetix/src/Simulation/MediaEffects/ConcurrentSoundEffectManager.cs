/*
 * Limits how many instances of each audio rule play at once, shared through one audio group. A
 * MaxConcurrent of zero plays without limit. Stacking loops are capped at MaxConcurrent real
 * shared loops, and extra requests join the quietest one as virtual instances. Other sounds are
 * counted per rule, and once the limit is reached, further plays return null. Locks guard the
 * dictionaries and each loop list, because Stopped and position callbacks may arrive from the
 * audio side.
 */
using Halfling;
using Halfling.Audio;
using System;
using System.Collections.Generic;

namespace Garvetix.Simulation.MediaEffects;

class ConcurrentSoundEffectManager
{
	readonly AudioGroup _audioGroup;

	/// <summary>
	/// Live play count per rule for non-stacking sounds.
	/// </summary>
	readonly Dictionary<AudioEffectRules, int> _oneShotEffects = new();
	/// <summary>
	/// Real shared loops per rule. A rule's entry is removed when its last loop stops.
	/// </summary>
	readonly Dictionary<AudioEffectRules, List<SharedSoundEffect>> _loopingEffects = new();

	public ConcurrentSoundEffectManager(AudioGroup audioGroup)
	{
		if (audioGroup == null) throw new ArgumentNullException("audioGroup");

		_audioGroup = audioGroup;
	}

	public SoundInstance Play(AudioEffectRules effect, float volume, float speed, bool loop, DynamicFilterParams filter, float filterFactor)
	{
		// Zero means no limit, and the sound is not tracked.
		if (effect.MaxConcurrent == 0)
		{
			return App.Audio.Play(effect.Sound, _audioGroup, volume, speed, loop, filter?.ToFilterParams(filterFactor));
		}

		if (loop && effect.AllowStacking)
		{
			// The caller's speed must be 1. The shared loop takes Speed plus a random amount
			// within ±SpeedVariation instead.
			if (!speed.Equals(1)) throw new InvalidOperationException("Shared sound effects must be played with a speed of 1.");

			List<SharedSoundEffect> list;	
			// RemoveLoopingSharedSoundEffect also takes this lock before the list lock.
			lock (_loopingEffects)
			{
				if (!_loopingEffects.TryGetValue(effect, out list))
				{
					_loopingEffects.Add(effect, list = new());
				}
			}

			lock (list)
			{
				if (list.Count < effect.MaxConcurrent)
				{
					SharedSoundEffect sse = new(effect.Sound, _audioGroup, volume, effect.Speed + App.Rand.Single(-effect.SpeedVariation, effect.SpeedVariation), true, effect.MaxConcurrentVolume, filter, filterFactor, out SoundInstance sound);
					// A stopped loop leaves its list, which frees a real slot.
					sse.Stopped += (_, _) => RemoveLoopingSharedSoundEffect(effect, sse);
					list.Add(sse);
					return sound;
				}
				else
				{
					// Example: loops with totals 0.8 and 0.3 make the new request join the 0.3
					// one.
					float minVolume = float.MaxValue;
					SharedSoundEffect minSound = null;
					for (int i = 0; i < list.Count; i++)
					{
						SharedSoundEffect sse = list[i];
						float curVolume = sse.TotalVolume;
						if (curVolume < minVolume)
						{
							minVolume = curVolume;
							minSound = sse;
						}
					}
					return minSound.AddVirtualInstance(volume, filterFactor);
				}
			}
		}
		else
		{
			int numEffects;
			// A rule with no entry reads as zero.
			lock (_oneShotEffects) _oneShotEffects.TryGetValue(effect, out numEffects);
			if (numEffects < effect.MaxConcurrent)
			{
				lock (_oneShotEffects) _oneShotEffects[effect] = numEffects + 1;

				SoundInstance sound = App.Audio.Play(effect.Sound, _audioGroup, volume, speed, loop, filter?.ToFilterParams(filterFactor));

				bool decremented = false;
				if (effect.ConcurrencyDuration != null)
				{
					// Reaching ConcurrencyDuration frees the slot early. The flag keeps this
					// callback and Stopped from both decrementing.
					sound.AddPositionCallback(effect.ConcurrencyDuration.Value, (_, _) =>
					{
						if (!decremented)
						{
							lock (_oneShotEffects) _oneShotEffects[effect]--;					
							decremented = true;
						}
					}, false);
				}
				sound.Stopped += (_, _) =>
				{
					if (!decremented)
					{
						lock (_oneShotEffects) _oneShotEffects[effect]--;
						decremented = true;
					}
				};

				return sound;
			}
		}

		// Reached only when the per-rule limit is full.
		return null;
	}

	void RemoveLoopingSharedSoundEffect(AudioEffectRules key, SharedSoundEffect sse)
	{
		lock (_loopingEffects)
		{
			List<SharedSoundEffect> list = _loopingEffects[key];
			lock (list)
			{
				list.Remove(sse);
				if (list.Count == 0) _loopingEffects.Remove(key);
			}
		}
	}
}
