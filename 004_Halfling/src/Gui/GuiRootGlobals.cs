using Halfling.Audio;
using Halfling.Graphics;

namespace Halfling.Gui;

/// <summary>
/// The settings shared by every GuiRoot, whatever its root widget type.
/// </summary>
internal static class GuiRootGlobals {

    public static float UIScale = 1f;
    public static Color BackgroundColorScale = Color.White;
    public static AudioGroup? DefaultAudioGroup;
}
