using Halfling.Serialization.Binary;
using System;
using Halfling.Input;
using Halfling.Timing;

namespace Halfling
{
    /// <summary>
    /// BinarySerializer and Clock stay null until something assigns them, while Mouse and Keyboard
    /// are read from their Instance properties on every access, never stored here.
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
        public static Mouse Mouse => Input.Mouse.Instance;
        /// <summary>
        /// Returns the game's keyboard object
        /// </summary>
        public static Keyboard Keyboard => Input.Keyboard.Instance;
        /// <summary>
        /// Returns the game's Real Time Clock Object
        /// </summary>
        public static RealTimeClock Clock { get; set; }
    }
}
