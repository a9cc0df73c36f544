/*
 * A popout box of formation controls for the selected ships. It holds one button per built-in
 * formation, a cancel button, and a toggle that reveals slots for custom formations. Each slot has
 * a letter button to apply the stored formation, plus save and delete buttons that edit the local
 * player's stored formations. Every action becomes a multiplayer input enqueued on the net manager
 * rather than a direct change to the simulation. Per-frame handlers attached with
 * BeforeInputWhileActive refresh which buttons are enabled or shown. A tween trigger fades and
 * scales the box in and out from its anchor corner.
 */
using System;
using System.Linq;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Formations;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Timing;

namespace Garvetix.Game.Gui;

internal class FormationsBox : LayoutBox
{
    private readonly GameRoot _game;

    public FormationsBox(GameRoot game, GameGui gameGui)
    {
        // gameGui is used only while building the box, so it is checked but not stored.
        _game = game ?? throw new ArgumentNullException(nameof(game));

        if (gameGui is null)
        {
            throw new ArgumentNullException(nameof(gameGui));
        }

        AutoSize.AutoWidthMode = AutoSizeMode.WrapContent;
        AutoSize.AutoHeightMode = AutoSizeMode.WrapContent;
        // The box wraps its buttons but stays inside the GUI's scaled bounds.
        AutoSize.Bounds = gameGui.ScaledBoundsProvider;

        Children.LayoutAlgorithm = LayoutAlgorithms.TileBottomLeftHorizontal;
        Children.BorderPadding = new Borders(10.0f);
        Children.WidgetPadding = new Vector2(10.0f, 10.0f);

        ToolTipDisplay = gameGui.ToolTipLabelAbove;

        // Connector.
        var connector = new Image(gameGui.Rules.PopoutConnector)
        {
            AnchorRect = new Rect(0.0f, 1.0f, 0.0f, 0.0f),
            Rect = new Rect(0.0f, 0.0f, 50.0f, 10.0f),
        };
        // The connector sits in its own single-child component rather than in Children, so the
        // tiling layout does not position it.
        Components.Add(new Halfling.Gui.Components.Children.WidgetSingleChild<Image>(this, connector));

        // Buttons.
        for (var i = 0; i < GameApp.Rules.Formations.Length; i++)
        {
            var formation = GameApp.Rules.Formations[i];

            var button = new ImageButton(formation.Icon)
            {
                Size = new Vector2(50.0f, 50.0f),
            };

            // The loop variable is copied so that each tooltip and click lambda captures its own
            // formation index.
            var index = i;
            button.ToolTips.TextProvider = new ReloadableFuncString(() =>
            {
                // The hotkey array may be shorter than the formation list. Without a binding, ci
                // is null and the tooltip is formatted with a null hotkey.
                var ci = index < Inputs.Formations.MakeFormation.Length
                    ? Inputs.Formations.MakeFormation[index]
                    : null;

                return Strings.FormatText("Formations/NameHotkeyTipFmt", formation.NameKey, ci);
            });

            AddChild(button);

            button.Clicked += (a, e) =>
            {
                // True when exactly one of the two is set. With avoidance enabled in settings and
                // the invert key not held the result is true; with both it is false.
                var invert = Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance;

                var mpInput = formation.MakeFormationInput(
                    _game.Sim.PlayerInput.SelectedCommandExecutableShips, game.AllocLocalCommandID, invert, true);
                _game.NetManager.EnqueueInput(mpInput);
            };
        }

        var cancelBtn = new ImageButton(gameGui.Rules.CancelFormationIcon)
        {
            Size = new Vector2(50.0f, 50.0f),
        };

        cancelBtn.ToolTips.TextProvider = Strings.KeyString("Formations/CancelTip");
        cancelBtn.Clicked += OnCancelClicked;

        // Runs each frame while the button is active. Cancel is input-enabled only if some
        // selected ship is currently shown following a formation; otherwise it is drawn with the
        // disabled shader.
        cancelBtn.BeforeInputWhileActive((a, b) =>
        {
            cancelBtn.SelfInputActive =
                _game.Sim.PlayerInput.SelectedShips.Any(s =>
                    s.Commands.CurDisplayedCommand is FollowCommand { IsFormation: true });
            cancelBtn.ImageSprite.Shader = cancelBtn.SelfInputActive
                ? null
                : WidgetRules.Instance.DisabledIconShader;
        });

        AddChild(cancelBtn);

        // Formations Popout button.
        var customFormationsButton = new ToggleButton(WidgetRules.Instance.HorizontalCategoryButton)
        {
            Size = new Vector2(25.0f, 50.0f),
            ToolTips = { TextProvider = Strings.KeyString("Formations/CustomFormationsTip") },
        };

        AddChild(customFormationsButton);

        // Formations Popout zone.
        var customFormationsArea = new LayoutBox
        {
            NineSlice = { Flags = NineSliceFlags.None },
            AutoSize = { AutoWidthMode = AutoSizeMode.WrapContent },
            Height = 70.0f,
            Children = { LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal, WidgetPadding = new Vector2(10.0f, 10.0f), ClipChildren = false },
        };

        // The custom formations area is switched on and off by the toggle button's selection
        // state.
        customFormationsArea.ComponentToggles[customFormationsArea] =
            new SelectionStateToggle(customFormationsButton.SelectionController, true);

        AddChild(customFormationsArea);

        // Individual slots (letter button, save button and delete button).
        for (var i = 0; i < GameApp.Rules.CustomFormations.Length; i++)
        {
            var index = i;
            var formation = GameApp.Rules.CustomFormations[i];

            // Group.
            var group = new SimpleBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                Size = new(50.0f, 70.0f),
                Children = { ClipChildren = false },
            };
            customFormationsArea.AddChild(group);

            // Letter.
            var btn = new Button
            {
                Rect = new(0.0f, 20.0f, 50.0f, 50.0f),
                TextProvider = formation.LetterKey,
                StateNormalTextRenderer = { FontSize = 32 },
                StateHighlightedTextRenderer = { FontSize = 32 },
                StatePressedTextRenderer = { FontSize = 32 },
                StateDisabledTextRenderer = { FontSize = 32 },
            };

            btn.ToolTips.TextProvider = new ReloadableFuncString(() =>
            {
                // Custom slot bindings follow the built-in ones in the same array. With 5 built-in
                // formations, slot 0 uses binding 5. Primary is preferred, then Secondary. With
                // neither, the tooltip falls back to the name-only format.
                var ci = (index + GameApp.Rules.Formations.Length) < Inputs.Formations.MakeFormation.Length
                    ? Inputs.Formations.MakeFormation[index + GameApp.Rules.Formations.Length].Primary
                      ?? Inputs.Formations.MakeFormation[index + GameApp.Rules.Formations.Length].Secondary
                    : null;

                if (ci is not null)
                {
                    return Strings.FormatText("Formations/NameHotkeyTipFmt", formation.NameKey, ci);
                }

                return Strings.FormatText("Formations/NameTipFmt", formation.NameKey);
            });
            // The same tooltip is shown while the letter button is input-disabled, which happens
            // when its slot is empty.
            btn.ToolTips.InputDisabledTextProvider = btn.ToolTips.TextProvider;

            btn.Clicked += (_, _) =>
            {
                // The slot is read at click time. The per-frame handler below enables this button
                // only while the slot exists.
                var cf = _game.LocalPlayerMemory.CustomFormations[index];
                var invert = Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance;

                var mpInput = cf.MakeFormationInput(
                    _game.Sim.PlayerInput.SelectedCommandExecutableShips, _game.AllocLocalCommandID, invert, true);
                _game.NetManager.EnqueueInput(mpInput);
            };

            group.AddChild(btn);

            // Save button.
            var saveBtn = new Button
            {
                Rect = new(0.0f, 0.0f, 50.0f, 20.0f),
                TextProvider = Strings.KeyString("Formations/Save"),
                ToolTips = { TextProvider = Strings.KeyString("Formations/SaveTip") },
                StateNormalTextRenderer = { FontSize = 12 },
                StateHighlightedTextRenderer = { FontSize = 12 },
                StatePressedTextRenderer = { FontSize = 12 },
                StateDisabledTextRenderer = { FontSize = 12 },
            };
            group.AddChild(saveBtn);

            saveBtn.Clicked += (a, ea) =>
            {
                // Saving first sends ad-hoc formation follow commands so the selected ships form
                // up now. It then stores a snapshot of their layout in the slot. If CreateFrom
                // returns null, nothing is stored, but the commands have already been enqueued.
                var mpInput = new MPEnqueueCommandsInput(true, false);
                foreach (var followCommand in FollowCommand.CreateAdHocFormationCommands(
                             _game.Sim.PlayerInput.SelectedCommandExecutableShips, false, false, true))
                {
                    mpInput.Commands.Add(followCommand);
                }

                _game.NetManager.EnqueueInput(mpInput);

                // Save is shown only while the slot is empty, so Add targets a free index.
                var jf = CustomFormation.CreateFrom(_game.Sim.PlayerInput.SelectedCommandExecutableShips);
                if (jf is not null)
                    _game.LocalPlayerMemory.CustomFormations.Add(index, jf);
            };

            // Delete button.
            var deleteBtn = new Button
            {
                Rect = new(0.0f, 0.0f, 50.0f, 20.0f),
                TextProvider = Strings.KeyString("Formations/Delete"),
                ToolTips = { TextProvider = Strings.KeyString("Formations/DeleteTip") },
                StateNormalTextRenderer = { FontSize = 12 },
                StateHighlightedTextRenderer = { FontSize = 12 },
                StatePressedTextRenderer = { FontSize = 12 },
                StateDisabledTextRenderer = { FontSize = 12 },
            };
            group.AddChild(deleteBtn);

            deleteBtn.Clicked += (a, ea) =>
            {
                _game.LocalPlayerMemory.CustomFormations.Remove(index);
            };

            // One handler per slot, registered on the box itself. A filled slot enables the letter
            // button and shows delete; an empty slot shows save instead.
            this.BeforeInputWhileActive((a, b) =>
            {
                var exists = _game.LocalPlayerMemory.CustomFormations.ContainsKey(index);
                btn.SelfInputActive = exists;
                saveBtn.SelfActive = !exists;
                deleteBtn.SelfActive = exists;
            });
        }

