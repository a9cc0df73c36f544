using Halfling.Graphics;

namespace Halfling.Gui
{
    public static partial class DefaultResources
    {
        /// <summary>Arrow images for scroll and drop buttons.</summary>
        public static Texture ArrowLeft { get; }
        public static Texture ArrowRight { get; }
        public static Texture ArrowUp { get; }
        public static Texture ArrowDown { get; }

        /// <summary>Check box marks, ticked and empty.</summary>
        public static Texture CheckFull { get; }
        public static Texture CheckEmpty { get; }

        /// <summary>Radio button marks, chosen and empty.</summary>
        public static Texture RadioFull { get; }
        public static Texture RadioEmpty { get; }
    }
}
