/*
 * Builds a modal dialog in which the player chooses which kinds of world objects to clear, then
 * sends that choice as one multiplayer input. The selection lives in a flags field: each category
 * toggle sets or clears its own bit, and the local UpdateUi helper re-enables or disables the
 * action buttons from that mask after every change. Confirming copies the mask into a static field
 * so the next dialog opens with the same boxes ticked, enqueues the input on the game's net
 * manager and pops the dialog's state. Cancelling only pops the state.
 */
using System;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative.MPInputs;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Layout;
using Halfling.Input;

namespace Garvetix.Modes.Creative.Gui;

internal class ClearObjectsDialog : DialogBase
{
    /// <summary>
    /// Shared by every instance; written only on a confirmed clear, so a cancelled dialog leaves
    /// the previous choice in place.
    /// </summary>
    private static MPClearObjectsInput.ObjectTypes s_lastClearTypes;
    private readonly GameRoot _game;
    /// <summary>
    /// Bit mask of the categories currently ticked; zero means nothing is selected.
    /// </summary>
    private MPClearObjectsInput.ObjectTypes _clearTypes;

    public ClearObjectsDialog(GameRoot game)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));

        // Seeds the working mask from the last confirmed choice; the toggles read it when they are
        // created below.
        _clearTypes = s_lastClearTypes;
        // Left -300 and Right 300 around the centre anchor give a 600-unit-wide box whose height
        // follows its content.
        var outerBox = new LayoutBox(WidgetRules.Instance.MaskedLayoutBox)
                       {
                           AnchorRect = AnchorPresets.Center,
                           Left = -300f,
                           Right = 300f,
                           AutoSize = { AutoHeightMode = AutoSizeMode.Full, Anchor = new(0.5f) },

        };

        outerBox.Children.BorderPadding = new Borders(10f);
        outerBox.Children.LayoutAlgorithm = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.Horizontal, true, 2);
        outerBox.Children.WidgetPadding = new(10f);

        AddChild(outerBox);

        var headerBox = new SimpleBox
                        {
                            DockMode = DockMode.Top,
                            AutoSize = { AutoHeightMode = AutoSizeMode.Full },
                            NineSlice = { Flags = NineSliceFlags.ExtendRight | NineSliceFlags.ExtendLeft }
                        };
        outerBox.DockedChildren.Add(headerBox);

        var headerLabel = new Label
                          {
                              TextProvider = Strings.KeyString("CreativeMode/ClearObjectsHeader"),
                              AnchorRect = AnchorPresets.TopStretch,
                              AutoSize = { AutoHeightMode = AutoSizeMode.Full },
                              TextRenderer =
                              {
                                  Padding = new(10f),
                                  OversizeMode = Halfling.Graphics.Text.OversizeMode.Scale,
                                  XmlFormatting = true
                              },
                          };
        headerBox.AddChild(headerLabel);

        var bottomBox = new SimpleBox
                        {
                            DockMode = DockMode.Bottom,
                            Height = 70f,
                            NineSlice = { Flags = NineSliceFlags.ExtendLeft | NineSliceFlags.ExtendTop }
                        };
        bottomBox.Children.BorderPadding = new Borders(10f);
        // Inserted at index 0, so the button bar comes before the header in the docked-children
        // order.
        outerBox.DockedChildren.Insert(0, bottomBox);

        // Covers the left half of the bar, and Right -5 trims its inner edge; the cancel button
        // mirrors this with Left 5, leaving a 10-unit gap between the two.
        var clearBtn = new Button(WidgetRules.Instance.OkayButton)
                       {
                           PercentileRect = new Halfling.Geometry.Rect(0f, 0f, 50f, 100f),
                           Right = -5f,
                           TextProvider = Strings.KeyString("CreativeMode/ClearSelected"),
                           Hotkey = Inputs.General.Confirm
                       };
        clearBtn.Clicked += OnClearClicked;
        bottomBox.AddChild(clearBtn);

        var cancelBtn = new Button
                        {
                            PercentileRect = new Halfling.Geometry.Rect(50f, 0f, 50f, 100f),
                            Left = 5f,
                            TextProvider = Strings.KeyString("Misc/Cancel"),
                            Hotkey = Inputs.General.Cancel,
                        };
        cancelBtn.Clicked += OnCancelClicked;
        bottomBox.AddChild(cancelBtn);

        // The select-all and select-none buttons, like every category toggle, take half the box
        // width less 5, so they sit two to a row.
        var selectAllBtn = new Button
                           {
                               TextProvider = Strings.KeyString("CreativeMode/ClearSelectAll"),
                               PercentileWidth = 50f,
                               Width = -5f,
                               Height = 32f,
                           };
        // Borrows the toggle check sound so these buttons sound like the toggles they change.
        selectAllBtn.ClickAudio.CopySettingsFrom(ToggleButton.DefaultCheck.ClickAudio);
        outerBox.AddChild(selectAllBtn);

        var selectNoneBtn = new Button
                            {
                                TextProvider = Strings.KeyString("CreativeMode/ClearSelectNone"),
                                PercentileWidth = 50f,
                                Width = -5f,
                                Height = 32f,
                            };
        selectNoneBtn.ClickAudio.CopySettingsFrom(ToggleButton.DefaultCheck.ClickAudio);
        outerBox.AddChild(selectNoneBtn);

        // Each call appends one toggle; the order of these calls is the order the categories
        // appear in the grid.
        AddToggle(Strings.KeyString("CreativeMode/ClearJunkShips"), MPClearObjectsInput.ObjectTypes.JunkShips);
        AddToggle(Strings.KeyString("CreativeMode/ClearAsteroids"), MPClearObjectsInput.ObjectTypes.Asteroids);
        AddToggle(Strings.KeyString("CreativeMode/ClearNonJunk"), MPClearObjectsInput.ObjectTypes.NonJunkShips);
        AddToggle(Strings.KeyString("CreativeMode/ClearStrandedCrew"), MPClearObjectsInput.ObjectTypes.HomelessSpaceCrew);
        AddToggle(Strings.KeyString("CreativeMode/ClearResources"), MPClearObjectsInput.ObjectTypes.Nuggets);
        AddToggle(Strings.KeyString("CreativeMode/ClearBullets"), MPClearObjectsInput.ObjectTypes.Bullets);
        AddToggle(Strings.KeyString("CreativeMode/ClearPlanets"), MPClearObjectsInput.ObjectTypes.Planets);
        AddToggle(Strings.KeyString("CreativeMode/ClearNebulas"), MPClearObjectsInput.ObjectTypes.Nebulas);
        AddToggle(Strings.KeyString("CreativeMode/ClearPOIs"), MPClearObjectsInput.ObjectTypes.POIs);
        AddToggle(Strings.KeyString("CreativeMode/ClearParticles"), MPClearObjectsInput.ObjectTypes.Particles);

        // UpdateUi is a local function, so it can be called before its declaration; this first
        // call sets the buttons' input state for the remembered mask.
        UpdateUi();

        void AddToggle(ITextProvider text, MPClearObjectsInput.ObjectTypes type)
        {
            // Starts ticked when its bit is present; with a remembered mask of Asteroids |
            // Bullets, only those two toggles start selected.
            var toggle = new ToggleButton(ToggleButton.Style.Circle) { PercentileWidth = 50f, Width = -5f, TextProvider = text, IsSelected = (_clearTypes & type) != 0 };
            outerBox.AddChild(toggle);

            // Each toggle changes only its own bit and then refreshes the buttons, so the mask
            // always mirrors the toggle states.
            toggle.Selected += (a, b) => { _clearTypes |= type; UpdateUi(); };
            toggle.Deselected += (a, b) => { _clearTypes &= ~type; UpdateUi(); };

            // Every call adds one handler per toggle to the shared buttons, so select-all and
            // select-none reach each category added above.
            selectAllBtn.Clicked += (a, b) => toggle.IsSelected = true;
            selectNoneBtn.Clicked += (a, b) => toggle.IsSelected = false;
        }

        void UpdateUi()
        {
            clearBtn.SelfInputActive = _clearTypes != 0;
            // Select-all turns off only when the mask equals All, and clear and select-none turn
            // off only at zero; with one category ticked, all three buttons stay active.
            selectAllBtn.SelfInputActive = _clearTypes != MPClearObjectsInput.ObjectTypes.All;
            selectNoneBtn.SelfInputActive = _clearTypes != 0;
        }

        WidgetRules.AddDialogTweens(this);
        WidgetRules.AddBlur(outerBox);

    }

    private void OnClearClicked(object sender, EventArgs e)
    {
        // Saved before the dialog closes, so reopening it shows this selection.
        s_lastClearTypes = _clearTypes;
        // The clear is sent as a queued network input rather than run here, with the mask value as
        // it stood at the click.
        _game.NetManager.EnqueueInput(new MPClearObjectsInput(_clearTypes));
        App.Director.PopState(this);

    }

    /// <summary>
    /// Discards the working mask without touching the static field.
    /// </summary>
    private void OnCancelClicked(object sender, EventArgs e)
    {
        App.Director.PopState(this);
    }
}
