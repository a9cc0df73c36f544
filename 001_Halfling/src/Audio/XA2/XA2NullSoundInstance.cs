/*
 * Stands in for a playing sound without touching XAudio2: it only moves a position forward by
 * elapsed time and fires position callbacks, so game code keeps working after the manager's
 * critical-error fallback. InitAndPlay sets its state and registers it with its audio group.
 * HandleEvents then calls UpdateState each frame, and StopImpl and ReleaseToManagerImpl unregister
 * it and return it to the manager's null-instance pool.
 */
using System;

namespace Halfling.Audio.XA2;

internal class XA2NullSoundInstance : XA2BaseSoundInstance {

	private readonly XA2AudioManager _aud;

	private XA2BaseSound? _sound;
	private XA2AudioGroup? _audioGroup;

	private bool _stopped = true;

	private bool p_paused;
	private bool p_loop;
	private float p_volume;
	private float p_speed;
	private Timing.Time p_position;

	/// <summary>
	/// MinValue until Position is first set; InitAndPlay sets it to zero, so the first callback
	/// window starts at zero.
	/// </summary>
	private Timing.Time _prevPosition = Timing.Time.MinValue;

	public override Sound Sound => _sound!;
	public override AudioGroup AudioGroup => _audioGroup!;

	public override bool IsStopped {
		get { return _stopped; }
	}
	public override bool Paused {
		get { return p_paused; }
		set {
			lock (_lockObj) {
				p_paused = value;
			}
		}
	}
	public override bool Loop {
		get { return p_loop; }
		set {
			lock (_lockObj) {
				p_loop = value;
			}
		}
	}
	public override float Volume {
		get { return p_volume; }
		set {
			if (value < 0f) {
				throw new ArgumentOutOfRangeException(nameof(value), $"Volume must not be less than zero.");
			}
			p_volume = value;
		}
	}
	public override float Speed {
		get { return p_speed; }
		set {
			if (value < 0f) {
				throw new ArgumentOutOfRangeException(nameof(value), $"Speed must not be less than zero.");
			}
			lock (_lockObj) {
				p_speed = value;
			}
		}
	}
	public override Timing.Time Position {
		get { return p_position; }
		set {
			lock (_lockObj) {
				p_position = value;
				_prevPosition = value;
			}
		}
	}
	public override FilterParams? Filter { get; set; }

	public XA2NullSoundInstance(XA2AudioManager aud) {
		_aud = aud;
	}

	public void InitAndPlay(XA2BaseSound sound, float volume, float speed, bool loop, XA2AudioGroup audioGroup, FilterParams? filter) {
		_sound = sound;
		_stopped = false;
		Paused = false;
		Volume = volume;
		Speed = speed;
		Loop = loop;
		_audioGroup = audioGroup;
		Filter = filter;
		Position = Timing.Time.Zero;

		audioGroup.AddInstance(this);
	}

	protected override void StopImpl() {
		_stopped = true;

		_audioGroup!.RemoveInstance(this);
	}
	protected override void ReleaseToManagerImpl() {
		_sound = null;
		_audioGroup = null;

		_aud.ReleaseNullSoundInstance(this);
	}

	internal override void UpdateState(Timing.Time dt) {
		lock (_lockObj) {
			if (Paused || IsStopped) {
				return;
			}

			// Speed 2 in a group with TotalSpeed 0.5 and dt 0.1 advances the position by 0.1.
			p_position += (Timing.Time)(Speed * _audioGroup!.TotalSpeed * (float)dt);
			if (Position > Sound.Duration) {
				if (Loop) {
					// On a loop, callbacks fire up to Duration. The Position setter then resets
					// both position fields to 0, dropping any overshoot past the end.
					InvokePositionCallbacks(_prevPosition, Sound.Duration);
					Position = (Timing.Time)0f;
				} else {
					p_position = Sound.Duration;
					// MaxValue as the end of the window lets callbacks at or past the end fire.
					// Stop then marks the instance stopped, so the block below is skipped.
					InvokePositionCallbacks(_prevPosition, Timing.Time.MaxValue);
					Stop();
				}
			}
			if (!IsStopped) {
				InvokePositionCallbacks(_prevPosition, Position);
				_prevPosition = Position;
			}
		}
	}

	/// <summary>
	/// There is no voice whose speed could change.
	/// </summary>
	internal override void UpdateVoiceSpeed(bool updatePlaying) { }
}
