/*
 * Loads the built-in arrow, checkbox and radio-button images from embedded resource bytes into
 * textures. The static constructor calls App.Graphics.Textures.Load, so the first use of
 * DefaultResources must come after App.Graphics can load textures.
 */
using System.IO;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Gui.Components.Hierarchy;

namespace Halfling.Gui
{
    public static partial class DefaultResources
    {
        /// <summary>
        /// Runs once, on the first access to any DefaultResources member. Each image's resource
        /// bytes are wrapped in a MemoryStream and passed to the texture loader.
        /// </summary>
        static DefaultResources()
        {
            ArrowLeft = App.Graphics.Textures.Load(new MemoryStream(HalflingCore.Properties.Resources.ArrowLeft));
            ArrowRight = App.Graphics.Textures.Load(new MemoryStream(HalflingCore.Properties.Resources.ArrowRight));
            ArrowUp = App.Graphics.Textures.Load(new MemoryStream(HalflingCore.Properties.Resources.ArrowUp));
            ArrowDown = App.Graphics.Textures.Load(new MemoryStream(HalflingCore.Properties.Resources.ArrowDown));

            CheckFull = App.Graphics.Textures.Load(new MemoryStream(HalflingCore.Properties.Resources.CheckFull));
            CheckEmpty = App.Graphics.Textures.Load(new MemoryStream(HalflingCore.Properties.Resources.CheckEmpty));

            RadioFull = App.Graphics.Textures.Load(new MemoryStream(HalflingCore.Properties.Resources.RadioFull));
            RadioEmpty = App.Graphics.Textures.Load(new MemoryStream(HalflingCore.Properties.Resources.RadioEmpty));
        }
    }
}
