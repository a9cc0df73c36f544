// Stand-in for SharpDX.XAudio2 (the XAudio2 sound device API), which no served package provides.
// It has the members 001_Halfling calls and no device behind it: voices take every call and consume submitted buffers at once without playing them.
using System;
using SharpDX.Multimedia;

namespace SharpDX.XAudio2
{
    public enum XAudio2Flags { None = 0 }

    public enum ProcessorSpecifier { DefaultProcessor = 1 }

    public enum XAudio2Version { Default = 0 }

    [Flags]
    public enum VoiceFlags { None = 0, UseFilter = 8 }

    [Flags]
    public enum SubmixVoiceFlags { None = 0, UseFilter = 8 }

    [Flags]
    public enum BufferFlags { None = 0, EndOfStream = 64 }

    public enum FilterType { LowPassFilter, BandPassFilter, HighPassFilter, NotchFilter, LowPassOnePoleFilter, HighPassOnePoleFilter }

    public struct FilterParameters
    {
        public FilterType Type;
        public float Frequency;
        public float OneOverQ;
    }

    public struct PerformanceData
    {
        public int GlitchesSinceEngineStarted;
    }

    public struct VoiceDetails
    {
        public int InputChannelCount;
        public int InputSampleRate;
    }

    public struct VoiceState
    {
        public int BuffersQueued;
        public long SamplesPlayed;
    }

    public class XAudio2 : IDisposable
    {
        public XAudio2(XAudio2Flags flags, ProcessorSpecifier processor, XAudio2Version version)
        {
            this.RegisterForCallbacks(this);
        }

        public PerformanceData PerformanceData => default;

        public void StopEngine()
        {
        }

        public void Dispose()
        {
        }

        // The device's own registration for engine callbacks; there is no engine to register with.
        private void RegisterForCallbacks(object callback)
        {
        }
    }

    public class AudioBuffer
    {
        public IntPtr AudioDataPointer { get; set; }
        public int AudioBytes { get; set; }
        public BufferFlags Flags { get; set; }
        public int LoopCount { get; set; }
        public int PlayBegin { get; set; }
    }

    public abstract class Voice : IDisposable
    {
        protected Voice(int inputChannels, int inputSampleRate)
        {
            this.VoiceDetails = new VoiceDetails { InputChannelCount = inputChannels, InputSampleRate = inputSampleRate };
        }

        public VoiceDetails VoiceDetails { get; }

        public void SetVolume(float volume, int operationSet = 0)
        {
        }

        public void SetFilterParameters(FilterParameters parameters, int operationSet = 0)
        {
        }

        public void SetOutputVoices(params VoiceSendDescriptor[] outputVoices)
        {
        }

        public void DestroyVoice()
        {
        }

        public void Dispose()
        {
        }
    }

    public class VoiceSendDescriptor
    {
        public VoiceSendDescriptor(Voice outputVoice)
        {
        }
    }

    public class MasteringVoice : Voice
    {
        public MasteringVoice(XAudio2 device, int inputChannels, int inputSampleRate) : base(inputChannels, inputSampleRate)
        {
        }
    }

    public class SubmixVoice : Voice
    {
        public SubmixVoice(XAudio2 device, int inputChannels, int inputSampleRate, SubmixVoiceFlags flags, int processingStage)
            : base(inputChannels, inputSampleRate)
        {
        }
    }

    public class SourceVoice : Voice
    {
        private float _frequencyRatio = 1;

        public SourceVoice(XAudio2 device, WaveFormat sourceFormat, VoiceFlags flags, float maxFrequencyRatio, bool enableCallbackEvents)
            : base(sourceFormat.Channels, sourceFormat.SampleRate)
        {
        }

        /// <summary>Submitted buffers are consumed at once, so none stay queued and no sample is played.</summary>
        public VoiceState State => default;

        public void SubmitSourceBuffer(AudioBuffer buffer, uint[] decodedXMWAPacketInfo)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void FlushSourceBuffers()
        {
        }

        public void ExitLoop()
        {
        }

        public void SetFrequencyRatio(float ratio, int operationSet = 0) => this._frequencyRatio = ratio;

        public void GetFrequencyRatio(out float ratio) => ratio = this._frequencyRatio;
    }
}
