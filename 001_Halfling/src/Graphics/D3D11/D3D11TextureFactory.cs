/*
 * Turns texture data and settings into D3D11Texture objects for one graphics manager, and reports
 * whether that device needs power-of-two texture sizes.
 */
using System;
using Halfling.Geometry;

namespace Halfling.Graphics.D3D11;

internal class D3D11TextureFactory : TextureFactory
{
    private readonly D3D11GraphicsManager _gfx;

    public D3D11TextureFactory(D3D11GraphicsManager gfx)
    {
        if (gfx is null)
            throw new ArgumentNullException(nameof(gfx));

        _gfx = gfx;
    }

    protected override Texture CreateTexture(TextureData data, bool ownsData, Texture.CreationParameters createParams,
        TextureSampleMode sampleMode, TextureUVMode uMode, TextureUVMode vMode, PerformanceMode perfMode,
        IntVector2 sourceSize)
    {
        // The sampler modes go through the texture's validating setters, so undefined enum values
        // throw here.
        return new D3D11Texture(_gfx, data, ownsData, createParams, perfMode, sourceSize)
        {
            SampleMode = sampleMode,
            UMode = uMode,
            VMode = vMode
        };
    }

    protected override bool RequirePow2Textures() => _gfx.Capabilities.RequiresPowerOf2Textures;
}
