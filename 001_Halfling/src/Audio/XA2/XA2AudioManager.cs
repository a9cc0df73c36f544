/*
 * Plays sounds through XAudio2 via SharpDX. The constructor creates the engine and a stereo 44.1
 * kHz mastering voice, then starts a high-priority background thread. Every 10 ms that thread
 * moves drained source voices back into their pools and calls UpdateBuffers on a snapshot of the
 * live instances. The game thread calls HandleEvents to advance real time and update each
 * instance's state, dropping stopped ones from the shared instance list, which both threads guard
 * by locking the list itself. Play hands off to the sound's own Play, but falls back to a
 * position-only null instance once a SharpDX failure has set the critical-error flag. Source
 * voices, data streams and the three instance kinds are recycled through Alloc/Release pairs, and
 * Dispose stops the thread before tearing down instances, owned objects, sounds, pools, the
 * mastering voice and finally the engine.
 */
using SharpDX.XAudio2;
using SharpDX.Multimedia;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Halfling.Audio.XA2;

internal class XA2AudioManager : AudioManager {

	/// <summary>
	/// Sleep between updater passes, so voice recycling and buffer refills happen about every 10 ms
	/// plus the time the pass itself takes.
	/// </summary>
	private const int UPDATE_INTERVAL_MS = 10;

	// The "unused" objects have their state reset, and are ready to be passed
	// back to SharpDX or reused. They should only be accessed from the
	// updater thread.
	// "Used" source voices have already begun playing and are still being
	// played, so it's illegal to attach them to any other sound.
	// After a sound has finished playing and is again safe to change in any
	// way, its source voice is reset to the initial state and added to the
	// "unused" queue.
	private readonly ConcurrentDictionary<WaveFormat, ConcurrentQueue<SourceVoice>> _unusedSourceVoices;
	// This queue holds unused source voices that haven't finished playback.
	// Once a voice finishes playback, it's moved to the "unused" queue and reset
	// to its initial state.
	private readonly ConcurrentQueue<(WaveFormat Format, SourceVoice Voice)> _pendingUnusedSourceVoices;

	/// <summary>
	/// Streams are pooled by exact byte length: AllocDataStream reuses only a stream of the
	/// requested size, and ReleaseDataStream files a stream back under its Length.
	/// </summary>
	private readonly ConcurrentDictionary<int, ConcurrentQueue<SharpDX.DataStream>> _unusedDataStreams;

	/// <summary>
	/// Filled only by the Release methods; a reused instance is not reset here and relies on its
	/// InitAndPlay to set its state again.
	/// </summary>
	private readonly ConcurrentQueue<XA2SimpleSoundInstance> _unusedSimpleSoundInstances;
	private readonly ConcurrentQueue<XA2StreamingSoundInstance> _unusedStreamingSoundInstances;
	private readonly ConcurrentQueue<XA2NullSoundInstance> _unusedNullSoundInstances;

	/// <summary>
	/// Live instances, touched by Play, HandleEvents and GetAllSoundInstances on the game thread
	/// and by the updater thread; every access locks this list object.
	/// </summary>
	private readonly List<XA2BaseSoundInstance> _instancesThreaded;

	/// <summary>
	/// Weak keys keep nothing alive and the values are always null. Removal needs the very
	/// WeakReference instance that AddOwnedDisposable handed out, which is why it is passed back by
	/// ref.
	/// </summary>
	private readonly ConcurrentDictionary<WeakReference<IDisposable>, object?> _ownedDisposables;

	/// <summary>
	/// One buffer of zeroed bytes flagged end-of-stream, shared by every released voice;
	/// ReleaseSourceVoice locks it because it rewrites AudioBytes for each format.
	/// </summary>
	private readonly AudioBuffer _sourceVoiceResetBuf;

	private readonly Timing.RealTimeClock _clock;

	private readonly Thread _updaterThread;
	private bool _updaterRunning;

	/// <summary>
	/// Set by Play on the first SharpDX failure and never cleared there, so every later Play
	/// returns a null instance.
	/// </summary>
	internal volatile bool _criticalError;