        // Animate
        RenderSettings.TransformAnchor = new Vector2(0.0f, 1.0f);

        // Both influencers use weight 1 minus the trigger weight. When fully shown (w = 1) they
        // have no effect; at w = 0.25 they pull 0.75 toward transparent and zero scale. A null
        // weight passes through as null.
        Triggers.Add(new Halfling.Gui.Triggers.TweenTriggers.WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
        {
            widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () =>
            {
                var weight = 1.0f;
                var w = weightFunc();
                return w.HasValue ? weight - w.Value : null;
            }));

            widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new(0.0f, 0.0f), () =>
            {
                var weight = 1.0f;
                var w = weightFunc();
                return w.HasValue ? weight - w.Value : null;
            }));
        })
        {
            InTime = (Time)0.1f, OutTime = (Time)0.1f,
            DontAnimateAtFull = true,
        });
    }

    /// <summary>
    /// Cancelling builds two inputs. The first clears every selected ship's commands. The second
    /// re-enqueues replacement commands so that each ship keeps going without its formation.
    /// </summary>
    private void OnCancelClicked(object sender, EventArgs e)
    {
        var mpMultiInput = new MPMultiInput();

        // append is false, so these replacement commands replace any other commands queued for
        // the ship.
        var mpEnqueueMovesInput = new MPEnqueueCommandsInput(false, false);
        foreach (var ship in _game.Sim.PlayerInput.SelectedShips)
        {
            mpMultiInput.SubInputs.Add(MPRemoveCommandInput.ClearCommands(ship));

            // A formation follower whose leader is attacking a valid target this ship can attack
            // gets its own attack on that target. Otherwise it is sent to each of its formation
            // world destinations as plain moves, keeping the formation's collision avoidance
            // setting.
            if (ship.Commands.CurDisplayedCommand is FollowCommand { IsFormation: true } curDisplayedFormationFollowCommand)
            {
                var leadShip = curDisplayedFormationFollowCommand.GetLeadShipDisplayed();
                if (leadShip.Commands.CurDisplayedCommand is AttackCommand attackCommand &&
                    attackCommand.IsValid() &&
                    attackCommand.Target.CanBeAttackedBy(ship))
                {
                    var cmd = new AttackCommand(ship, _game.AllocLocalCommandID(), attackCommand.Target,
                        curDisplayedFormationFollowCommand.CollisionAvoidance, false, false);
                    mpEnqueueMovesInput.Commands.Add(cmd);
                }
                else
                {
                    // Pooled list, released when the using scope ends at the close of this branch.
                    using var dests = TempList<(Vector2, Direction, Time, Color)>.Alloc();
                    curDisplayedFormationFollowCommand.GetWorldDestinations(dests, ship.WorldCenter);

                    if (dests.Count > 0)
                    {
                        for (var i = 0; i < dests.Count; i++)
                        {
                            var dest = dests[i].Item1;
                            var cmd = new MoveCommand(ship, _game.AllocLocalCommandID(), dest, null,
                                curDisplayedFormationFollowCommand.CollisionAvoidance, false, false);
                            mpEnqueueMovesInput.Commands.Add(cmd);
                        }
                    }
                }
            }
            else
            {
                // Ships not in a formation have their displayed commands cloned with fresh local
                // IDs, since the clear above removes the originals.
                foreach (var cmd in ship.Commands.DisplayedCommands)
                {
                    mpEnqueueMovesInput.Commands.Add(cmd.Clone(_game.AllocLocalCommandID()));
                }
            }
        }

        // The clearing input is enqueued ahead of the replacement commands.
        _game.NetManager.EnqueueInput(mpMultiInput);

        if (Settings.EnableArrivalMatching)
        {
            // Matching is applied once across the whole batch, so the arrival times of all
            // selected ships' moves are aligned together.
            mpEnqueueMovesInput.MatchArrivalTimes();
        }

        _game.NetManager.EnqueueInput(mpEnqueueMovesInput);
    }
}
