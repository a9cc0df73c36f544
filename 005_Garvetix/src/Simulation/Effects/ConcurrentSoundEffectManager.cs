/*
 * Limits how many copies of each audio effect play at once on one audio group. An effect with
 * MaxConcurrent of zero plays directly with no limit. Looping effects are kept per rule as lists
 * of SharedSoundEffect; once a list is full, further requests join the quietest shared sound as a
 * virtual instance, and each shared sound removes itself from its list when it stops. One-shot
 * effects are counted per rule and refused at the limit. Each count is released once, when
 * playback reaches ConcurrencyDuration or stops, whichever comes first.
 */
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Audio;

namespace Garvetix.Simulation.Effects
{
	internal class ConcurrentSoundEffectManager
	{
		private readonly AudioGroup _audioGroup;
		/// <summary>
		/// Number of one-shot plays per rule that still count against its limit.
		/// </summary>
		private readonly Dictionary<AudioEffectRules, int> _oneShotEffects = new Dictionary<AudioEffectRules, int>();
		private readonly Dictionary<AudioEffectRules, List<SharedSoundEffect>> _loopingEffects = new Dictionary<AudioEffectRules, List<SharedSoundEffect>>();

		public ConcurrentSoundEffectManager(AudioGroup audioGroup)
		{
			if (audioGroup == null)
				throw new ArgumentNullException(nameof(audioGroup));

			_audioGroup = audioGroup;
		}

		public SoundInstance Play(AudioEffectRules effect, float volume, float speed, bool loop, DynamicFilterParams filter, float filterFactor)
		{
			if (effect.MaxConcurrent == 0)
			{
				return App.Audio.Play(effect.Sound, _audioGroup, volume, speed * effect.GetRandomSpeed(), loop, filter?.ToFilterParams(filterFactor));
			}
			else
			{
				if (loop)
				{
					// One shared sound mixes several requests on a single real instance, so a
					// caller's speed cannot be applied; only the rule's random speed is used.
					if (!speed.Equals(1.0f))
						throw new InvalidOperationException("Shared sound effects must be played with a speed of 1.");

					List<SharedSoundEffect> list;
					lock (_loopingEffects)
					{
						// This lock guards only the dictionary; the list itself is locked
						// separately below.
						if (!_loopingEffects.TryGetValue(effect, out list))
						{
							_loopingEffects.Add(effect, list = new List<SharedSoundEffect>());
						}
					}

					lock (list)
					{
						if (list.Count < effect.MaxConcurrent)
						{
							var sse = new SharedSoundEffect(effect.Sound, _audioGroup, volume, effect.GetRandomSpeed(), true, effect.MaxConcurrentVolume, filter, filterFactor, out SoundInstance instance);
							// When the real sound stops, it is removed from the list, and an
							// emptied list is dropped.
							sse.Stopped += (_, __) => RemoveLoopingSharedSoundEffect(effect, sse);
							list.Add(sse);
							return instance;
						}
						else
						{
							// pick the shared sound effect playing at the lowest volume, and create a virtual instance for it
							float minVolume = float.MaxValue;
							SharedSoundEffect minVolumeEffect = null;
							for (int i = 0; i < list.Count; i++)
							{
								var currentEffect = list[i];
								float currentVolume = currentEffect.TotalVolume;
								if (currentVolume < minVolume)
								{
									minVolume = currentVolume;
									minVolumeEffect = currentEffect;
								}
							}

							// Example: with shared volumes 0.8, 0.3 and 0.5, the request joins the
							// 0.3 one; because the test is strict, ties go to the earlier entry.
							return minVolumeEffect.AddVirtualInstance(volume, filterFactor);
						}
					}
				}
				else
				{
					int value;
					lock (_oneShotEffects)
					{
						// A rule not yet in the dictionary leaves value at 0.
						_oneShotEffects.TryGetValue(effect, out value);
					}
					if (value < effect.MaxConcurrent)
					{
						lock (_oneShotEffects)
						{
							_oneShotEffects[effect] = value + 1;
						}

						var instance = App.Audio.Play(effect.Sound, _audioGroup, volume, speed * effect.GetRandomSpeed(), false, filter?.ToFilterParams(filterFactor));

						// Both callbacks capture this flag, so whichever fires first releases the
						// slot and the other does nothing.
						bool decremented = false;
						if (effect.ConcurrencyDuration != null)
						{
							instance.AddPositionCallback(effect.ConcurrencyDuration.Value, (_, __) =>
							{
								if (!decremented)
								{
									lock (_oneShotEffects)
									{
										_oneShotEffects[effect]--;
									}
									decremented = true;
								}
							});
						}

						instance.Stopped += (_, __) =>
						{
							if (!decremented)
							{
								lock (_oneShotEffects)
								{
									_oneShotEffects[effect]--;
								}
								decremented = true;
							}
						};
						return instance;
					}
					else
					{
						// Callers receive null when the limit is reached.
						return null;
					}
				}
			}
		}

		/// <summary>
		/// Dropping the empty list lets a later play of the same rule start a fresh one.
		/// </summary>
		private void RemoveLoopingSharedSoundEffect(AudioEffectRules key, SharedSoundEffect sse)
		{
			lock (_loopingEffects)
			{
				var list = _loopingEffects[key];
				lock (list)
				{
					list.Remove(sse);
					if (list.Count == 0)
					{
						_loopingEffects.Remove(key);
					}
				}
			}
		}
	}
}
