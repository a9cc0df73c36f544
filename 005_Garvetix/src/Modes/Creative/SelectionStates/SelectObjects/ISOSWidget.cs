/*
 * Contract for world-space widgets: Input is told whether input was already handled and returns a
 * bool, and drawing is split into underlays and overlays.
 */
using Halfling.Geometry;
using Halfling.Gui.Components.Input;
using Halfling.Input;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects
{
    interface ISOSWidget
    {
        bool Input(float pixelToWorldScale, Vector2 worldMouseLoc, bool alreadyReacted);
        void DrawUnderlays(float pixelToWorldScale, Vector2 worldMouseLoc);
        void DrawOverlays(float pixelToWorldScale, Vector2 worldMouseLoc);
    }
}
