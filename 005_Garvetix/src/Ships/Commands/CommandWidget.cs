/*
 * Base for on-screen handles attached to a command. It tracks whether the mouse hovers over or
 * presses the handle, picks the sprite for that state and reports whether it took the input. The
 * press state carries over from one Input call to the next, so a held click stays with the widget
 * that began it, and Reset clears it. Subclasses supply the handle's rotation and may change its
 * location, tint or visibility.
 */
using System;
using Garvetix.Input;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;

namespace Garvetix.Ships.Commands;

abstract partial class CommandWidget
{
	public CommandWidgetRules Rules { get; }
	public Command Command { get; }

	public bool IsMouseOver { get; private set; } = false;
	public bool IsMouseDown { get; private set; } = false;

	protected CommandWidget(CommandWidgetRules rules, Command command)
	{
		if(rules == null)
			throw new ArgumentNullException(nameof(rules));
		if(command == null)
			throw new ArgumentNullException(nameof(command));
		Rules = rules;
		Command = command;
	}

	public virtual bool ShouldShowWidget(bool widgetMode)
		=> widgetMode;

	public virtual bool Input(
	  float                            pixelToWorldScale,
	  Vector2                          origin,
	  Vector2                          worldMouseLoc,
	  ref Command                      replacementCommand)
	{
		// While the Command input is held or was just released, the widget drops hover and press
		// and claims no input.
		if(Inputs.Game.Command || Inputs.Game.Command.WasReleased)
		{
			IsMouseOver = false;
			IsMouseDown = false;
			return false;
		}
		// GetSprite reads the state left by the previous call, so the hit rectangle is sized from
		// last frame's sprite.
		var rect          = GetRect(GetSprite().Size, pixelToWorldScale, origin);
		// On the release frame, hover counts only if this widget held the press.
		IsMouseOver       = rect.Contains(worldMouseLoc) && !Inputs.General.UIClick && (!Inputs.General.UIClick.WasReleased || IsMouseDown);
		// A press started inside the rect lasts while the click is held, even after the cursor
		// leaves; releasing clears it.
		IsMouseDown       = Inputs.General.UIClick && IsMouseDown || Inputs.General.UIClick.WasPressed && rect.Contains(worldMouseLoc);
		return IsMouseOver || IsMouseDown;
	}

	public virtual void Reset()
	{
		IsMouseOver = false;
		IsMouseDown = false;
	}

	protected virtual Color GetColorFactor()
		=> Color.White;

	private ISprite GetSprite()
	{
		if(IsMouseDown)
			return Rules.StateDownSprite;
		if(IsMouseOver)
			return Rules.StateOverSprite;
		return Rules.StateNoneSprite;
	}

	/// <summary>
	/// By default the handle stands where the order (or the copy being adjusted) ends.
	/// </summary>
	protected virtual Vector2    GetWorldLocation(Vector2 origin)
		=> (Command.AdjustmentCommand ?? Command).GetNextCommandOrigin(origin);
	protected abstract Direction GetWorldRotation(Vector2 origin);
}
