using System;
using System.Collections;
using System.Collections.Generic;
using Halfling.IO;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;

namespace Halfling.Audio
{
    /// <summary>
    /// Loads sounds for an <see cref="AudioManager"/> and lists those it loaded.
    /// <para>As a serializer it writes and reads sounds in object text, as
    /// <see cref="Graphics.TextureFactory"/> does textures: as the file's path, or as a group with
    /// <c>File</c> and <c>StreamingMode</c>. An <see cref="ISoundEffect"/> given as a sound is a
    /// <see cref="SoundEffect"/> of that one sound; one given as a group with <c>Sounds</c> is read
    /// as a <see cref="SoundEffect"/>.</para>
    /// </summary>
    public abstract class SoundFactory : IEnumerable<Sound>, IBaseSerializer<ObjectTextSerializer, IOTNode>, IBaseDeserializer<ObjectTextSerializer, IOTNode>
    {
        private readonly List<Sound> _sounds = new List<Sound>();

        /// <summary>
        /// Loads a sound file (any extension <see cref="SoundStream.FromFile"/> reads).
        /// </summary>
        public Sound Load(AbsolutePath filepath, StreamingMode streamingMode = StreamingMode.Auto, StreamingSoundConfig? streamingConfig = null)
        {
            if (filepath == null) throw new ArgumentNullException(nameof(filepath));

            var stream = SoundStream.FromFile((string)filepath);
            Sound sound;
            try
            {
                sound = CreateSound(stream, true, filepath, streamingMode, streamingConfig ?? StreamingSoundConfig.Default);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            lock (_sounds)
                _sounds.Add(sound);
            return sound;
        }

        /// <summary>
        /// Creates the sound of a stream; with <paramref name="ownsStream"/> the sound closes the
        /// stream when done with it.
        /// </summary>
        protected abstract Sound CreateSound(SoundStream stream, bool ownsStream, AbsolutePath filepath, StreamingMode streamingMode,
            StreamingSoundConfig streamingConfig);

        public IEnumerator<Sound> GetEnumerator()
        {
            Sound[] sounds;
            lock (_sounds)
                sounds = _sounds.ToArray();
            return ((IEnumerable<Sound>)sounds).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// A sound already loaded from the file with the same streaming mode and not disposed, or
        /// else a newly loaded one, so a file that rules name many times is loaded once.
        /// </summary>
        private Sound LoadExisting(AbsolutePath filepath, StreamingMode streamingMode)
        {
            lock (_sounds)
            {
                foreach (var sound in _sounds)
                {
                    if (!sound.IsDisposed && sound.CreateParams.Filepath == filepath && sound.CreateParams.StreamingMode == streamingMode)
                        return sound;
                }
            }
            return Load(filepath, streamingMode);
        }

        bool IBaseSerializer<ObjectTextSerializer, IOTNode>.CanWrite(Type type)
        {
            return typeof(Sound).IsAssignableFrom(type) || type == typeof(ISoundEffect) || type == typeof(SoundEffect);
        }

        void IBaseSerializer<ObjectTextSerializer, IOTNode>.Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            if (node == null) throw new ArgumentNullException(nameof(node));

            // An effect of one sound at the plain volume and speed is written as that sound.
            if (obj is SoundEffect effect)
            {
                if (effect.Sounds == null || effect.Sounds.Length != 1 || effect.VolumeRange != new Range<float>(1f, 1f) || effect.SpeedRange != new Range<float>(1f, 1f))
                {
                    s.ReflectiveWrite(node, effect, progressTracker);
                    return;
                }
                obj = effect.Sounds[0];
            }

            var createParams = ((Sound)obj).CreateParams;
            if (createParams.Filepath == null) throw new SerializeException("Cannot serialize a sound that was not loaded from a file.");
            if (node is OTFieldNode && createParams.StreamingMode == StreamingMode.Auto)
            {
                s.Write(node, createParams.Filepath, WriteFlags.None);
                return;
            }

            var group = node as OTGroupNode ?? OTGroupNode.Replace(node);
            s.WriteToPath(group, "File", createParams.Filepath);
            if (createParams.StreamingMode != StreamingMode.Auto || group.Contains("StreamingMode"))
                s.WriteToPath(group, "StreamingMode", createParams.StreamingMode);
        }

        bool IBaseDeserializer<ObjectTextSerializer, IOTNode>.CanRead(Type type)
        {
            return type == typeof(Sound) || type == typeof(ISoundEffect);
        }

        /// <summary>
        /// A file named again with the same streaming mode gives the sound already loaded.
        /// </summary>
        object IBaseDeserializer<ObjectTextSerializer, IOTNode>.Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            if (node == null) throw new ArgumentNullException(nameof(node));

            var group = node as OTGroupNode;
            if (type == typeof(ISoundEffect) && group != null && group.Contains("Sounds"))
                return s.Read<SoundEffect>(node, ReadFlags.None, progressTracker);

            Sound sound;
            if (group == null)
                sound = LoadExisting(s.Read<AbsolutePath>(node), StreamingMode.Auto);
            else
                sound = LoadExisting(s.Read<AbsolutePath>(group["File"]),
                    group.Contains("StreamingMode") ? s.Read<StreamingMode>(group["StreamingMode"]) : StreamingMode.Auto);

            if (type == typeof(ISoundEffect))
                return new SoundEffect { Sounds = new[] { sound } };
            return sound;
        }
    }
}