	/// <summary>
	/// Starts at 1 and AllocOperationSet increments before returning, so the first id handed out is
	/// 2.
	/// </summary>
	private int _nextOperationSet;

	private bool _disposed;

	public override AudioGroup DefaultAudioGroup { get; }

	public override SoundFactory Sounds { get; }

	internal XAudio2 XAudio2 { get; }

	internal MasteringVoice MasteringVoice { get; }

	/// <summary>
	/// A static constructor runs before the first instance is built, so the patch is in place
	/// before the XAudio2 object is created.
	/// </summary>
	static XA2AudioManager() {
		// Bypasses initialization of all of XAudio2's internal logging, which isn't necessary: a
		// Harmony prefix that returns false skips the original method.
		new HarmonyLib.Harmony("Halfling.Audio.XA2").Patch(
			typeof(XAudio2).GetMethod("RegisterForCallbacks", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!,
			prefix: new HarmonyLib.HarmonyMethod(typeof(XA2AudioManager).GetMethod("RegisterForCallbacksReplacement", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!)
		);
	}

	public unsafe XA2AudioManager() {
		_unusedSourceVoices = new ConcurrentDictionary<WaveFormat, ConcurrentQueue<SourceVoice>>();
		_pendingUnusedSourceVoices = new ConcurrentQueue<(WaveFormat, SourceVoice)>();
		_unusedDataStreams = new ConcurrentDictionary<int, ConcurrentQueue<SharpDX.DataStream>>();
		_unusedSimpleSoundInstances = new ConcurrentQueue<XA2SimpleSoundInstance>();
		_unusedStreamingSoundInstances = new ConcurrentQueue<XA2StreamingSoundInstance>();
		_unusedNullSoundInstances = new ConcurrentQueue<XA2NullSoundInstance>();
		_instancesThreaded = new List<XA2BaseSoundInstance>();
		_ownedDisposables = new ConcurrentDictionary<WeakReference<IDisposable>, object?>();
		_sourceVoiceResetBuf = new AudioBuffer();

		_clock = new Timing.RealTimeClock();
		_nextOperationSet = 1;

		Sounds = new XA2SoundFactory();

		XAudio2 = new XAudio2(XAudio2Flags.None, ProcessorSpecifier.DefaultProcessor, XAudio2Version.Default);

		try {
			// Two input channels at 44100 Hz; a failure is logged and turned into
			// AudioUnavailableException.
			MasteringVoice = new MasteringVoice(XAudio2, 2, 44100);
			Logging.Logger.Log("Created XAudio2 device.");
		} catch (SharpDX.SharpDXException err) {
			Logging.Logger.Log($"Could not create XAudio2 mastering voice: {err.Message}");
			throw new AudioUnavailableException();
		}

		// Created through the virtual CreateAudioGroup, so the default group is an XA2AudioGroup,
		// which Play relies on when it casts.
		DefaultAudioGroup = CreateAudioGroup("Default", null);

		// ReleaseSourceVoice submits only the first BlockAlign bytes of this block; for example
		// 16-bit stereo uses 4 of the 128 bytes.
		_sourceVoiceResetBuf.AudioDataPointer = (nint)NativeMemory.AllocZeroed(128);
		// EndOfStream lets the voice finish after this buffer, so BuffersQueued drops to 0, which
		// is the state the updater checks.
		_sourceVoiceResetBuf.Flags = BufferFlags.EndOfStream;

		// Set before Start so the updater loop does not exit on its first check.
		_updaterRunning = true;
		_updaterThread = new Thread(Updater) {
			Priority = ThreadPriority.Highest
		};
		_updaterThread.Start();
	}

	/// <summary>
	/// The finalizer path skips all native cleanup and only logs and marks the object disposed.
	/// </summary>
	~XA2AudioManager() {
		Dispose(false);
	}

	protected override void Dispose(bool disposing) {
		if (!_disposed) {
			if (disposing) {
				GC.SuppressFinalize(this);

				// The thread is stopped and joined first, so no UpdateBuffers or voice recycling
				// runs while instances and voices are torn down.
				_updaterRunning = false;
				_updaterThread.Join();

				lock (_instancesThreaded) {
					foreach (var inst in _instancesThreaded) {
						inst.Stop();
					}
					_instancesThreaded.Clear();
				}

				// Owned objects already collected are skipped; only live targets are disposed.
				foreach (var kv in _ownedDisposables) {
					if (kv.Key.TryGetTarget(out IDisposable? obj)) {
						obj.Dispose();
					}
				}

				foreach (Sound sound in Sounds) {
					sound.Dispose();
				}

				// This must be called after all relevant sounds have been disposed.
				foreach (var (format, pool) in _unusedSourceVoices) {
					while (pool.TryDequeue(out var voice)) {
						voice.DestroyVoice();
						voice.Dispose();
					}
				}
				_unusedSourceVoices.Clear();
				// Voices still draining their reset buffer are destroyed too, without waiting for
				// BuffersQueued to reach 0.
				while (_pendingUnusedSourceVoices.TryDequeue(out var voice)) {
					voice.Voice.DestroyVoice();
					voice.Voice.Dispose();
				}

				// This must be called after all relevant sounds have been disposed.
				foreach (var pool in _unusedDataStreams.Values) {
					// Only this thread touches the pools now, so the Count check and TryDequeue
					// cannot race.
					while (pool.Count > 0) {
						if (pool.TryDequeue(out var data)) {
							data.Dispose();
						}
					}
				}

				MasteringVoice?.DestroyVoice();
				MasteringVoice?.Dispose();

				// This must be disposed last, for obvious reasons.
				XAudio2?.StopEngine();
				XAudio2?.Dispose();
			}

			// Runs on both the dispose and finalizer paths.
			Logging.Logger.Log("Disposed XA2AudioManager device.");
			_disposed = true;
		}

		// Runs on every call, including repeated Dispose calls after _disposed is set.
		base.Dispose(disposing);
	}

	public override void HandleEvents() {
		// No need to process events, just advance real time.
		_clock.AdvanceRealTime();

		lock (_instancesThreaded) {
			// i advances only when nothing is removed, because RemoveAt shifts the next item into
			// slot i. For [A, B, C] with B stopped, at i = 1 B is removed, C moves to slot 1 and
			// is checked next.
			for (int i = 0; i < _instancesThreaded.Count;) {
				var inst = _instancesThreaded[i];
				inst.UpdateState(_clock.DeltaTime);
				if (inst.IsStopped) {
					_instancesThreaded.RemoveAt(i);
				} else {
					i++;
				}
			}
		}
	}

	public override AudioGroup CreateAudioGroup(string name, AudioGroup? parentGroup) {
		return new XA2AudioGroup(this, name, parentGroup);
	}

	/// <summary>
	/// Negative values are rejected before the null check, so Play(null, g, volume: -1f) throws
	/// rather than returning null.
	/// </summary>
	public override SoundInstance? Play(Sound? sound, AudioGroup? audioGroup, float volume = 1f, float speed = 1f, bool loop = false, FilterParams? filter = null) {
		if (volume < 0f) {
			throw new ArgumentOutOfRangeException(nameof(volume), $"Volume must not be less than zero.");
		}
		if (speed < 0f) {
			throw new ArgumentOutOfRangeException(nameof(speed), $"Speed must not be less than zero.");
		}
		if (sound == null) {
			return null;
		}
		// A sound that is not an XA2BaseSound makes this cast throw InvalidCastException.
		var xa2sound = (XA2BaseSound)sound;

		XA2BaseSoundInstance res;
		// After a critical error, the null instance keeps timing and position callbacks working
		// without calling into XAudio2.
		if (_criticalError) {
			res = AllocNullSoundInstance();
			((XA2NullSoundInstance)res).InitAndPlay(xa2sound, volume, speed, loop, (XA2AudioGroup)(audioGroup ?? DefaultAudioGroup), filter);
		} else {
			try {
				res = xa2sound.Play(this, volume, speed, loop, (XA2AudioGroup)(audioGroup ?? DefaultAudioGroup), filter);
			} catch (SharpDX.SharpDXException) {
				// The failing call itself also gets a null instance, so the caller still receives
				// a usable SoundInstance.
				_criticalError = true;
				res = AllocNullSoundInstance();
				((XA2NullSoundInstance)res).InitAndPlay(xa2sound, volume, speed, loop, (XA2AudioGroup)(audioGroup ?? DefaultAudioGroup), filter);
			}
		}

		// Both kinds of instance are tracked, so HandleEvents and the updater see them until they
		// stop.
		lock (_instancesThreaded) {
			_instancesThreaded.Add(res);
		}
		return res;
	}

	/// <summary>
	/// Appends to the caller's list without clearing it.
	/// </summary>
	public override void GetAllSoundInstances(IList<SoundInstance> instances) {
		if (instances == null) {
			throw new ArgumentNullException(nameof(instances));
		}

		lock (_instancesThreaded) {
			foreach (var inst in _instancesThreaded) {
				instances.Add(inst);
			}
		}
	}

	public override string GetDebugText() {
		StringBuilder res = new StringBuilder("");
		res.Append($"{GetType().Name}\n");
		res.Append($"  Audio Glitches: {XAudio2.PerformanceData.GlitchesSinceEngineStarted}\n");
		lock (_instancesThreaded) {
			res.Append($"  Sound Instances: {_instancesThreaded.Count}\n");
		}
		return res.ToString();
	}

	internal void AddOwnedDisposable(IDisposable obj, out WeakReference<IDisposable> wr) {
		wr = new WeakReference<IDisposable>(obj);
		// The WeakReference was just created and cannot already be a key, so a failed TryAdd is
		// reported as an internal error.
		if (!_ownedDisposables.TryAdd(wr, null)) {
			throw new Exception($"Internal error.");
		}
	}

	/// <summary>
	/// wr is nulled after removal, so a second call with the same variable does nothing; an
	/// unregistered reference throws.
	/// </summary>
	internal void RemoveOwnedDisposable(ref WeakReference<IDisposable>? wr) {
		if (wr != null) {
			if (!_ownedDisposables.TryRemove(wr, out _)) {
				throw new Exception($"Internal error.");
			}
			wr = null;
		}
	}

	private void Updater() {
		while (_updaterRunning) {
			// Declared inside the loop body, so the pooled list is returned at the end of each
			// pass.
			using var voicesTransferBuf = Pooling.TempList<(WaveFormat Format, SourceVoice Voice)>.Alloc();
			// Update state of pending unused source voices.
			while (_pendingUnusedSourceVoices.TryDequeue(out var tuple)) {
				if (tuple.Voice.State.BuffersQueued == 0) {
					// It's unused now, put it back in the regular pool.
					var pool = _unusedSourceVoices[tuple.Format];
					pool.Enqueue(tuple.Voice);
				} else {
					voicesTransferBuf.Add(tuple);
				}
			}
			// Put previously pending unused voices back in the queue for later processing.
			for (int i = 0; i < voicesTransferBuf.Count; i++) {
				_pendingUnusedSourceVoices.Enqueue(voicesTransferBuf[i]);
			}

			using var instancesBufThreaded = Pooling.TempList<XA2BaseSoundInstance>.Alloc();
			// A snapshot is taken under the lock and UpdateBuffers runs outside it, so Play and
			// HandleEvents are not blocked during buffer work.
			lock (_instancesThreaded) {
				instancesBufThreaded.AddRange(_instancesThreaded);
			}

			foreach (var inst in instancesBufThreaded) {
				inst.UpdateBuffers();
			}

			Thread.Sleep(UPDATE_INTERVAL_MS);
		}
	}

	/// <summary>
	/// Pools are keyed by WaveFormat equality. A new voice gets filtering enabled, a maximum
	/// frequency ratio of 1024 and no callback events, so its state has to be polled.
	/// </summary>
	internal SourceVoice AllocSourceVoice(WaveFormat format) {
		var pool = _unusedSourceVoices.GetOrAdd(format, static wf => new());
		if (pool.TryDequeue(out var sourceVoice)) {
			return sourceVoice;
		}
		sourceVoice = new SourceVoice(
			XAudio2,
			format,
			VoiceFlags.UseFilter,
			1024f,
			false
		);
		return sourceVoice;
	}

	/// <summary>
	/// Submits one silent end-of-stream block and starts the voice; buffers already queued play out
	/// first. Once BuffersQueued reaches 0, the updater moves the voice to its format's idle pool.
	/// </summary>
	internal void ReleaseSourceVoice(SourceVoice sourceVoice, WaveFormat format) {
		lock (_sourceVoiceResetBuf) {
			_sourceVoiceResetBuf.AudioBytes = format.BlockAlign;

			// Apparently SubmitSourceBuffer doesn't check for BuffersQueued against XAUDIO2_MAX_QUEUED_BUFFERS,
			// so we basically do the job ourselves, busy looping.
			if (sourceVoice.State.BuffersQueued >= 64) {
				// The spin blocks the caller while it holds the reset-buffer lock, until fewer
				// than 64 buffers are queued.
				var spinner = new SpinWait();
				do {
					spinner.SpinOnce();
				} while (sourceVoice.State.BuffersQueued >= 64);
			}

			sourceVoice.SubmitSourceBuffer(_sourceVoiceResetBuf, null);
			sourceVoice.Start();
		}

		// Enqueued after the lock is released; only the updater thread drains this queue while
		// running.
		_pendingUnusedSourceVoices.Enqueue((format, sourceVoice));
	}

	internal SharpDX.DataStream AllocDataStream(int bytes) {
		var pool = _unusedDataStreams.GetOrAdd(bytes, static b => new());
		if (pool.TryDequeue(out var stream)) {
			return stream;
		}
		// New streams are write-only, without read access. A pooled stream comes back with
		// Position 0 but with its old contents.
		return new SharpDX.DataStream(bytes, false, true);
	}

	internal void ReleaseDataStream(SharpDX.DataStream stream) {
		stream.Position = 0;
		// The indexer expects the pool that AllocDataStream created for this same size.
		var pool = _unusedDataStreams[(int)stream.Length];
		pool.Enqueue(stream);
	}

	internal XA2SimpleSoundInstance AllocSimpleSoundInstance() {
		if (_unusedSimpleSoundInstances.TryDequeue(out var inst)) {
			return inst;
		}
		return new XA2SimpleSoundInstance(this);
	}

	internal void ReleaseSimpleSoundInstance(XA2SimpleSoundInstance instance) {
		_unusedSimpleSoundInstances.Enqueue(instance);
	}

	internal XA2StreamingSoundInstance AllocStreamingSoundInstance() {
		if (_unusedStreamingSoundInstances.TryDequeue(out var inst)) {
			return inst;
		}
		return new XA2StreamingSoundInstance(this);
	}

	internal void ReleaseStreamingSoundInstance(XA2StreamingSoundInstance instance) {
		_unusedStreamingSoundInstances.Enqueue(instance);
	}

	internal XA2NullSoundInstance AllocNullSoundInstance() {
		if (_unusedNullSoundInstances.TryDequeue(out var inst)) {
			return inst;
		}
		return new XA2NullSoundInstance(this);
	}

	internal void ReleaseNullSoundInstance(XA2NullSoundInstance instance) {
		_unusedNullSoundInstances.Enqueue(instance);
	}

	internal int AllocOperationSet() {
		// Atomic, so concurrent callers get distinct values.
		return Interlocked.Increment(ref _nextOperationSet);
	}

	private static bool RegisterForCallbacksReplacement() {
		// Empty intentionally: returning false skips XAudio2's own RegisterForCallbacks.
		return false;
	}
}
