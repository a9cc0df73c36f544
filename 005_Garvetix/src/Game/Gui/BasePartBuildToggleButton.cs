/*
 * Implements an abstract image button that shows one mode out of a PartToggleGuiRules choice list.
 * Setting Mode copies the matching choice's sprite, label key and tooltip key, then raises
 * ModeChanged with the previous and new mode. While the button is active, hotkeys are polled
 * before input. Pressed hotkeys for available choices form a candidate set, and CycleMode moves to
 * the next candidate in choice order, wrapping around. Create picks the cycled or popout subclass
 * from the rule's style. SetAvailableChoices and SetMultipleSelected let callers narrow the modes
 * and display a mixed selection.
 */
using Garvetix.Gui;
using Garvetix.Input;
using Halfling;
using Halfling.Collections;
using Halfling.Events;
using Halfling.Gui;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game.Gui
{
    internal abstract class BasePartBuildToggleButton : ImageButton
    {
        public event EventHandler<ValueChangedEventArgs<int>>? ModeChanged;

        public PartToggleGuiRules Rules { get; }
        
        /// <summary>
        /// -1 means no mode has been set yet; the constructor's first assignment therefore leaves
        /// PrevMode at its default.
        /// </summary>
        private int p_mode = -1;
        public int Mode
        {
            get => p_mode;
            set
            {
                if (value != p_mode)
                {
                    if (p_mode >= 0)
                    {
                        //only remember if the current mode is legit, otherwise retain prev mode from last change
                        PrevMode = p_mode;
                    }
                    p_mode = value;
                    // First throws unless the value is one of the rule's ModeNums, so only listed
                    // modes can be set.
                    var currentChoice = Rules.Choices.First(c => c.ModeNum == value);
                    ImageSprite.CopySpriteFrom(currentChoice.ButtonSprite);
                    TextProvider = currentChoice.ButtonTextKey;
                    // Clearing the text keeps a previous choice's label from staying on screen
                    // when the new choice has no label key.
                    if (TextProvider == null)
                    {
                        Text = "";
                    }
                    ToolTips.TextProvider = currentChoice.ButtonToolTipKey;
                    if (ToolTips.TextProvider == null)
                    {
                        ToolTips.Text = "";
                    }
                    ModeChanged?.Invoke(this, new ValueChangedEventArgs<int>(PrevMode, p_mode));
                }
            }
        }

        /// <summary>
        /// Example: changing mode 0 to 2 sets PrevMode to 0; the very first assignment from -1
        /// leaves it at 1.
        /// </summary>
        public int PrevMode { get; private set; } = 1;
        /// <summary>
        /// Modes that hotkeys and the parameterless CycleMode may pick; starts as every choice
        /// until a caller narrows it.
        /// </summary>
        protected readonly HashSet<int> _availableChoices = new HashSet<int>();

        protected BasePartBuildToggleButton(PartToggleGuiRules rules) : base(WidgetRules.Instance.HudImageButton)
        {
            if (rules == null)
            {
                throw new ArgumentNullException(nameof(rules));
            }
            Rules = rules;
            Size = new Halfling.Geometry.Vector2(50f, 50f);
            ClickController.HotkeyMode = ClickMode.OnDown;
            StateNormalTextRenderer.XmlFormatting = true;
            StateHighlightedTextRenderer.XmlFormatting = true;
            StatePressedTextRenderer.XmlFormatting = true;
            StateDisabledTextRenderer.XmlFormatting = true;
            //fill as available when not overridden
            _availableChoices.AddRange(rules.Choices.Select(c => c.ModeNum));
            // The rules need at least one choice, or this indexing throws.
            Mode = rules.Choices[0].ModeNum;
            this.BeforeInputWhileActive(OnHandleHotkeys);
        }

        public static BasePartBuildToggleButton Create(GameGui gameGui, PartToggleGuiRules rules)
        {
            switch (rules.Style)
            {
                case PartToggleGuiStyle.CycledButton:
                    return new PartCycledBuildToggleButton(rules);
                case PartToggleGuiStyle.Popout:
                    return new PartPopoutBuildToggleButton(gameGui, rules);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Shows the first or last choice, in rule order, that appears in modes; if none appears,
        /// Mode is left as it was.
        /// </summary>
        public virtual void SetMultipleSelected(HashSet<int> modes)
        {
            if (modes == null)
            {
                throw new ArgumentNullException(nameof(modes));
            }
            var displayOrder = Rules.MultipleModesDisplayOrder;
            switch (displayOrder)
            {
                case PartToggleDisplayOrder.First:
                    for (int i = 0; i < Rules.Choices.Length; i++)
                    {
                        var mode = Rules.Choices[i].ModeNum;
                        if (modes.Contains(mode))
                        {
                            Mode = mode;
                            break;
                        }
                    }
                    break;
                case PartToggleDisplayOrder.Last:
                    for (int i = Rules.Choices.Length - 1; i >= 0; i--)
                    {
                        var mode = Rules.Choices[i].ModeNum;
                        if (modes.Contains(mode))
                        {
                            Mode = mode;
                            break;
                        }
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Only changes which modes can be cycled to; the current Mode is kept even if it is no
        /// longer listed.
        /// </summary>
        public virtual void SetAvailableChoices(HashSet<int> modes)
        {
            if (modes == null)
            {
                throw new ArgumentNullException(nameof(modes));
            }
            _availableChoices.Clear();
            _availableChoices.AddRange(modes);
        }

        /// <summary>
        /// Example: choices [A, B, C] with Mode B and PrevMode A; pressing only B's hotkey leaves
        /// no other candidate, CycleMode returns false, and Mode reverts to A.
        /// </summary>
        private void OnHandleHotkeys(object? sender, EventArgs e)
        {
            // Pooled set, returned to its pool when the using scope ends.
            using var legalModes = TempHashSet<int>.Alloc();
            for (int i = 0; i < Rules.Choices.Length; i++)
            {
                var choice = Rules.Choices[i];
                if (_availableChoices.Contains(choice.ModeNum) && Inputs.GetPartToggleHotkey(choice).WasPressed)
                {
                    legalModes.Add(choice.ModeNum);
                }
            }
            if (legalModes.Count > 0 && !CycleMode(legalModes))
            {
                Mode = PrevMode;
            }
        }

        protected void CycleMode()
        {
            CycleMode(_availableChoices);
        }

        protected bool CycleMode(ICollection<int> legalModes)
        {
            if (legalModes == null)
            {
                throw new ArgumentNullException(nameof(legalModes));
            }
            // Example with three choices and the current one at index 2: i = 1 checks index 0,
            // then i = 2 checks index 1; the current choice itself is never picked.
            var currentChoiceIdx = Rules.Choices.FindIndex(c => c.ModeNum == Mode);
            for (int i = 1; i < Rules.Choices.Length; i++)
            {
                int wrappedChoiceIdx = (currentChoiceIdx + i) % Rules.Choices.Length;
                var wrappedChoice = Rules.Choices[wrappedChoiceIdx];
                if (legalModes.Contains(wrappedChoice.ModeNum))
                {
                    Mode = wrappedChoice.ModeNum;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lets subclasses re-raise ModeChanged with the current values without changing Mode.
        /// </summary>
        protected void InvokeModeChanged()
        {
            ModeChanged?.Invoke(this, new ValueChangedEventArgs<int>(PrevMode, Mode));
        }
    }
}
