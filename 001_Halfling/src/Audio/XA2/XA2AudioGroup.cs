/*
 * Maps the engine's audio settings onto SharpDX XAudio2 and builds a tree of audio groups on top
 * of it. Extension methods turn filter types, filter settings and stream encodings into XAudio2
 * structures. Each XA2AudioGroup owns one submix voice that sends either to its parent group's
 * voice or, for a root group, to the manager's mastering voice. Volume and filter changes go
 * straight to that voice. Speed is multiplied down the tree into TotalSpeed and pushed to each
 * sound instance and subgroup. A group registers with the manager as an owned disposable when it
 * is built and unregisters when it is disposed.
 */
using SharpDX.Multimedia;
using SharpDX.XAudio2;
using System;
using System.Linq;
using System.Text;

namespace Halfling.Audio.XA2
{
    /// <summary>
    /// Thrown if there is no audio output device available.
    /// </summary>
    public class AudioUnavailableException : System.Exception
    {
        public AudioUnavailableException() : base("Audio output is unavailable.") { }
    }

    internal static class Extensions
    {
        /// <summary>
        /// Converts a FilterType to its SharpDX equivalent.
        /// </summary>
        public static SharpDX.XAudio2.FilterType ToXAudio2(this Halfling.Audio.FilterType ft)
        {
            // Any value without a case, such as an integer cast to the enum, throws instead of
            // falling back to a default filter.
            switch (ft)
            {
                case Halfling.Audio.FilterType.LowPass: return SharpDX.XAudio2.FilterType.LowPassFilter;
                case Halfling.Audio.FilterType.BandPass: return SharpDX.XAudio2.FilterType.BandPassFilter;
                case Halfling.Audio.FilterType.HighPass: return SharpDX.XAudio2.FilterType.HighPassFilter;
                case Halfling.Audio.FilterType.NotchFilter: return SharpDX.XAudio2.FilterType.NotchFilter;
                case Halfling.Audio.FilterType.LowPassOnePole: return SharpDX.XAudio2.FilterType.LowPassOnePoleFilter;
                case Halfling.Audio.FilterType.HighPassOnePole: return SharpDX.XAudio2.FilterType.HighPassOnePoleFilter;
                default: throw new ArgumentOutOfRangeException(nameof(ft), ft, null);
            }
        }

        /// <summary>
        /// Convers a FilterParams into SharpDX's FilterParameters structure.
        /// </summary>
        /// <param name="fp">A filter params. If set to null, a no-op is returned.</param>
        /// <param name="voiceSampleRate">The <i>input</i> sample rate of the voice the filter will be applied to.</param>
        public static FilterParameters ToXAudio2(this FilterParams? fp, int voiceSampleRate)
        {
            FilterParameters fpo;
            // A null filter becomes a low-pass with Frequency 1, the largest value the clamp below
            // allows, so the voice keeps passing the signal through.
            if (fp == null)
            {
                fpo.Type = SharpDX.XAudio2.FilterType.LowPassFilter;
                fpo.Frequency = 1;
                fpo.OneOverQ = 1;
            }
            else
            {
                fpo.Type = fp.Value.FilterType.ToXAudio2();

                // This was originally from the API docs:
                //      Frequency = 2 * sin((pi/6) * (F/(Fs*RU)))
                // but rearranged.
                fpo.Frequency = Mathx.Clamp01(2 * Mathx.Sin(MathF.PI * fp.Value.Frequency / voiceSampleRate));

                // OneOverQ is kept at most 1.5.
                fpo.OneOverQ = Mathx.Clamp(1f / fp.Value.QFactor, 0f, 1.5f);
            }

            return fpo;
        }

        /// <summary>
        /// Converts a SoundStreamEncoding to its SharpDX equivalent.
        /// </summary>
        public static WaveFormatEncoding ToXAudio2(this Halfling.Audio.SoundStreamEncoding encoding)
        {
            switch (encoding)
            {
                case Audio.SoundStreamEncoding.PCM: return WaveFormatEncoding.Pcm;
                case Audio.SoundStreamEncoding.IEEE_Float: return WaveFormatEncoding.IeeeFloat;
                default: throw new ArgumentOutOfRangeException(nameof(encoding), encoding, null);
            }
        }

        /// <summary>
        /// Gets a WaveFormat object that can be used to initialize the source voice.
        /// </summary>
        public static WaveFormat GetWaveFormat(this Halfling.Audio.SoundStream stream)
        {
            // The average bytes per second is rate × bytes per sample × channels. For 44100 Hz,
            // 16-bit stereo that is 44100·2·2 = 176400, and bits per sample is 2·8 = 16.
            return WaveFormat.CreateCustomFormat(stream.Encoding.ToXAudio2(),
                                                 stream.Frequency,
                                                 stream.ChannelCount,
                                                 stream.Frequency * stream.BytesPerSample * stream.ChannelCount,
                                                 stream.BytesPerBlock,
                                                 stream.BytesPerSample * 8);
        }
    }

    internal class XA2AudioGroup : AudioGroup
    {
        #region Properties

