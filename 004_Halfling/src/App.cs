using Halfling.Serialization.Binary;
using System;
using Halfling.Application;
using Halfling.Audio;
using Halfling.Developer;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Platforms;
using Halfling.Random;
using Halfling.Scripting;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;
using Halfling.Windows;

namespace Halfling
{
    /// <summary>
    /// BinarySerializer and Clock stay null until something assigns them, while Mouse and Keyboard
    /// are read from their Instance properties on every access, never stored here.
    /// The other services are set once by the application's start-up and stay null until then.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// The BinarySerializer used when reading/writing file in Binary format
        /// </summary>
        public static BinarySerializer BinarySerializer { get; set; }

        /// <summary>
        /// Returns the game's mouse object
        /// </summary>
        public static Mouse Mouse => Halfling.Input.Mouse.Instance;
        /// <summary>
        /// Returns the game's keyboard object
        /// </summary>
        public static Keyboard Keyboard => Halfling.Input.Keyboard.Instance;
        /// <summary>
        /// Returns the game's Real Time Clock Object
        /// </summary>
        public static RealTimeClock Clock { get; set; }

        /// <summary>
        /// The platform the application runs on.
        /// </summary>
        public static Platform Platform { get; set; }
        /// <summary>
        /// The application's window.
        /// </summary>
        public static Window Window { get; set; }
        /// <summary>
        /// Draws to the window.
        /// </summary>
        public static GraphicsManager Graphics { get; set; }
        /// <summary>
        /// Reads the keyboard and mouse.
        /// </summary>
        public static InputManager Input { get; set; }
        /// <summary>
        /// Plays sounds.
        /// </summary>
        public static AudioManager Audio { get; set; }
        /// <summary>
        /// Stacks the application's states and runs the main loop.
        /// </summary>
        public static AppDirector Director { get; set; }
        /// <summary>
        /// The application's shared random number generator.
        /// </summary>
        public static Rand Rand { get; set; }
        /// <summary>
        /// Reads and writes objects as ObjectText.
        /// </summary>
        public static ObjectTextSerializer ObjectTextSerializer { get; set; }
        /// <summary>
        /// Reads and writes objects as ObjectBits.
        /// </summary>
        public static ObjectBitsSerializer ObjectBitsSerializer { get; set; }
        /// <summary>
        /// The same serializer as <see cref="ObjectBitsSerializer"/>, under the other spelling
        /// callers use.
        /// </summary>
        public static ObjectBitsSerializer ObjectsBitsSerializer
        {
            get => ObjectBitsSerializer;
            set => ObjectBitsSerializer = value;
        }
        /// <summary>
        /// The user's remembered choices.
        /// </summary>
        public static Preferences Preferences { get; set; }
        /// <summary>
        /// Runs the application's Python scripts.
        /// </summary>
        public static ScriptManager Scripts { get; set; }
        /// <summary>
        /// The developer tools; null outside developer mode.
        /// </summary>
        public static DeveloperTools Dev { get; set; }
    }
}
