/*
 * Builds one pending command per selected ship while a command mode is active, lets the player
 * shape those commands by holding a click, and on release turns them into multiplayer inputs
 * queued on the net manager. The pending set lives in Sim.PlayerInput.PendingCommands, keyed by
 * ship, and is shared by Input, RefreshCommands and both draw passes. Subclasses create each
 * command in UpdatePendingCommand and can override hooks for finalizing, update mode, separation,
 * cursor and whether the state stays active. The recorded press location marks a drag in progress:
 * while it is set, commands are no longer rebuilt, so the drag adjusts a fixed set.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Windows;
using Halfling.Pooling;
using Garvetix.Simulation;

namespace Garvetix.Game.SelectionStates;

/// <summary>
/// Every pending value is cast to TCommand, so the dictionary may hold only this state's command
/// type while the state is active.
/// </summary>
internal abstract class BaseCommandState<TCommand> : BaseSelectionState
        where TCommand : Command
{
    public override bool DisableMinimapClicking => true;

    /// <summary>
    /// Screen position where the current click began; it is non-null from the press frame until
    /// release and freezes command generation in RefreshCommands.
    /// </summary>
    private Vector2? _screenMouseLocOnPress;
    /// <summary>
    /// Set when a release issued commands but ShouldKeepStateActive still held; the first later
    /// frame where it returns false clears the selection.
    /// </summary>
    private bool _autoClearState;

    protected BaseCommandState(GameRoot game) : base(game)
    {
    }

    public override void OnSelected()
    {
        // Clearing first removes commands left by another command state, which would otherwise
        // fail the cast to TCommand.
        Sim.PlayerInput.PendingCommands.Clear();
        this.RefreshCommands();
    }

    public override void OnDeselected()
    {
        Sim.PlayerInput.PendingCommands.Clear();
        // Resetting both fields keeps a reselected state from resuming an old drag or clearing
        // itself at once.
        this._screenMouseLocOnPress = null;
        this._autoClearState = false;
    }

    public override void Input()
    {
        // A null cursor leaves whichever cursor is already set.
        Cursor? cursor = this.GetCursor();
        if (cursor != null)
        {
            this.Game.Cursor = cursor;
        }

        // The refresh runs before the press is recorded, so the press frame still rebuilds
        // commands once and later drag frames only prune them.
        this.RefreshCommands();

        if (Inputs.General.UIEitherClick.WasPressed)
        {
            this._screenMouseLocOnPress = App.Mouse.Location;
        }

        if (this._screenMouseLocOnPress.HasValue)
        {
            if (Inputs.General.UIEitherClick)
            {
                // When the pointer is over the minimap its mapped world position wins over the
                // main view's.
                Vector2 worldMouseLoc = this.Game.Gui.GlobalGui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;
                foreach (Command command in Sim.PlayerInput.PendingCommands.Values)
                {
                    // On every held frame each pending command is reshaped from the current world
                    // and screen positions against the original press point.
                    this.HoldClickAdjustCommand((TCommand)command, worldMouseLoc, App.Mouse.Location, this._screenMouseLocOnPress.Value);
                }
            }
            else if (Inputs.General.UIEitherClick.WasReleased)
            {
                // A release with nothing pending ends the drag but leaves the state and selection
                // untouched.
                if (Sim.PlayerInput.PendingCommands.Count > 0)
                {
                    // isFirst is true only for the first input built during this release and false
                    // for all later ones.
                    bool isFirst = true;
                    MPEnqueueCommandsInput? combinedInput = null;
                    foreach (Command x in Sim.PlayerInput.PendingCommands.Values)
                    {
                        TCommand cmd = (TCommand)x;

                        cmd.PlayerTimeGiven = App.Clock.Time;
                        // The hook may replace the command or set it to null through ref; a null
                        // result is skipped below.
                        this.FinalizeCommand(ref cmd);

                        // Commands failing these checks are silently dropped, yet they are still
                        // cleared with the rest afterwards.
                        if (cmd != null && cmd.IsValid() && cmd.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
                        {
                            // In update mode each ship gets its own input: an enqueue when it
                            // shows no current command, otherwise a replacement of the displayed
                            // one.
                            if (this.UseUpdateMode(cmd.Ship))
                            {
                                Garvetix.Game.Multiplayer.MPInput mpInput;
                                if (x.Ship.Commands.CurDisplayedCommand == null)
                                {
                                    mpInput = new MPEnqueueCommandsInput(cmd, false, isFirst);
                                }
                                else
                                {
                                    mpInput = new MPReplaceCommandInput(x.Ship.Commands.CurDisplayedCommand, cmd, isFirst);
                                }
                                this.Game.NetManager.EnqueueInput(mpInput);
                                isFirst = false;
                            }
                            else
                            {
                                // Commands outside update mode share one lazily created enqueue
                                // input that carries the AppendSelection state.
                                if (combinedInput == null)
                                {
                                    combinedInput = new MPEnqueueCommandsInput(Inputs.Game.AppendSelection, isFirst);
                                }
                                combinedInput.Commands.Add(cmd);
                                isFirst = false;
                            }
                        }
                    }
                    if (combinedInput != null)
                    {
                        // This acts as an exclusive-or: with the setting on, a single-click
                        // release matches arrival times and a double-click release does not; with
                        // it off, the reverse holds.
                        if (Inputs.Game.CommandDoubleClick.WasReleased != Settings.EnableArrivalMatching)
                        {
                            combinedInput.MatchArrivalTimes();
                        }
                        if (Inputs.Game.AppendSelection && Inputs.Game.CommandDoubleClick.WasReleased)
                        {
                            // The removal input is enqueued before the combined input, so it is
                            // queued ahead of the new commands.
                            this.Game.NetManager.EnqueueInput(combinedInput.CreateRemovePreviousDoubleClickCommandsInput());
                        }
                        this.Game.NetManager.EnqueueInput(combinedInput);
                    }
                    // Emptying the set lets the next frame rebuild commands from scratch.
                    Sim.PlayerInput.PendingCommands.Clear();

                    // By default holding AppendSelection keeps the mode for further orders, and
                    // the flag makes it close once that key is let go.
                    if (this.ShouldKeepStateActive())
                    {
                        this._autoClearState = true;
                    }
                    else
                    {
                        this.Game.Gui.StateSelectionManager.ClearSelected();
                    }
                }

                // The drag ends even when nothing was issued.
                this._screenMouseLocOnPress = null;
            }
        }

        if (this._autoClearState && !this.ShouldKeepStateActive())
        {
            this.Game.Gui.StateSelectionManager.ClearSelected();
        }
    }

    public override void NoInput()
    {
        Cursor? cursor = this.GetCursor();
        if (cursor != null)
        {
            this.Game.Cursor = cursor;
        }
        // Without input no pending command is kept, so the draw passes show only the ships'
        // existing queues.
        Sim.PlayerInput.PendingCommands.Clear();
    }

    /// <summary>
    /// Implementations create, update or null the command; a null result removes the ship from the
    /// pending set.
    /// </summary>
    protected abstract void UpdatePendingCommand(Ship ship, ref TCommand command);

    private void RefreshCommands()
    {
        // A ship is left out while it is displayed as following in formation relative to the
        // selected executable ships.
        bool _IsCommandable(Ship ship) => !ship.Commands.IsFollowingInFormationDisplayed(Sim.PlayerInput.SelectedCommandExecutableShips);

        // Removals are gathered in a pooled list because the dictionary can't be changed while its
        // keys are enumerated; the using block returns the list.
        using (var toRemove = TempList<Ship>.Alloc())
        {
            foreach (Ship ship in Sim.PlayerInput.PendingCommands.Keys)
            {
                if (!ship.IsSelected || !_IsCommandable(ship))
                {
                    toRemove.Add(ship);
                }
            }

            foreach (Ship ship in toRemove)
            {
                Sim.PlayerInput.PendingCommands.Remove(ship);
            }

            // During a drag only the pruning above runs, so held-click adjustments aren't
            // overwritten.
            if (!this._screenMouseLocOnPress.HasValue)
            {
                foreach (Ship ship in Sim.PlayerInput.SelectedCommandExecutableShips)
                {
                    if (_IsCommandable(ship))
                    {
                        TCommand cmd;
                        if (Sim.PlayerInput.PendingCommands.TryGetValue(ship, out Command x))
                        {
                            cmd = (TCommand)x;
                        }
                        else
                        {
                            cmd = null;
                        }

                        // The existing command is passed in so the subclass can update it instead
                        // of building a new one each frame.
                        this.UpdatePendingCommand(ship, ref cmd);

                        if (cmd != null)
                        {
                            Sim.PlayerInput.PendingCommands[ship] = cmd;
                        }
                        else
                        {
                            Sim.PlayerInput.PendingCommands.Remove(ship);
                        }
                    }
                }


                // Separation runs after every ship has its command, so it sees the whole set
                // together with the pointer location.
                if (this.SeparateMoveCommands())
                {
                    Vector2 worldMouseLoc = this.Game.Gui.GlobalGui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;
                    Command.SeparateCommands(Sim.PlayerInput.PendingCommands.Values, worldMouseLoc);
                }
            }
        }
    }

    protected virtual void HoldClickAdjustCommand(TCommand cmd, Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2 originScreenMouseLoc)
    {
        cmd.HoldClickAdjust(worldMouseLoc, screenMouseLoc, originScreenMouseLoc);
    }

    protected virtual void FinalizeCommand(ref TCommand command)
    {
    }

    /// <summary>
    /// The default false puts every valid command into the one combined enqueue input.
    /// </summary>
    protected virtual bool UseUpdateMode(Ship ship)
    {
        return false;
    }

    protected virtual bool SeparateMoveCommands()
    {
        return true;
    }

    protected virtual Cursor? GetCursor()
    {
        return null;
    }

    protected virtual bool ShouldKeepStateActive()
    {
        return Inputs.Game.AppendSelection;
    }

    /// <summary>
    /// A ship with a valid pending command shows, while appending outside update mode, its queued
    /// commands plus the pending one starting at NextDisplayedCommandOrigin; otherwise only the
    /// pending command, starting at the ship's center. Other ships show their queue alone.
    /// </summary>
    public override void DrawUnderlay()
    {
        float uniformScale = this.Sim.Camera.UniformScale;
        float pixelToWorldScale = this.Sim.PixelToWorldScale;

        var mouseLoc = this.Game.Gui.GlobalGui.Minimap.WorldMouseLoc ?? this.Sim.WorldMouseLoc;

        foreach (Ship ship in Sim.PlayerInput.SelectedCommandExecutableShips)
        {
            if (Sim.PlayerInput.PendingCommands.TryGetValue(ship, out Command command) && command.IsValid())
            {
                if (Inputs.Game.AppendSelection && !this.UseUpdateMode(ship))
                {
                    ship.Commands.DrawCommandUnderlays(mouseLoc, uniformScale, pixelToWorldScale, false);
                    command.DrawUnderlay(ship.Commands.NextDisplayedCommandOrigin, mouseLoc, this.Sim.Camera.UniformScale, pixelToWorldScale, widgetMode: false, isPending: true);
                }
                else
                {
                    command.DrawUnderlay(ship.WorldCenter, mouseLoc, this.Sim.Camera.UniformScale, pixelToWorldScale, widgetMode: false, isPending: true);
                }
            }
            else
            {
                ship.Commands.DrawCommandUnderlays(mouseLoc, uniformScale, pixelToWorldScale, false);
            }
        }
    }

    /// <summary>
    /// Follows the same three cases as DrawUnderlay, using the overlay calls.
    /// </summary>
    public override void DrawOverlay()
    {
        float uniformScale = this.Sim.Camera.UniformScale;
        float pixelToWorldScale = this.Sim.PixelToWorldScale;

        var mouseLoc = this.Game.Gui.GlobalGui.Minimap.WorldMouseLoc ?? this.Sim.WorldMouseLoc;

        foreach (Ship ship in Sim.PlayerInput.SelectedCommandExecutableShips)
        {
            if (Sim.PlayerInput.PendingCommands.TryGetValue(ship, out Command command) && command.IsValid())
            {
                if (Inputs.Game.AppendSelection && !this.UseUpdateMode(ship))
                {
                    ship.Commands.DrawCommandOverlays(mouseLoc, uniformScale, pixelToWorldScale, false);
                    command.DrawOverlay(ship.Commands.NextDisplayedCommandOrigin, mouseLoc, this.Sim.Camera.UniformScale, pixelToWorldScale, widgetMode: false, isPending: true);
                }
                else
                {
                    command.DrawOverlay(ship.WorldCenter, mouseLoc, this.Sim.Camera.UniformScale, pixelToWorldScale, widgetMode: false, isPending: true);
                }
            }
            else
            {
                ship.Commands.DrawCommandOverlays(mouseLoc, uniformScale, pixelToWorldScale, false);
            }
        }
    }
}