        public override float Volume
        {
            get { return _volume; }
            set
            {
                // A negative value throws. Setting the current value again skips the call into
                // XAudio2.
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "Volume must not be less than zero.");
                if (!value.Equals(_volume))
                {
                    _volume = value;
                    // Only the value sent to the voice is capped at 2^24. _volume keeps the
                    // caller's value, so the getter can report more than the voice gets. Operation
                    // set 0 applies the change at once.
                    _submixVoice.SetVolume(Mathx.Min(value, 16777216f), 0);
                }
            }
        }

        public override float Speed
        {
            get { return _speed; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "Speed must not be less than zero.");
                // Speed is not sent to the submix voice. It only changes TotalSpeed, which the
                // instances below read.
                if (!value.Equals(_speed))
                {
                    _speed = value;
                    UpdateTotalSpeed();
                }
            }
        }

        public override FilterParams? Filter
        {
            get { return _filter; }
            set
            {
                if (value != _filter)
                {
                    _filter = value;
                    // The filter uses the voice's input sample rate, which the constructor sets to
                    // the mastering voice's rate.
                    var xa2Params = value.ToXAudio2(_submixVoice.VoiceDetails.InputSampleRate);
                    _submixVoice.SetFilterParameters(xa2Params, 0);
                }
            }
        }


        #endregion

        #region Variables

        private readonly XA2AudioManager _aud;
        private readonly SubmixVoice _submixVoice;
        private readonly int _processingStage;
        /// <summary>
        /// Filled in by AddOwnedDisposable and handed back by ref to RemoveOwnedDisposable when the
        /// group is disposed.
        /// </summary>
        private WeakReference<IDisposable>? _weakReference;
        private float _volume = 1;
        private float _speed = 1;
        private FilterParams? _filter;


        /// <summary>
        /// Product of this group's Speed and the Speed of every ancestor. For example, 2 under a
        /// parent at 0.5 gives 1.
        /// </summary>
        internal float TotalSpeed { get; private set; } = 1;
        /// <summary>
        /// A one-element send list that targets this group's submix voice. Child groups pass it to
        /// SetOutputVoices so they feed into this group.
        /// </summary>
        internal VoiceSendDescriptor[] VoiceSendDescriptors { get; }

        #endregion

        #region Creation

        public XA2AudioGroup(XA2AudioManager aud, string name, AudioGroup? parent) : base(name, parent)
        {
            _aud = aud;

            // The cast throws if the parent is a group from another backend. A null parent stays
            // null.
            var xaParent = (XA2AudioGroup)parent;

            // Root groups take the highest stage, and each child takes one below its parent.
            // XAudio2 needs a submix voice to send only to a voice of a later stage.
            _processingStage = xaParent == null ? int.MaxValue : xaParent._processingStage - 1;
            // _speed is still 1 here, so a new child simply copies its parent's TotalSpeed.
            if (xaParent != null) TotalSpeed = _speed * xaParent.TotalSpeed;
            // The voice matches the mastering voice's channel count and rate. UseFilter is needed
            // for SetFilterParameters in the Filter setter to work.
            _submixVoice = new SubmixVoice(
                aud.XAudio2, aud.MasteringVoice.VoiceDetails.InputChannelCount,
                aud.MasteringVoice.VoiceDetails.InputSampleRate,
                SubmixVoiceFlags.UseFilter, _processingStage);
            if (parent != null)
                _submixVoice.SetOutputVoices(((XA2AudioGroup)parent).VoiceSendDescriptors);
            else
                _submixVoice.SetOutputVoices(new VoiceSendDescriptor(aud.MasteringVoice!));

            VoiceSendDescriptors = new[] { new VoiceSendDescriptor(_submixVoice) };

            _aud.AddOwnedDisposable(this, out _weakReference);
        }

        /// <summary>
        /// The finalizer path skips destroying the voice and only unregisters and runs the base
        /// cleanup.
        /// </summary>
        ~XA2AudioGroup()
        {
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            // The native voice is destroyed only on an explicit Dispose.
            if (disposing)
            {
                GC.SuppressFinalize(this);

                _submixVoice.DestroyVoice();
                _submixVoice.Dispose();
            }

            // Runs on both the Dispose and finalizer paths, so the manager drops this group either
            // way.
            _aud.RemoveOwnedDisposable(ref _weakReference);
            base.Dispose(disposing);
        }
        #endregion

        internal void AddInstance(XA2BaseSoundInstance instance)
        {
            base.AddInstance(instance);
        }

        internal void RemoveInstance(XA2BaseSoundInstance instance)
        {
            base.RemoveInstance(instance);
        }

        /// <summary>
        /// This group's TotalSpeed must be set before instances and subgroups are updated, because
        /// each subgroup multiplies by it when it recurses.
        /// </summary>
        private void UpdateTotalSpeed()
        {
            TotalSpeed = Speed;
            if (ParentGroup != null) TotalSpeed *= ((XA2AudioGroup)ParentGroup).TotalSpeed;

            foreach (var inst in Instances)
                ((XA2BaseSoundInstance)inst).UpdateVoiceSpeed(true);

            foreach (var grp in SubGroups)
                ((XA2AudioGroup)grp).UpdateTotalSpeed();
        }
    }
}
