/*
 * Implements the engine's platform layer for Windows. It creates Direct3D 11 windows and graphics
 * managers, raw input, and XAudio2 audio with a silent fallback, and it moves text and images to
 * and from the clipboard. It also resolves special folders through the shell and builds a hardware
 * summary from WMI and DXGI. CreateGraphicsManager and CreateInputManager cast the window they
 * receive, so they expect a window from CreateWindow. GetSystemInfo caches its first result, and
 * it uses the GPU name from DXGI adapter 0 to pick the matching Win32_VideoController row.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Halfling.Audio;
using Halfling.Audio.Null;
using Halfling.Audio.XA2;
using Halfling.Errors.Winforms;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.D3D11;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Windows;
using Halfling.Windows.D3D11;
using Halfling.Windows.Win32;
using Microsoft.Win32;
using SharpDX.DXGI;
using Clipboard = System.Windows.Forms.Clipboard;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Window = Halfling.Windows.Window;

namespace Halfling.Platforms.Win32
{
    public class Win32Platform : Platform
    {
        /// <summary>
        /// Filled on the first GetSystemInfo call and never cleared, so every later call returns
        /// the same object.
        /// </summary>
        private Windows.SystemInfo? _systemInfo;

        public override MachineID MachineID { get; }

        public Win32Platform()
        {
            // The machine ID comes from the Windows machine GUID string in the registry, so it
            // stays the same for this installation across runs.
            var data = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "");
            using(var md5 = MD5.Create())
            {
                // MD5 yields 16 bytes; the first 8 and the last 8 become the two 64-bit halves of
                // the ID, read in machine byte order by BitConverter.
                var hash = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(data));
                var r = BitConverter.ToUInt64(hash, 0x0);
                var s = BitConverter.ToUInt64(hash, 0x8);

                MachineID = new(r, s);
            }
        }

        public override Window CreateWindow(WindowMode windowMode = WindowMode.Windowed, IntVector2 windowedLocation = default, IntVector2 windowedSize = default, ScreenMode fullScreenMode = default,
            bool maximized = false, VSyncMode vSync = VSyncMode.Off, AntialiasMode antialiasMode = AntialiasMode.Off, int adapterIndex = 0, int monitorIndex = 0, string caption = "Halfling Application",
            string? iconFile = null, bool ignoreDisplayDpi = false, bool gfxDebug = false)
        {
            return new D3D11Window(this, windowMode, windowedLocation, windowedSize, fullScreenMode, maximized, vSync, antialiasMode, adapterIndex, monitorIndex, caption, iconFile, ignoreDisplayDpi, gfxDebug);
        }

        public override GraphicsManager CreateGraphicsManager(Window window)
        {
            // Throws InvalidCastException if the window is not a D3D11Window.
            return new D3D11GraphicsManager((D3D11Window)window);
        }

        public override Input.InputManager CreateInputManager(Window window)
        {
            // Throws InvalidCastException if the window does not derive from Win32BaseWindow.
            return new Input.Raw.RawInputManager((Win32BaseWindow)window);
        }

        public override AudioManager CreateAudioManager()
        {
            // Only AudioUnavailableException triggers the NullAudioManager fallback; any other
            // exception from the XAudio2 constructor reaches the caller.
            try
            {
                return new XA2AudioManager();
            }
            catch(AudioUnavailableException)
            {
                Logger.Log("Audio is unavailable; using NullAudioManager.");
                return new NullAudioManager();
            }
        }

        public override void ShowError(string message, string? details, AbsolutePath? logFile = null)
        {
            ErrorBox.Show(message, details, logFile);
        }

        /// <summary>
        /// Raised by LogPlatformSpecificExceptionInfo so subscribers can log extra details; with no
        /// subscribers, nothing is logged.
        /// </summary>
        public event Action<Exception>? LoggingPlatformSpecificExceptionInfo;

        public sealed override SystemInfo GetSystemInfo()
        {
            // Converts a WMI DMTF date string, returning null for a missing or unparsable value
            // instead of throwing, so a bad driver date cannot stop the whole summary.
            static DateTime? _ToDateTime(string? dateStr)
            {
                if(dateStr is null)
                    return null;

                try
                {
                    return ManagementDateTimeConverter.ToDateTime(dateStr);
                }
                catch
                {
                    return null;
                }
            }

            // Reuse the cached summary, because WMI queries are slow.
            if(_systemInfo is not null)
                return _systemInfo;

            string? gpu;
            // Only adapter 0 is read. On any failure gpu stays null, and the video-controller
            // lookups below then match only rows whose Name is null.
            try
            {
                using(var factory = new Factory1())
                using(var adapter = factory.GetAdapter(0))
                    gpu = adapter.Description.Description;
            }
            catch
            {
                gpu = null;
            }

            // Each WMI lookup returns null on failure, and numeric fields fall back to 0. Unboxing
            // needs the exact boxed type, so values WMI reports as uint32 (thread and core counts,
            // AdapterRAM) are unboxed as uint? before widening, while TotalPhysicalMemory is
            // unboxed directly as ulong?.
            _systemInfo = new Windows.SystemInfo(
                os: (string?)QueryHardwareInfo("Win32_OperatingSystem", "Caption"),
                architecture: (string?)QueryHardwareInfo("Win32_OperatingSystem", "OSArchitecture"),
                osVersion: (string?)QueryHardwareInfo("Win32_OperatingSystem", "Version"),
                cpu: (string?)QueryHardwareInfo("Win32_Processor", "Name"),
                cpuThreads: (int?)(uint?)QueryHardwareInfo("Win32_ComputerSystem", "NumberOfLogicalProcessors") ?? 0,
                cpuCores: (int?)(uint?)QueryHardwareInfo("Win32_Processor", "NumberOfCores") ?? 0,
                totalMemory: (ulong?)QueryHardwareInfo("Win32_ComputerSystem", "TotalPhysicalMemory") ?? 0UL,
                gpu: gpu,
                vram: (ulong?)(uint?)QueryHardwareInfo("Win32_VideoController", "AdapterRAM", gpu) ?? 0,
                gpuDriverVer: (string?)QueryHardwareInfo("Win32_VideoController", "DriverVersion", gpu),
                gpuDriverDate: _ToDateTime((string?)QueryHardwareInfo("Win32_VideoController", "DriverDate", gpu)));

            return _systemInfo;
        }

        public sealed override string? GetClipboardText()
        {
            if(!Clipboard.ContainsText())
                return null;

            try
            {
                string text = Clipboard.GetText();
                // Empty text is reported as null, the same as no text; clipboard access errors
                // also give null.
                return string.IsNullOrEmpty(text) ? null : text;
            }
            catch
            {
                return null;
            }
        }

        public sealed override void SetClipboardText(string text)
        {
            try
            {
                // copy: true keeps the text on the clipboard after the process exits. If the
                // clipboard is busy, the call retries 5 times, 50 ms apart, and a final failure is
                // silently ignored.
                Clipboard.SetDataObject(text, copy: true, retryTimes: 5, retryDelay: 50);
            }
            catch
            {
                // pass
            }
        }

        public override TextureData? GetClipboardImage()
        {
            if(!Clipboard.ContainsImage())
                return null;

            try
            {
                // Only Bitmap images are converted; any other Image type gives null.
                if(Clipboard.GetImage() is System.Drawing.Bitmap bmp)
                {
                    using var locker = BitmapLock.LockBitmap(bmp, System.Drawing.Imaging.ImageLockMode.ReadOnly);

                    // The texture is allocated as R8G8B8A8_UNorm at the bitmap's size, and CopyTo
                    // fills it from the read-only lock, which is released when the method exits.
                    var data = new TextureData(locker.Width, locker.Height, 1, TextureFormat.R8G8B8A8_UNorm);
                    locker.CopyTo(data);

                    return data;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        public override void SetClipboardImage(TextureData image)
        {
            if(image == null)
                throw new ArgumentNullException(nameof(image));

            // A 32bpp ARGB bitmap of the texture's pixel size is locked for writing and filled by
            // CopyFrom before it is put on the clipboard.
            using(var bmp = new System.Drawing.Bitmap(image.PixelSize.X, image.PixelSize.Y, PixelFormat.Format32bppArgb))
            using(var locker = BitmapLock.LockBitmap(bmp, System.Drawing.Imaging.ImageLockMode.WriteOnly))
            {
                locker.CopyFrom(image);

                try
                {
                    Clipboard.SetDataObject(bmp, copy: true, retryTimes: 5, retryDelay: 50);
                }
                catch
                {
                    // pass
                }
            }
        }

        /// <summary>
        /// Known-folder IDs passed to SHGetKnownFolderPath by GetKnownFolderPath.
        /// </summary>
        private static readonly Guid FOLDERID_Profile = new Guid("5E6C858F-0E22-4760-9AFE-EA3317B67173");
        private static readonly Guid FOLDERID_Desktop = new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
        private static readonly Guid FOLDERID_Documents = new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
        private static readonly Guid FOLDERID_Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        private static readonly Guid FOLDERID_Music = new Guid("4BD8D571-6D19-48D3-BE97-422220080E43");
        private static readonly Guid FOLDERID_Pictures = new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB");
        private static readonly Guid FOLDERID_ProgramFiles = new Guid("905e63b6-c1bf-494e-b29c-65b732d3d21a");
        private static readonly Guid FOLDERID_RoamingAppData = new Guid("3EB685DB-65F9-4CF6-A03A-E3EF65729F3D");
        private static readonly Guid FOLDERID_LocalAppData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
        private static readonly Guid FOLDERID_SavedGames = new Guid("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4");

        /// <summary>
        /// Returns an HRESULT, where 0 means success. The path string it outputs is allocated by
        /// the shell and must be freed with CoTaskMemFree.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, nint hToken, out nint pszPath);

        private static AbsolutePath? GetKnownFolderPath(Guid guid)
        {
            // Flags 0 and a null token ask for the current user's folder with default behaviour.
            if(SHGetKnownFolderPath(guid, 0, nint.Zero, out nint outPath) == 0)
            {
                string path = Marshal.PtrToStringUni(outPath)!;
                // The native buffer is freed only after its contents are copied into a managed
                // string.
                Marshal.FreeCoTaskMem(outPath);
                return new AbsolutePath(path);
            }

            return null;
        }

        public override bool TryGetSpecialFolder(SpecialFolder specialFolder, out AbsolutePath? path)
        {
            // Temp comes from .NET rather than the shell. Unmapped values and failed lookups leave
            // path null, so the method returns false.
            path = specialFolder switch
            {
                SpecialFolder.User => GetKnownFolderPath(FOLDERID_Profile),
                SpecialFolder.Desktop => GetKnownFolderPath(FOLDERID_Desktop),
                SpecialFolder.Documents => GetKnownFolderPath(FOLDERID_Documents),
                SpecialFolder.Downloads => GetKnownFolderPath(FOLDERID_Downloads),
                SpecialFolder.Music => GetKnownFolderPath(FOLDERID_Music),
                SpecialFolder.Pictures => GetKnownFolderPath(FOLDERID_Pictures),

                SpecialFolder.ProgramFiles => GetKnownFolderPath(FOLDERID_ProgramFiles),
                SpecialFolder.LocalAppData => GetKnownFolderPath(FOLDERID_LocalAppData),
                SpecialFolder.RoamingAppData => GetKnownFolderPath(FOLDERID_RoamingAppData),
                SpecialFolder.SavedGames => GetKnownFolderPath(FOLDERID_SavedGames),

                SpecialFolder.Temp => new AbsolutePath(Path.GetTempPath()),

                _ => null,
            };

            return path is not null;
        }

        public override string GetDebugText()
        {
            return GetType().Name;
        }

        public override void LogPlatformSpecificExceptionInfo(Exception ex)
        {
            LoggingPlatformSpecificExceptionInfo?.Invoke(ex);
        }

        public override PlatformExceptionType GetPlatformExceptionType(Exception ex)
        {
            // Only the out-of-memory and DXGI device-removed result codes are classified; every
            // other exception, SharpDX or not, is Unspecified.
            if(ex is SharpDX.SharpDXException dx)
            {
                if(dx.ResultCode == SharpDX.Result.OutOfMemory)
                    return PlatformExceptionType.OutOfMemory;

                if(dx.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved)
                    return PlatformExceptionType.DeviceRemoved;
            }

            return PlatformExceptionType.Unspecified;
        }

        /// <summary>
        /// Builds a WQL query that selects one property. Because only that property is selected,
        /// the first property of the first row is the requested value. Returns null when there are
        /// no rows, and logs and returns null on any exception.
        /// </summary>
        private static object? QueryHardwareInfo(string key, string property)
        {
            try
            {
                var searcher = new ManagementObjectSearcher("select " + property + " from " + key);
                foreach(var value in searcher.Get())
                {
                    foreach(var item in value.Properties)
                        return item.Value;
                }

                return null;
            }
            catch(Exception ex)
            {
                Logger.Log($"Failed to query info for '{key}.{property}': " + ex);
                return null;
            }
        }

        /// <summary>
        /// Scans every row of the class and returns the property from the first row whose Name
        /// equals name exactly; returns null if no row matches.
        /// </summary>
        private static object? QueryHardwareInfo(string key, string property, string? name)
        {
            try
            {
                var searcher = new ManagementObjectSearcher("select * from " + key);
                foreach(var value in searcher.Get())
                {
                    // A non-string Name makes this cast throw, which the catch below logs before
                    // returning null.
                    if((string)value.GetPropertyValue("Name") == name)
                        return value.GetPropertyValue(property);
                }

                return null;
            }
            catch(Exception ex)
            {
                Logger.Log($"Failed to query info for '{key}.{property}': " + ex);
                return null;
            }
        }
    }
}
