/*
 * Builds a temporary folder holding a small PNG and a silent wave file. It then reads a rules file
 * that names assets by relative path, using a serializer wired to null graphics and audio
 * factories, and checks the loaded texture, sprite, shaders, sounds and effects. Next it writes
 * the rules back, reads them again, and checks that a texture made in memory can't be written. The
 * folder is removed in a finally block whatever the outcome.
 */
using System.IO;
using Halfling.Audio;
using Halfling.Audio.Null;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Null;
using Halfling.Graphics.Text;
using Halfling.IO;
using Halfling.ObjectText;
using Halfling.Platforms;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Halfling.Windows;
using Halfling.Windows.Null;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using Color = Halfling.Graphics.Color;

namespace Tests.Engine.Serialization;

/// <summary>
/// Rules files name their images, shaders, fonts and sounds by file, relative to the rules file;
/// the factories registered with the serializer read and write them.
/// </summary>
public class AssetReferenceTests
{
    [ReflectiveSerialization(Explicit = true)]
    public class AssetRules
    {
        [Serialize] public Texture Image;
        [Serialize] public ISprite Icon;
        [Serialize] public Shader Glow;
        [Serialize] public Shader Ghost;
        [Serialize] public Font Font;
        [Serialize] public Sound Click;
        [Serialize] public ISoundEffect Ping;
        [Serialize] public ISoundEffect Alarm;
    }

    [Fact]
    public void RulesNameAssetsByFileRelativeToTheRulesFile()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // A null 640x480 window backs the graphics manager, which the using declaration disposes
        // when the method ends.
        using var gfx = new NullGraphicsManager(new NullWindow(WindowMode.Windowed, IntVector2.Zero, new IntVector2(640, 480), default,
            false, VSyncMode.Off, AntialiasMode.Off, 0, 0, "test"));
        var audio = new NullAudioManager();
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "images"));
            Directory.CreateDirectory(Path.Combine(dir, "sounds"));
            // The 4x2 image size is what the sprite's Size is checked against below.
            using (var image = new Image<Rgba32>(4, 2))
                image.SaveAsPng(Path.Combine(dir, "images", "a.png"));
            WriteSilentWave(Path.Combine(dir, "sounds", "click.wav"));
            string rulesPath = Path.Combine(dir, "rules.rules");
            File.WriteAllText(rulesPath, """
                Image = "images/a.png"
                Icon { Texture = "images/a.png"; VertexColor = [1, 0, 0, 1] }
                Glow = "shaders/glow.hlsl"
                Ghost { File = "shaders/glow.hlsl"; PixelEntryPoint = "ghost" }
                Font = "fonts/main.fnt"
                Click = "sounds/click.wav"
                Ping = "sounds/click.wav"
                Alarm { Sounds = ["sounds/click.wav", "sounds/click.wav"]; VolumeRange { Min = 0.5; Max = 1 } }
                """);

            var s = new ObjectTextSerializer();
            // Each factory is registered both ways, so the same serializer turns names into assets
            // on Read and assets back into names on Write.
            foreach (object factory in new object[] { gfx.Textures, gfx.Shaders, gfx.Fonts, audio.Sounds })
            {
                s.RegisterCustomSerializer(factory);
                s.RegisterCustomDeserializer(factory);
            }
            // Opening the rules by path gives the base that relative names such as images/a.png
            // resolve against.
            var rules = s.Read<AssetRules>(new OTFile(rulesPath));

            Assert.Equal(new AbsolutePath(Path.Combine(dir, "images", "a.png")), rules.Image.CreateParams.FilePath);
            // A sprite shows the whole texture at its size.
            Assert.Same(rules.Image, rules.Icon.Texture);
            Assert.Equal(new Vector2(4, 2), rules.Icon.Size);
            // VertexColor = [1, 0, 0, 1] reads as red, while Color was not given and stays white.
            Assert.Equal(Color.Red, rules.Icon.VertexColor);
            Assert.Equal(Color.White, rules.Icon.Color);
            Assert.Equal(new AbsolutePath(Path.Combine(dir, "shaders", "glow.hlsl")), rules.Glow.CreateParams.FilePath);
            Assert.Equal("ghost", rules.Ghost.CreateParams.PixelEntryPoint);
            // Ghost names the same file as Glow but a different pixel entry point, so it is a
            // separate shader.
            Assert.NotSame(rules.Glow, rules.Ghost);
            // A file named twice is loaded once; a sound given for a sound effect is an effect of it.
            Assert.Same(rules.Click, rules.Ping.Sound);
            Assert.Equal(2, rules.Alarm.Sounds.Count);
            Assert.Equal(0.5f, rules.Alarm.VolumeRange.Min);

            // Written back into the same file, the paths are relative to it again.
            var file = new OTFile(rulesPath);
            // The file is bound to rulesPath, so written asset names are made relative to its
            // folder and no part of dir appears in the text.
            s.Write(file, rules);
            string text = file.GetDefiningText();
            Assert.Contains("images/a.png", text);
            Assert.Contains("fonts/main.fnt", text);
            Assert.DoesNotContain(dir, text);
            var reread = s.Read<AssetRules>(file);
            // Reading again yields the very Ghost shader from the first read, so the same file and
            // entry point map to one shader.
            Assert.Same(rules.Ghost, reread.Ghost);
            Assert.Equal(Color.Red, reread.Icon.VertexColor);

            // A texture made in memory has no file to name.
            rules.Image = gfx.Textures.Create(new IntVector2(2, 2));
            Assert.Throws<SerializeException>(() => s.Write(new OTFile(rulesPath), rules));
        }
        finally
        {
            // A recursive delete clears the images and sounds subfolders too.
            Directory.Delete(dir, true);
        }
    }

    /// <summary>A 16-bit mono PCM wave file of four silent samples.</summary>
    private static void WriteSilentWave(string path)
    {
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        // The RIFF size counts the bytes after it: 36 for the WAVE tag, the format chunk and the
        // data header, plus 8 bytes of samples.
        writer.Write(36 + 8);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        // At 8000 samples a second and 2 bytes per mono sample, the byte rate is 16000 and the
        // block align is 2.
        writer.Write(8000);
        writer.Write(16000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        // Eight zero bytes are the four 16-bit samples.
        writer.Write(8);
        writer.Write(new byte[8]);
    }
}
