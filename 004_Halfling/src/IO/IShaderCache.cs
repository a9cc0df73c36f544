using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Halfling.IO;

/// <summary>
/// Stores compiled shaders between runs, keyed by their source files and a cache buster, so
/// unchanged shaders are not compiled again.
/// </summary>
public interface IShaderCache {
    /// <summary>
    /// Gets the compiled shader stored for these sources, if there is one.
    /// </summary>
    bool TryGetCachedShader(IEnumerable<AbsolutePath>? filepaths, string? cacheBuster, [MaybeNullWhen(false)] out byte[] data);

    /// <summary>
    /// Stores a compiled shader for these sources.
    /// </summary>
    void PutCachedShader(IEnumerable<AbsolutePath>? filepaths, string? cacheBuster, byte[] data);

    /// <summary>
    /// Removes the entry for these sources, e.g. when it turned out to be unusable.
    /// </summary>
    void DeleteCachedShader(IEnumerable<AbsolutePath>? filepaths, string? cacheBuster);
}
