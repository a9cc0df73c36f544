using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.Ships.Commands;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Scene2D;

namespace Garvetix.Simulation;

/// <summary>
/// Base for objects that get screen indicators. Active instances are tracked per scene root so the
/// indicator UI can enumerate them.
/// </summary>
abstract class ObjectIndicatorSource : SceneComponent
{
    public SimRoot? Sim => RootNode as SimRoot;
    public Game.GameRoot? Game => Sim?.Game;
    public virtual Vector2 WorldLocation => Node.WorldLocation;
    public virtual float WorldRadius => 0f;
    public virtual float UISize => 38f;
    public virtual bool IsEnemy => false;
    /// <summary>
    /// Enemies suppress future auto-slow by default.
    /// </summary>
    public virtual bool SuppressFutureAutoSlow => IsEnemy;

    public virtual Color Color => Color.White;
    public virtual Color ArrowColor => Color;

    /// <summary>
    /// Only applies to the default sprite. Has no effect for custom icons.
    /// </summary>
    public virtual Direction IconRotation => Direction.Zero;

    public virtual Color TextColor => Color;

    /// <summary>
    /// Determines whether this indicator should notify the game that it wanted the game to
    /// ping its object. This matters for the right click pings; the UI first checks if
    /// "pinging was about to start" to prevent movement orders from being put down on the
    /// map if pinging is about to start (because right clicking sometimes involves pinging).
    /// <br/>
    /// Also used for alerting RTS players that a pingable sim object they're not currently
    /// aware of was just pinged.
    /// </summary>
    public bool WasPingable { get; set; }

    public virtual bool AllowInteractions => true;

    public virtual bool HasDefaultIcon => !HasCustomIcon;

    public virtual bool HasCustomIcon => false;

    public abstract void GetIcons(out ISprite normal, out ISprite highlighted, out ISprite pressed);

    public virtual int Sort => 0;
    public virtual ObjectID SortTiebreaker => default;

    public virtual bool ShowDistance => true;
    public virtual bool ShowPulse => false;

    public virtual bool ShowOnMinimap => false;
    public virtual float? MinimapRadius => 0f;
    /// <summary>
    /// Derived classes that set ShowOnMinimap must override this, since the default throws.
    /// </summary>
    public virtual ISprite MinimapSprite => throw new NotSupportedException();
    public virtual Color MinimapSpriteColor => Color;
    /// <summary>
    /// Default keeps the minimap sprite aligned with the camera, so it stays upright on screen.
    /// Requires Sim to be set.
    /// </summary>
    public virtual Direction MinimapSpriteRot => Sim!.Camera.WorldRotation;

    public virtual CommandContext? CommandContext => null;

    /// <summary>
    /// Default shows the indicator, allows off-screen placement, and is not pingable.
    /// </summary>
    public virtual bool? ShouldShowA(out bool allowOffScreen, out bool isPingable)
    {
        allowOffScreen = true;
        isPingable = false;
        return true;
    }

    /// <summary>
    /// Every derived class must override this; the base always throws.
    /// </summary>
    public virtual bool ShouldShowB(bool isCenterOnScreen)
    {
        throw new NotSupportedException("Must be overridden in derived class.");
    }

    public virtual void DrawCustomIcon(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale, InputState inputState)
    {
        throw new NotSupportedException("DrawCustomIcon() is not implemented.");
    }

    /// <summary>
    /// Draws <paramref name="sprite"/> at its own size centred on <paramref name="uiCenter"/>, a
    /// point of the UI, tinted by <paramref name="colorScale"/>: a mark that a custom icon adds.
    /// </summary>
    protected static void DrawIconMark(GraphicsManager gfx, ISprite sprite, Vector2 uiCenter, Color colorScale)
    {
        gfx.SetToMaterial(sprite);
        gfx.Draw(new Quad(Rect.CenteredOn(uiCenter, sprite.Size), sprite.VertexColor * colorScale, sprite.UVRect));
    }

    public virtual string? GetMouseoverText()
    {
        return null;
    }

    public virtual string? GetNonMouseoverText()
    {
        return null;
    }

    public virtual void OnClicked()
    {
    }

    public virtual void OnFocusClicked()
    {
    }

    #region Static Stuff

    /// <summary>
    /// Weak keys let a discarded scene root and its list be collected without explicit cleanup.
    /// </summary>
    static readonly ConditionalWeakTable<SceneRoot, List<ObjectIndicatorSource>> s_sources = new();
    /// <summary>
    /// Shared read-only empty result for scenes with no indicators, so callers never get null.
    /// </summary>
    static readonly IReadOnlyList<ObjectIndicatorSource> s_emptyList = new List<ObjectIndicatorSource>();

    public static IReadOnlyList<ObjectIndicatorSource> GetAllInScene(SceneRoot scene)
    {
        if (scene is null)
            throw new ArgumentNullException(nameof(scene));

        if (s_sources.TryGetValue(scene, out List<ObjectIndicatorSource>? sources))
            return sources;
        else
            return s_emptyList;
    }

    /// <summary>
    /// Sealed so registration cannot be skipped; derived classes hook in through
    /// OnComponentActivated2, which runs after this is in the list.
    /// </summary>
    protected sealed override void OnComponentActivated()
    {
        List<ObjectIndicatorSource> sources = s_sources.GetValue(RootNode, _ => new List<ObjectIndicatorSource>());
        sources.Add(this);
        OnComponentActivated2();
    }

    protected virtual void OnComponentActivated2()
    {
    }

    /// <summary>
    /// The derived hook runs before removal, so the source is still listed during it. Throws if it
    /// was never registered or was already removed.
    /// </summary>
    protected sealed override void OnComponentDeactivated()
    {
        OnComponentDeactivated2();
        if (!s_sources.TryGetValue(RootNode, out List<ObjectIndicatorSource>? sources) || !sources.Remove(this))
            throw new InvalidOperationException("Was not associated with a scene.");
    }

    protected virtual void OnComponentDeactivated2()
    {
    }

    #endregion
}
