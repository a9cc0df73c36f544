/*
 * Checks ShaderConstantCollection lookups by ID alone and by ID with type,
 * TextureData.CreateMipmaps averaging in plain and sRGB space, and GraphicsList copying between
 * overlapping ranges of its own backing array. The list test runs on a NullGraphicsManager over a
 * 640x480 NullWindow.
 */
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Null;
using Halfling.Platforms;
using Halfling.Windows;
using Halfling.Windows.Null;
using Xunit;

namespace Tests.Engine.Graphics;

public class GraphicsDataTests
{
    [Fact]
    public void ShaderConstantsByIdAlone_FindTheirKind_AndAColorFillsAVector4()
    {
        var tint = ShaderConstantID.Allocate("_testTint", ShaderConstantType.Vector4);
        var lerp = ShaderConstantID.Allocate("_testLerp", ShaderConstantType.Float);
        var constants = new ShaderConstantCollection();

        // A Color given for a Vector4 constant is stored as its channels.
        constants[tint, ShaderConstantType.Vector4] = new Color(0.1f, 0.2f, 0.3f, 0.4f);
        Assert.Equal(new Vector4(0.1f, 0.2f, 0.3f, 0.4f), constants.Vector4Constants[tint]);

        // A new ID takes the kind of its value; a known one keeps the kind it has.
        constants[lerp] = 2.5f;
        Assert.Equal(2.5f, constants.FloatConstants[lerp]);
        constants[tint] = Color.White;
        Assert.Equal(new Vector4(1, 1, 1, 1), constants[tint]);
        // Writing the tint again replaced its value, so only two constants exist.
        Assert.Equal(2, constants.Count);

        // An ID that was allocated but never set is not in the collection.
        Assert.Throws<KeyNotFoundException>(() => constants[ShaderConstantID.Allocate("_testMissing", ShaderConstantType.Float)]);
    }

    [Fact]
    public void CreateMipmaps_AddsLevelsKeepingTheImage_AveragingSrgbInLinearLight()
    {
        using var data = new TextureData(new IntVector2(2, 2), 1);
        data[0, 0] = data[1, 1] = new IntColor(255, 255, 255, 255);
        data[1, 0] = data[0, 1] = new IntColor(0, 0, 0, 255);

        // Level 1 of a 2x2 black and white checkerboard averages 255 and 0 to 127.5, stored as
        // 128.
        data.CreateMipmaps(0, linearLightSpace: true, sRGB: false);
        Assert.Equal(2, data.MipLevels);
        Assert.Equal(new IntColor(255, 255, 255, 255), data[1, 1]);
        Assert.Equal(new IntColor(128, 128, 128, 255), data[0, 0, 1]);

        // Half the light of white, sRGB-encoded, is brighter than the half of the stored values.
        data.CreateMipmaps(2, linearLightSpace: true, sRGB: true);
        Assert.Equal(new IntColor(188, 188, 188, 255), data[0, 0, 1]);
    }

    [Fact]
    public void GraphicsListCopiesOverlappingRangesWithinItsOwnArray()
    {
        using var gfx = new NullGraphicsManager(new NullWindow(WindowMode.Windowed, IntVector2.Zero, new IntVector2(640, 480), default,
            false, VSyncMode.Off, AntialiasMode.Off, 0, 0, "test"));
        using var list = new GraphicsList<Seg>(gfx, 2);
        for (int i = 0; i < 3; i++)
            list.Add(new Seg(new Segment(new Vector2(i, 0), new Vector2(i, 1))));
        // Appends two default items, so the count goes from 3 to 5.
        list.AddRange(2);
        Assert.Equal(5, list.Count);
        Assert.Equal(default, list[4]);

        // Items 0 to 2 move into slots 1 to 3 of the same array; the copy must read each source
        // item before it is overwritten, giving 0, 0, 1, 2 rather than 0, 0, 0, 0.
        list.CopyTo(0, list.InternalArray!, 1, 3);

        Assert.Equal(new[] { 0f, 0f, 1f, 2f }, new[] { list[0].V1.Location.X, list[1].V1.Location.X, list[2].V1.Location.X, list[3].V1.Location.X });
    }
}
