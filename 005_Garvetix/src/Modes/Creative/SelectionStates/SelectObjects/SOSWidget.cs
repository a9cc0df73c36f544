using System;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects;

internal abstract partial class SOSWidget<TObj> : ISOSWidget where TObj : ISelectableSimObject
{
    protected readonly SelectObjectsState _state;
    protected readonly SOSWidgetRules _rules;
    protected readonly TObj _obj;
    
    protected bool _isMouseOver, _isMouseDown;
    
    public GameRoot Game => _state.Game;
    public SimRoot Sim => _state.Sim;
    
    
    protected SOSWidget(SelectObjectsState state, SOSWidgetRules rules, TObj obj)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (rules == null) throw new ArgumentNullException(nameof(rules));
        if (obj == null) throw new ArgumentNullException(nameof(obj));
        
        _state = state;
        _rules = rules;
        _obj = obj;
    }


    public virtual bool Input(float pixelToWorldScale, Vector2 worldMouseLoc, bool alreadyReacted)
    {
        // While the command input is held or was just released, or another widget already reacted,
        // both hover and press states are dropped so the handle does not react.
        if (alreadyReacted || Inputs.Game.Command || Inputs.Game.Command.WasReleased)
        {
            _isMouseOver = false;
            _isMouseDown = false;
            return false;
        }

        var rect = GetRect(GetSprite().Size, pixelToWorldScale);

        // Hover is suppressed while the click is held, so the pressed sprite is the only highlight
        // during a drag.
        _isMouseOver = rect.Contains(ref worldMouseLoc) && !Inputs.General.UIClick;
        // A press only starts inside the handle but stays active while the click is held, even
        // after the mouse leaves the rect.
        _isMouseDown = (Inputs.General.UIClick && _isMouseDown) || (Inputs.General.UIClick.WasPressed && rect.Contains(ref worldMouseLoc));
        
        // Returning true reports that this widget consumed the mouse this frame.
        return _isMouseOver || _isMouseDown;
    }

    public virtual void DrawUnderlays(float pixelToWorldScale, Vector2 worldMouseLoc)
    {
    }

    public virtual void DrawOverlays(float pixelToWorldScale, Vector2 worldMouseLoc)
    {
        var sprite = GetSprite();
        var rect = GetRect(sprite.Size, pixelToWorldScale);
        
        App.Graphics.SetToMaterial(sprite);
        App.Graphics.Draw(new Quad(rect, sprite));
    }
    
    
    /// <summary>
    /// Pressed takes priority over hover, which takes priority over idle.
    /// </summary>
    private ISprite GetSprite()
    {
        if (_isMouseDown) return _rules.StateDownSprite;
        if (_isMouseOver) return _rules.StateOverSprite;
        return _rules.StateNoneSprite;
    }

    protected abstract Vector2 GetWorldLocation();
    protected abstract Direction GetWorldRotation();

    /// <summary>
    /// The handle's rect in the world: the sprite's pixel size at the view's scale, no larger
    /// than the rules' maximum world size nor (relative to the object's selection rect) maximum
    /// object-relative size where given, centered on <see cref="GetWorldLocation"/> moved by the
    /// rules' pixel offset, and turned by <see cref="GetWorldRotation"/>.
    /// </summary>
    protected RotRect GetRect(Vector2 spriteSize, float pixelToWorldScale)
    {
        Vector2 size = spriteSize * pixelToWorldScale;
        if (_rules.MaxWorldSize != Vector2.Zero)
            size = Vector2.Min(size, _rules.MaxWorldSize);
        if (_rules.MaxObjectRelativeSize != Vector2.Zero)
            size = Vector2.Min(size, _state.GetSelectionRect(_obj).Size * _rules.MaxObjectRelativeSize);

        Direction rotation = GetWorldRotation();
        Vector2 center = GetWorldLocation() + (_rules.PixelOffset * pixelToWorldScale).Transform(rotation);
        return RotRect.CenteredOn(center, size, rotation);
    }

    /// <summary>
    /// The point of the object's selection rect that lies toward <paramref name="objRelativeDir"/>
    /// from its center, in the object's frame: the middle of an edge for a straight direction
    /// (Up is the middle of the top edge), a corner for a diagonal one (UpLeft is the top-left
    /// corner).
    /// </summary>
    protected Vector2 GetSelectionRectPoint(Direction objRelativeDir)
    {
        RotRect rect = _state.GetSelectionRect(_obj);
        Vector2 dir = Vector2.FromAngle((float)objRelativeDir);
        Vector2 local = new Vector2(MathF.Sign(MathF.Round(dir.X)) * rect.Width / 2, MathF.Sign(MathF.Round(dir.Y)) * rect.Height / 2);
        return rect.Center + local.Transform(rect.Rotation);
    }
}
