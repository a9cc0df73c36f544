/*
 * The abstract base each operating-system backend derives from to supply windows, graphics, input,
 * audio, clipboard, special folders, system info and error display. Create resolves the backend
 * for the current or given OS by assembly and type name through reflection, so this code holds no
 * compile-time reference to any backend. Only Windows is mapped, and other OS values throw. The
 * backend is built with its parameterless constructor, and Dispose does nothing unless a backend
 * overrides it.
 */
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.IO;
using Halfling.Windows;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Halfling.Platforms;

public abstract class Platform : IDisposable {
    /// <summary>
    /// Every OS but Windows throws NotSupportedException, including the other values GetOSPlatform
    /// can return.
    /// </summary>
    public static Platform Create(OSPlatform os) {
        if (os == OSPlatform.Windows)
            return CreatePlatform("HalflingPlatformWDX", "Halfling.Platforms.Win32.Win32Platform");

        throw new NotSupportedException($"OSPlatform {os} is not supported.");
    }

    public static Platform Create() {
        return Create(GetOSPlatform());
    }

    /// <summary>
    /// Tests Windows, OSX, Linux and FreeBSD in that order and returns the first match; any other
    /// OS throws InvalidOperationException.
    /// </summary>
    public static OSPlatform GetOSPlatform() {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return OSPlatform.Windows;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return OSPlatform.OSX;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return OSPlatform.Linux;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
            return OSPlatform.FreeBSD;

        throw new InvalidOperationException("Unable to determins the OSPlatform for the current operating system.");
    }

    public abstract MachineID MachineID { get; }

    public virtual void Dispose() {
    }

    public abstract Window CreateWindow(WindowMode windowMode = WindowMode.ResizableWindow, IntVector2 windowedLocation = default,
                                        IntVector2 windowedSize = default, ScreenMode fullScreenMode = default, bool maximized = false,
                                        VSyncMode vSync = VSyncMode.Off, AntialiasMode antialiasMode = AntialiasMode.Disable, int adapterIndex = 0,
                                        int monitorIndex = 0, string caption = "Halfling Application", string? iconFile = null, bool ignoreDisplayDpi = false, bool gfxDebug = false);

    public abstract GraphicsManager CreateGraphicsManager(Window window);

    public abstract InputManager CreateInputManager(Window window);

    public abstract AudioManager CreateAudioManager();

    public abstract void ShowError(string message, string details, AbsolutePath? logFile = null);

    /// <summary>
    /// Throwing form of TryGetSpecialFolder: a false result becomes NotSupportedException, and a
    /// true result is taken to carry a non-null path.
    /// </summary>
    public AbsolutePath GetSpecialFolder(SpecialFolder specialFolder) {
        if (TryGetSpecialFolder(specialFolder, out var path))
            return path!;

        throw new NotSupportedException($"The operating system does not support the '{specialFolder}' special folder.");
    }

    public abstract SystemInfo GetSystemInfo();

    public abstract string? GetClipboardText();

    public abstract void SetClipboardText(string? text);

    public abstract TextureData? GetClipboardImage();

    public abstract void SetClipboardImage(TextureData? image);

    public abstract bool TryGetSpecialFolder(SpecialFolder specialFolder, out AbsolutePath? path);

    public virtual void LogPlatformSpecificExceptionInfo(Exception ex) {
    }

    /// <summary>
    /// The base implementation classifies every exception as None.
    /// </summary>
    public virtual PlatformExceptionType GetPlatformExceptionType(Exception ex) {
        return PlatformExceptionType.None;
    }

    /// <summary>
    /// Used for problem reports
    /// </summary>
    public abstract string? GetDebugText();

    /// <summary>
    /// Instantiates the named type through its parameterless constructor. A type missing from the
    /// assembly throws an exception naming both the type and the assembly, and a type that is not a
    /// Platform fails the cast.
    /// </summary>
    private static Platform CreatePlatform(string assemblyName, string typeName) {
        var assembly = Assembly.Load(assemblyName);
        if (assembly == null)
            throw new Exception($"Could not load assembly at '{assemblyName}'.");

        var type = assembly.GetType(typeName);
        if (type == null)
            throw new Exception($"Could not get type '{typeName}' from assembly '{assemblyName}'.");

        return (Platform)Activator.CreateInstance(type)!;
    }
}
