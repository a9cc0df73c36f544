/*
 * Compiles HLSL source, read from a file or given as bytes, into a D3D11Shader. Both entry points
 * are compiled from the same source, with profiles chosen from the device's feature level, and the
 * two bytecodes go to the shader, which reflects its constants from them. Compiler failures throw
 * a ShaderCompileException that names the file when there is one.
 */
using System;
using System.IO;
using Halfling.IO;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;

namespace Halfling.Graphics.D3D11;

/// <summary>
/// Compiles HLSL source into <see cref="D3D11Shader"/>s, with the vertex and pixel shader profiles
/// of the device's feature level.
/// </summary>
internal class D3D11ShaderFactory : ShaderFactory
{
    private readonly D3D11GraphicsManager _gfx;

    public D3D11ShaderFactory(D3D11GraphicsManager gfx)
    {
        if (gfx is null)
            throw new ArgumentNullException(nameof(gfx));

        _gfx = gfx;
    }

    protected override Shader LoadShader(AbsolutePath filepath, string vertexEntryPoint, string pixelEntryPoint)
    {
        // The path is kept so compiler messages and exceptions can name the file.
        byte[] source = File.ReadAllBytes(filepath.ToString());
        return Compile(source, filepath, vertexEntryPoint, pixelEntryPoint);
    }

    protected override Shader CreateShader(byte[] textBytes, string vertexEntryPoint, string pixelEntryPoint)
    {
        // Without a path the compiler gets "unknown" as the source name, and errors carry only the
        // entry point.
        return Compile(textBytes, null, vertexEntryPoint, pixelEntryPoint);
    }

    private D3D11Shader Compile(byte[] source, AbsolutePath? filepath, string vertexEntryPoint, string pixelEntryPoint)
    {
        // Profiles are chosen on each compile, so the level of the current device decides them:
        // Level_10_1 gives vs_4_1 and ps_4_1.
        GetProfiles(_gfx.Device.FeatureLevel, out string vertexProfile, out string pixelProfile);
        byte[] vertexBytecode = CompileStage(source, filepath, vertexEntryPoint, vertexProfile);
        byte[] pixelBytecode = CompileStage(source, filepath, pixelEntryPoint, pixelProfile);
        return new D3D11Shader(_gfx, new Shader.CreationParameters(filepath!, vertexEntryPoint, pixelEntryPoint), vertexBytecode, pixelBytecode);
    }

    /// <summary>
    /// Compiles one entry point; compiler errors throw a <see cref="ShaderCompileException"/>.
    /// </summary>
    private static byte[] CompileStage(byte[] source, AbsolutePath? filepath, string entryPoint, string profile)
    {
        var flags = ShaderFlags.OptimizationLevel3;
        using (var result = ShaderBytecode.Compile(source, entryPoint, profile, flags, EffectFlags.None, filepath?.ToString() ?? "unknown"))
        {
            // Missing bytecode counts as a failure even when the compiler reports no error;
            // result.Message carries the compiler's output.
            if (result.HasErrors || result.Bytecode is null)
            {
                throw filepath is null
                    ? new ShaderCompileException(entryPoint, result.Message)
                    : new ShaderCompileException(filepath, entryPoint, result.Message);
            }
            return result.Bytecode.Data;
        }
    }

    /// <summary>
    /// Shader model 5 from feature level 11, 4.1 and 4 on level 10.1 and 10, and the level 9
    /// variants of 4 below that.
    /// </summary>
    private static void GetProfiles(FeatureLevel level, out string vertexProfile, out string pixelProfile)
    {
        // Every level not listed, 11 and above included, falls to 5_0; Level_9_2 uses the 9_1
        // profiles.
        string suffix = level switch
        {
            FeatureLevel.Level_9_1 or FeatureLevel.Level_9_2 => "4_0_level_9_1",
            FeatureLevel.Level_9_3 => "4_0_level_9_3",
            FeatureLevel.Level_10_0 => "4_0",
            FeatureLevel.Level_10_1 => "4_1",
            _ => "5_0",
        };
        vertexProfile = "vs_" + suffix;
        pixelProfile = "ps_" + suffix;
    }
}
