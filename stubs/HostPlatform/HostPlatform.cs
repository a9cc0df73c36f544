// Stand-in for the host operating system's platform (Linux, macOS ...), which the engine has only for
// Windows (HalflingPlatformWDX): Platform.Create() throws on any other OS by design. The start wraps it
// in the engine's HeadlessPlatform, which makes the Null window, graphics, input and audio; this class
// answers what HeadlessPlatform asks of the machine underneath: its id, system info, the clipboard,
// special folders and debug text. It makes no window, graphics, input or audio of its own.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.IO;
using Halfling.Windows;

namespace Halfling.Platforms.Host
{
    public class HostPlatform : Platform
    {
        private readonly object _clipboardLock = new();
        private string? _clipboardText;
        private TextureData? _clipboardImage;
        private SystemInfo? _systemInfo;

        public override MachineID MachineID { get; }

        public HostPlatform()
        {
            // The id is the MD5 hash of the OS's machine id (as Win32Platform hashes the Windows
            // MachineGuid), split into two 64-bit halves, so it stays the same across runs.
            using(var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(ReadMachineIdSource()));
                MachineID = new MachineID(BitConverter.ToUInt64(hash, 0x0), BitConverter.ToUInt64(hash, 0x8));
            }
        }

        /// <summary>
        /// The OS's own machine id (systemd's or D-Bus's file), or the host and user names when
        /// neither file can be read.
        /// </summary>
        private static string ReadMachineIdSource()
        {
            foreach(var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if(File.Exists(file))
                    {
                        var id = File.ReadAllText(file).Trim();
                        if(id.Length > 0)
                            return id;
                    }
                }
                catch(IOException)
                {
                }
                catch(UnauthorizedAccessException)
                {
                }
            }

