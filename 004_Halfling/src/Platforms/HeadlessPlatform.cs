/*
 * Wraps another platform so the program can run with no display, sound or input devices. Windows,
 * graphics, input and audio come from null implementations, while machine identity, system info,
 * clipboard and special-folder requests are forwarded to the wrapped platform. Errors go to the
 * standard error stream instead of a dialog.
 */
using Halfling.Audio;
using Halfling.Audio.Null;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Null;
using Halfling.Input;
using Halfling.Input.Null;
using Halfling.IO;
using Halfling.Windows;
using Halfling.Windows.Null;
using System;

namespace Halfling.Platforms;

public partial class HeadlessPlatform : Platform {
    private readonly Platform _underlying;

    public override MachineID MachineID => _underlying.MachineID;

    /// <summary>
    /// The wrapped platform is required because every forwarded member reads it; null throws
    /// ArgumentNullException here rather than at the first forwarded call.
    /// </summary>
    public HeadlessPlatform(Platform underlyingPlatform) {
        if (underlyingPlatform == null)
            throw new ArgumentNullException(nameof(underlyingPlatform));

        _underlying = underlyingPlatform;
    }

    /// <summary>
    /// iconFile, ignoreDisplayDpi and gfxDebug are ignored; the other settings are handed to the
    /// null window unchanged.
    /// </summary>
    public override Window CreateWindow(WindowMode windowMode = WindowMode.ResizableWindow, IntVector2 windowedLocation = default,
                                        IntVector2 windowedSize = default, ScreenMode fullScreenMode = default, bool maximized = false,
                                        VSyncMode vSync = VSyncMode.Off, AntialiasMode antialiasMode = AntialiasMode.Disable, int adapterIndex = 0,
                                        int monitorIndex = 0, string caption = "Halfling Application", string? iconFile = null, bool ignoreDisplayDpi = false, bool gfxDebug = false) {
        return new NullWindow(windowMode, windowedLocation, windowedSize, fullScreenMode,
                              maximized, vSync, antialiasMode, adapterIndex, monitorIndex, caption);
    }

    public override GraphicsManager CreateGraphicsManager(Window window) => new NullGraphicsManager(window);

    /// <summary>
    /// The window argument is not used.
    /// </summary>
    public override InputManager CreateInputManager(Window window) => new NullInputManager();

    public override AudioManager CreateAudioManager() => new NullAudioManager();

    /// <summary>
    /// Prints the message and then the details on separate lines; logFile is ignored.
    /// </summary>
    public override void ShowError(string message, string details, AbsolutePath? logFile = null) {
        Console.Error.WriteLine(message);
        Console.Error.WriteLine(details);
    }

    public override SystemInfo GetSystemInfo() => _underlying.GetSystemInfo();

    public override string? GetClipboardText() => _underlying.GetClipboardText();

    public override void SetClipboardText(string? text) => _underlying.SetClipboardText(text);

    public override TextureData? GetClipboardImage() => _underlying.GetClipboardImage();

    public override void SetClipboardImage(TextureData? image) => _underlying.SetClipboardImage(image);

    public override bool TryGetSpecialFolder(SpecialFolder specialFolder, out AbsolutePath? path) => _underlying.TryGetSpecialFolder(specialFolder, out path);

    /// <summary>
    /// Reports the runtime type name, so a subclass reports its own.
    /// </summary>
    public override string? GetDebugText() => GetType().Name;
}
