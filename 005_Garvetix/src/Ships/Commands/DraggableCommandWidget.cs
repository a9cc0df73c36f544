/*
 * Adds dragging on top of CommandWidget. Pressing the handle clones the command into
 * Command.AdjustmentCommand, and moves while it is held update that copy. On release, the copy is
 * handed back through replacementCommand and cleared. Subclasses react through three hooks that
 * receive the start and current mouse locations.
 */
using Garvetix.Input;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;

namespace Garvetix.Ships.Commands;

abstract class DraggableCommandWidget : CommandWidget
{
	/// <summary>
	/// Where the drag began, kept so every OnDragging call measures from the same point.
	/// </summary>
	Vector2 _startWorldMouseLoc;

	protected DraggableCommandWidget(CommandWidgetRules rules, Command command) : base(rules, command)
	{
	}

	public override bool Input(
	  float                            pixelToWorldScale,
	  Vector2                          origin,
	  Vector2                          worldMouseLoc,
	  ref Command                      replacementCommand)
	{
		var ret = base.Input(pixelToWorldScale, origin, worldMouseLoc, ref replacementCommand);
		if(IsMouseDown)
		{
			// Only the press frame starts a drag, allocating a fresh local ID for the copy.
			if(Inputs.General.UIClick.WasPressed)
			{
				Command.AdjustmentCommand = Command.Clone(Command.Game.AllocLocalCommandID());
				_startWorldMouseLoc       = worldMouseLoc;
				OnStartDragging(origin, worldMouseLoc);
			}
			else if(Command.AdjustmentCommand != null)
			{
				OnDragging(origin, _startWorldMouseLoc, worldMouseLoc);
				var adjCmd = Command.AdjustmentCommand;
				// Set only on the first dragging frame, so it keeps the time adjusting began.
				adjCmd.AdjustingSince ??= Halfling.App.Clock.Time;
			}
		}
		else if(Command.AdjustmentCommand != null && !Inputs.General.UIClick)
		{
			OnEndDragging(origin, _startWorldMouseLoc, worldMouseLoc);
			replacementCommand         = Command.AdjustmentCommand;
			Command.AdjustmentCommand = null;
		}
		return ret;
	}

	protected virtual void OnStartDragging(Vector2 origin, Vector2 worldMouseLoc)
	{
	}

	protected virtual void OnDragging(Vector2 origin, Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
	{
	}

	protected virtual void OnEndDragging(Vector2 origin, Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
	{
	}
}