            return Environment.MachineName + "/" + Environment.UserName;
        }

        public override Window CreateWindow(WindowMode windowMode = WindowMode.ResizableWindow, IntVector2 windowedLocation = default,
            IntVector2 windowedSize = default, ScreenMode fullScreenMode = default, bool maximized = false,
            VSyncMode vSync = VSyncMode.Off, AntialiasMode antialiasMode = AntialiasMode.Disable, int adapterIndex = 0,
            int monitorIndex = 0, string caption = "Halfling Application", string? iconFile = null, bool ignoreDisplayDpi = false, bool gfxDebug = false)
        {
            throw new NotSupportedException($"{nameof(HostPlatform)} has no windows; wrap it in a {nameof(HeadlessPlatform)}.");
        }

        public override GraphicsManager CreateGraphicsManager(Window window)
        {
            throw new NotSupportedException($"{nameof(HostPlatform)} has no graphics; wrap it in a {nameof(HeadlessPlatform)}.");
        }

        public override InputManager CreateInputManager(Window window)
        {
            throw new NotSupportedException($"{nameof(HostPlatform)} has no input; wrap it in a {nameof(HeadlessPlatform)}.");
        }

        public override AudioManager CreateAudioManager()
        {
            throw new NotSupportedException($"{nameof(HostPlatform)} has no audio; wrap it in a {nameof(HeadlessPlatform)}.");
        }

        public override void ShowError(string message, string details, AbsolutePath? logFile = null)
        {
            Console.Error.WriteLine(message);
            if(!string.IsNullOrEmpty(details))
                Console.Error.WriteLine(details);
            if(logFile is not null)
                Console.Error.WriteLine("Log file: " + logFile);
        }

        /// <summary>
        /// What the runtime tells of the machine; the graphics adapter is unknown here, so its
        /// fields stay empty. The result is made once.
        /// </summary>
        public override SystemInfo GetSystemInfo()
        {
            if(_systemInfo is not null)
                return _systemInfo;

            var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            _systemInfo = new SystemInfo(
                os: RuntimeInformation.OSDescription,
                architecture: RuntimeInformation.OSArchitecture.ToString(),
                osVersion: Environment.OSVersion.Version.ToString(),
                cpu: ReadCpuName(),
                cpuThreads: Environment.ProcessorCount,
                cpuCores: Environment.ProcessorCount,
                totalMemory: memory > 0 ? (ulong)memory : 0UL,
                gpu: null,
                vram: 0,
                gpuDriverVer: null,
                gpuDriverDate: null);
            return _systemInfo;
        }

        /// <summary>
        /// The processor's model name from /proc/cpuinfo, or the runtime's architecture name.
        /// </summary>
        private static string ReadCpuName()
        {
            try
            {
                if(File.Exists("/proc/cpuinfo"))
                {
                    foreach(var line in File.ReadLines("/proc/cpuinfo"))
                    {
                        if(line.StartsWith("model name", StringComparison.Ordinal))
                        {
                            var colon = line.IndexOf(':');
                            if(colon >= 0)
                                return line.Substring(colon + 1).Trim();
                        }
                    }
                }
            }
            catch(IOException)
            {
            }
            catch(UnauthorizedAccessException)
            {
            }

            return RuntimeInformation.ProcessArchitecture.ToString();
        }

        // The clipboard is this process's own: what is set here reads back here, and nothing is
        // exchanged with other programs. Like Win32Platform, an empty text reads as none.
        public override string? GetClipboardText()
        {
            lock(_clipboardLock)
                return string.IsNullOrEmpty(_clipboardText) ? null : _clipboardText;
        }

        public override void SetClipboardText(string? text)
        {
            lock(_clipboardLock)
            {
                _clipboardText = text;
                _clipboardImage?.Dispose();
                _clipboardImage = null;
            }
        }

        /// <summary>
        /// A copy of the image last set, which the caller owns.
        /// </summary>
        public override TextureData? GetClipboardImage()
        {
            lock(_clipboardLock)
                return _clipboardImage?.Clone();
        }

        public override void SetClipboardImage(TextureData? image)
        {
            if(image == null)
                throw new ArgumentNullException(nameof(image));

            var copy = image.Clone();
            lock(_clipboardLock)
            {
                _clipboardImage?.Dispose();
                _clipboardImage = copy;
                _clipboardText = null;
            }
        }

        /// <summary>
        /// The folders of the user's home, by the XDG user-dirs names where the environment gives
        /// them, else the runtime's special folders, else the usual names under the home.
        /// Program files have no single place here, so that one yields false.
        /// </summary>
        public override bool TryGetSpecialFolder(SpecialFolder specialFolder, out AbsolutePath? path)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if(string.IsNullOrEmpty(home))
                home = Environment.GetEnvironmentVariable("HOME") ?? "";

            string? dir = specialFolder switch
            {
                SpecialFolder.User => home,
                SpecialFolder.Desktop => XdgUserDir("XDG_DESKTOP_DIR", home, "Desktop") ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                SpecialFolder.Documents => XdgUserDir("XDG_DOCUMENTS_DIR", home, "Documents") ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                SpecialFolder.Downloads => XdgUserDir("XDG_DOWNLOAD_DIR", home, "Downloads"),
                SpecialFolder.Music => XdgUserDir("XDG_MUSIC_DIR", home, "Music") ?? Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                SpecialFolder.Pictures => XdgUserDir("XDG_PICTURES_DIR", home, "Pictures") ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                SpecialFolder.ProgramFiles => null,
                SpecialFolder.LocalAppData => XdgBaseDir("XDG_DATA_HOME", home, ".local/share") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                SpecialFolder.RoamingAppData => XdgBaseDir("XDG_CONFIG_HOME", home, ".config") ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                // Saved games have no XDG name; they go with the application data.
                SpecialFolder.SavedGames => XdgBaseDir("XDG_DATA_HOME", home, ".local/share") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                SpecialFolder.Temp => Path.GetTempPath(),
                _ => null,
            };

            path = string.IsNullOrEmpty(dir) ? null : new AbsolutePath(dir);
            return path is not null;
        }

        /// <summary>
        /// An XDG base directory: the variable when it holds an absolute path, else the default
        /// under the home.
        /// </summary>
        private static string? XdgBaseDir(string variable, string home, string defaultUnderHome)
        {
            var value = Environment.GetEnvironmentVariable(variable);
            if(!string.IsNullOrEmpty(value) && Path.IsPathRooted(value))
                return value;
            return string.IsNullOrEmpty(home) ? null : Path.Combine(home, defaultUnderHome);
        }

        /// <summary>
        /// An XDG user directory: the variable, else its line in the user-dirs.dirs file of the
        /// config folder ("$HOME/..." or an absolute path), else the usual name under the home.
        /// </summary>
        private static string? XdgUserDir(string variable, string home, string defaultName)
        {
            var value = Environment.GetEnvironmentVariable(variable);
            if(string.IsNullOrEmpty(value))
                value = ReadUserDirsEntry(variable, home);
            if(!string.IsNullOrEmpty(value))
            {
                value = value.Replace("$HOME", home);
                if(Path.IsPathRooted(value))
                    return value;
            }

            return string.IsNullOrEmpty(home) ? null : Path.Combine(home, defaultName);
        }

        private static string? ReadUserDirsEntry(string variable, string home)
        {
            var configHome = XdgBaseDir("XDG_CONFIG_HOME", home, ".config");
            if(configHome is null)
                return null;

            try
            {
                var file = Path.Combine(configHome, "user-dirs.dirs");
                if(!File.Exists(file))
                    return null;

                foreach(var line in File.ReadLines(file))
                {
                    var trimmed = line.Trim();
                    if(trimmed.StartsWith(variable + "=", StringComparison.Ordinal))
                        return trimmed.Substring(variable.Length + 1).Trim('"');
                }
            }
            catch(IOException)
            {
            }
            catch(UnauthorizedAccessException)
            {
            }

            return null;
        }

        public override string? GetDebugText()
        {
            return $"{GetType().Name} ({RuntimeInformation.OSDescription}, {RuntimeInformation.FrameworkDescription})";
        }

        /// <summary>
        /// Writes the exception to the debug output, where a debugger attached to the process sees it.
        /// </summary>
        public override void LogPlatformSpecificExceptionInfo(Exception ex)
        {
            Debug.WriteLine(ex);
        }
    }
}
