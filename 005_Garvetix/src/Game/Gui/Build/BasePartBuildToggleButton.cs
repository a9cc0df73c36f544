/*
 * Provides an abstract image button that steps through the numbered modes listed in a
 * PartToggleGuiRules and shows the current mode's sprite, text and tooltip. Every change of Mode
 * goes through its setter, which records the previous mode, updates the visuals, calls the
 * OnModeChanged hook and then raises ModeChanged. The static Create picks a concrete subclass from
 * the rules' style. While the button is active, a hotkey handler cycles to the next mode whose
 * hotkey was pressed, limited to the available-choices set that subclasses can narrow.
 */
using Garvetix.Input;
using Halfling.Gui;
using Halfling.Collections;
using Halfling.Pooling;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Text;

namespace Garvetix.Game.Gui.Build;

using System.Collections.Generic;

internal abstract class BasePartBuildToggleButton : ImageButton
{
    public event EventHandler<EventArgs>? ModeChanged;

    public PartToggleGuiRules Rules { get; }

    public int Mode
    {
        get => this.p_mode;
        set
        {
            if (value != this.p_mode)
            {
                // p_mode starts at -1, so the constructor's first assignment does not overwrite
                // PrevMode.
                if (this.p_mode >= 0)
                {
                    this.PrevMode = this.p_mode;
                }

                this.p_mode = value;

                // First throws if no choice has this ModeNum, after p_mode has already been
                // updated.
                var choice = this.Rules.Choices.First(c => c.ModeNum == value);
                this.ImageSprite.CopySpriteFrom(choice.ButtonSprite);
                this.TextProvider = choice.ButtonTextKey;
                // A null key would leave the previous mode's label, so the text is cleared
                // explicitly.
                if (this.TextProvider == null)
                {
                    this.Text = "";
                }

                this.ToolTips.TextProvider = choice.ButtonToolTipKey;
                if (this.ToolTips.TextProvider == null)
                {
                    this.ToolTips.Text = "";
                }

                this.OnModeChanged();
                this.ModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Holds 1 until the mode changes for the first time after construction.
    /// </summary>
    public int PrevMode { get; private set; } = 1;

    /// <summary>
    /// Modes that hotkeys and the parameterless CycleMode may select; it starts as every choice's
    /// mode.
    /// </summary>
    protected readonly HashSet<int> _availableChoices = [];

    private int p_mode = -1;

    protected BasePartBuildToggleButton(PartToggleGuiRules rules, ImageButton copySettingsFrom) : base(copySettingsFrom)
    {
        if (rules == null)
        {
            throw new ArgumentNullException(nameof(rules));
        }

        this.Rules = rules;

        this.Size = new Halfling.Geometry.Vector2(50.0f, 50.0f);

        this.ClickController.HotkeyMode = ClickMode.Release;
        this.StateNormalTextRenderer.XmlFormatting = true;
        this.StateHighlightedTextRenderer.XmlFormatting = true;
        this.StatePressedTextRenderer.XmlFormatting = true;
        this.StateDisabledTextRenderer.XmlFormatting = true;

        this._availableChoices.AddRange(rules.Choices.Select(c => c.ModeNum));

        // This runs the setter, so a subclass's OnModeChanged override runs before the subclass
        // constructor body. Empty Choices throws here.
        this.Mode = rules.Choices[0].ModeNum;

        this.BeforeInputWhileActive(this.OnHandleHotkeys);
    }

    public static BasePartBuildToggleButton Create(GameGui gameGui, PartToggleGuiRules rules)
    {
        return rules.Style switch
        {
            PartToggleGuiStyle.CycledButton => new PartCycledBuildToggleButton(rules),
            PartToggleGuiStyle.Switch or PartToggleGuiStyle.OffAlertSwitch => new PartSwitchedBuildToggleButton(rules),
            PartToggleGuiStyle.Popout => new PartPopoutBuildToggleButton(gameGui, rules),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// When several modes are selected, one is shown: First scans Choices from the front, Last from
    /// the back. For choices [2, 5, 7] and modes {5, 7}, First shows 5 and Last shows 7. If nothing
    /// matches, Mode is left unchanged.
    /// </summary>
    public virtual void SetMultipleSelected(HashSet<int> modes)
    {
        if (modes == null)
        {
            throw new ArgumentNullException(nameof(modes));
        }

        var order = this.Rules.MultipleModesDisplayOrder;
        switch (order)
        {
            case PartToggleDisplayOrder.First:
            {
                for (var i = 0; i < this.Rules.Choices.Length; i++)
                {
                    var modeNum = this.Rules.Choices[i].ModeNum;
                    if (modes.Contains(modeNum))
                    {
                        var mode = modeNum;
                        this.Mode = mode;
                        return;
                    }
                }

                break;
            }
            case PartToggleDisplayOrder.Last:
            {
                for (var i = this.Rules.Choices.Length - 1; i >= 0; i--)
                {
                    var modeNum = this.Rules.Choices[i].ModeNum;
                    if (modes.Contains(modeNum))
                    {
                        var mode = modeNum;
                        this.Mode = mode;
                        return;
                    }
                }

                break;
            }
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Replaces the set wholesale but does not change the current Mode, even if it is no longer
    /// listed.
    /// </summary>
    public virtual void SetAvailableChoices(HashSet<int> modes)
    {
        if (modes == null)
        {
            throw new ArgumentNullException(nameof(modes));
        }

        this._availableChoices.Clear();
        this._availableChoices.AddRange(modes);
    }

    /// <summary>
    /// With modes 0, 1 and 2 and current mode 0, pressing only 0's hotkey finds no other pressed
    /// mode, so Mode reverts to PrevMode. Pressing 1 and 2 together moves to 1, the next pressed
    /// mode after the current one.
    /// </summary>
    private void OnHandleHotkeys(object? sender, EventArgs e)
    {
        // The pooled set is returned when the using scope ends.
        using var tempModes = TempHashSet<int>.Alloc();
        HashSet<int> modes = tempModes;

        foreach (var choice in this.Rules.Choices)
        {
            if (this._availableChoices.Contains(choice.ModeNum))
            {
                var hotkey = Inputs.GetPartToggleHotkey(choice);
                if (hotkey.WasPressed)
                {
                    modes.Add(choice.ModeNum);
                }
            }
        }

        if (modes.Count > 0 && !this.CycleMode(modes))
        {
            this.Mode = this.PrevMode;
        }
    }

    protected void CycleMode()
    {
        this.CycleMode(this._availableChoices);
    }

    protected bool CycleMode(ICollection<int> legalModes)
    {
        if (legalModes == null)
        {
            throw new ArgumentNullException(nameof(legalModes));
        }

        // Starts at offset 1 so the current mode is never rechosen, and wraps around. With 4
        // choices and current index 2, it checks 3, 0 and then 1. It returns false when no other
        // choice is legal.
        var modeIndex = this.Rules.Choices.FindIndex(c => c.ModeNum == this.Mode);
        for (var i = 1; i < this.Rules.Choices.Length; i++)
        {
            var checkIndex = (modeIndex + i)%this.Rules.Choices.Length;
            var checkMode = this.Rules.Choices[checkIndex].ModeNum;
            if (legalModes.Contains(checkMode))
            {
                this.Mode = checkMode;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Raises the event without running OnModeChanged or changing Mode.
    /// </summary>
    protected void InvokeModeChanged()
    {
        this.ModeChanged?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void OnModeChanged()
    {
    }
}
