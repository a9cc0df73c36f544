/*
 * Base type for debug overlays: each subclass supplies the name shown for its toggle and draws
 * itself using the shared GameDebugTools instance passed to DrawOverlay, while the public Enabled
 * field holds whether the overlay is switched on.
 */
using Garvetix.Extensions;
using Garvetix.Game.Gui;
using Garvetix.Scripting;
using Garvetix.Scripting.MoonSharp;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Stats;
using Garvetix.ShipUtils;
using Garvetix.Sounds;
using Garvetix.Sounds.Mixer;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graph;
using Halfling.Graphics;
using Halfling.Graphics.Loaders;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Masking;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Widgets;
using Halfling.Input;
using Halfling.IO;
using Halfling.IO.Saving;
using Halfling.IO.Serialization;
using Halfling.IO.Serialization.Loading;
using Halfling.IO.Serialization.Saving;
using Halfling.Logic;
using Halfling.Numerics;
using Halfling.Numerics.Easing;
using Halfling.Scripting;
using Halfling.Timing;
using HalflingCore.Graphics;
using HalflingCore.Numerics;
using Microsoft.CSharp.RuntimeBinder;

namespace Garvetix.Game.DebugTools;

internal abstract class DebugOverlay
{
    /// <summary>
    /// Plain public field with no notification, so flipping it has no side effect beyond what the
    /// callers that read it do.
    /// </summary>
    public bool Enabled;

    public abstract string ToggleName { get; }

    /// <summary>
    /// Receives the owning tools object on each call instead of storing it, so overlays keep no
    /// reference to it between draws.
    /// </summary>
    public abstract void DrawOverlay(GameDebugTools tools);
}
