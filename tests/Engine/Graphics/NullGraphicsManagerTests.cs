using System;
using System.IO;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Null;
using Halfling.ObjectText;
using Halfling.Platforms;
using Halfling.Serialization.ObjectText;
using Halfling.Windows;
using Halfling.Windows.Null;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using Color = Halfling.Graphics.Color;

namespace Tests.Engine.Graphics;

// In the Gui collection, since the circle test sets the application's graphics.
[Collection("Gui")]
public class NullGraphicsManagerTests : IDisposable
{
    private readonly string _pngPath = Path.Combine(Path.GetTempPath(), $"gfxtest_{Guid.NewGuid():N}.png");
    private readonly NullGraphicsManager _gfx = new(new NullWindow(WindowMode.Windowed, IntVector2.Zero, new IntVector2(640, 480), default,
        false, VSyncMode.Off, AntialiasMode.Off, 0, 0, "test"));

    public NullGraphicsManagerTests()
    {
        // A 4x2 image: the top row red, green, blue, half-transparent white; the bottom row magenta.
        using var image = new Image<Rgba32>(4, 2, new Rgba32(255, 0, 255, 255));
        image[0, 0] = new Rgba32(255, 0, 0, 255);
        image[1, 0] = new Rgba32(0, 255, 0, 255);
        image[2, 0] = new Rgba32(0, 0, 255, 255);
        image[3, 0] = new Rgba32(255, 255, 255, 128);
        image.SaveAsPng(_pngPath);
    }

    public void Dispose()
    {
        _gfx.Dispose();
        File.Delete(_pngPath);
    }

    [Fact]
    public void LoadedPngKeepsItsSizeAndPixels()
    {
        var tex = _gfx.Textures.Load(_pngPath, mipLevels: 1, perfMode: PerformanceMode.Static);

        Assert.Equal(new IntVector2(4, 2), tex.Size);
        Assert.Equal(new IntVector2(4, 2), tex.ActualSize);
        Assert.Equal(1, tex.MipLevels);
        Assert.Equal(new IntColor(0, 255, 0, 255), tex[1, 0]);
        Assert.Equal(new IntColor(255, 255, 255, 128), tex[3, 0]);
        Assert.Equal(new IntColor(255, 0, 255, 255), tex[2, 1]);

        // The same file with the same options gives the same texture; other options load it again.
        Assert.Same(tex, _gfx.Textures.Load(_pngPath, mipLevels: 1, perfMode: PerformanceMode.Static));
        Assert.NotSame(tex, _gfx.Textures.Load(_pngPath, mipLevels: 2, perfMode: PerformanceMode.Static));

        // A texture set to a pixel reads it back.
        tex[0, 1] = IntColor.White;
        Assert.Equal(IntColor.White, tex[0, 1]);
    }

    [Fact]
    public void LoadOptionsProcessThePixels()
    {
        // The color key turns green transparent; a full mip chain of 4x2 has 3 levels, each pixel
        // of level 1 averaging the 2x2 pixels above it.
        var tex = _gfx.Textures.Load(_pngPath, colorKey: new IntColor(0, 255, 0, 255), perfMode: PerformanceMode.Static);

        Assert.Equal(IntColor.Zero, tex[1, 0]);
        Assert.Equal(3, tex.MipLevels);
        Assert.Equal(new IntVector2(2, 1), tex.GetMipLevelSize(1));
        Assert.Equal(new IntColor(191, 0, 128, 191), tex[0, 0, 1]);
    }

    [Fact]
    public void RenderTargetHasEachOfItsMipLevels()
    {
        // A full mip chain of 8x4 has 4 levels; every level reads back blank, whichever is read first.
        using var rt = _gfx.CreateRenderTarget(new IntVector2(8, 4), mipLevels: 0);
        Assert.Equal(IntColor.Zero, rt[1, 1, 1]);
        Assert.Equal(new IntVector2(4, 2), rt.GetMipLevelSize(1));
        using var data = rt.ToData();
        Assert.Equal(IntColor.Zero, data[7, 3, 0]);
        Assert.Equal(IntColor.Zero, data[0, 0, 3]);
    }

    [Fact]
    public void GraphicsArrayMayBeDisposedTwice()
    {
        // Dispose may be called again, as by a CircleRenderer disposed twice; it frees the memory once.
        var array = _gfx.CreateGraphicsArray<Quad>(4, PerformanceMode.Dynamic);
        array.Dispose();
        array.Dispose();
        using var other = _gfx.CreateGraphicsArray<Quad>(4, PerformanceMode.Dynamic);
        other[3] = default;
    }

    [Fact]
    public void CircleRendererGradientRoundTripsThroughObjectText()
    {
        // The circle's default shader is made from the application's graphics on first use.
        var graphics = Halfling.App.Graphics;
        Halfling.App.Graphics ??= _gfx;
        var file = new OTFile();
        new ObjectTextSerializer().Write(file, new CircleRenderer { InnerVertexColor = Color.White, OuterVertexColor = Color.Zero });
        var copy = new ObjectTextSerializer().Read<CircleRenderer>(new OTFile(new StringReader(file.GetDefiningText())));
        Halfling.App.Graphics = graphics;
        Assert.Equal((Color.White, Color.Zero), (copy.InnerVertexColor, copy.OuterVertexColor));
    }
}
