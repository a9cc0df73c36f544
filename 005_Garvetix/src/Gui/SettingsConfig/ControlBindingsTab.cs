/*
 * Builds the control-bindings settings page and stages binding edits until they are applied.
 * Inputs are found by reflection over the attributed nested types of Inputs and their attributed
 * fields and properties. Each distinct CustomInput gets one CustomInputState, kept in a shared
 * dictionary, and one widget per entry. Widgets edit CurPrimary and CurSecondary through a dialog
 * and raise Changed, which rechecks conflicts on all widgets and marks the tab dirty.
 * ApplySettings copies the staged values onto the CustomInput objects and raises
 * ControlBindingsChanged only if a value actually differed.
 */
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Garvetix.Gui.SettingsConfig;

internal class ControlBindingsTab : SettingsTab
{
    /// <summary>
    /// Set to true by every UpdateConflicted call, including the one made while building the page.
    /// It is cleared again at the end of CreateSettingsGui and after ApplySettings.
    /// </summary>
    private bool _hasChanges;
    /// <summary>
    /// Keyed by the CustomInput instance, so an input reached again reuses its existing state.
    /// Because this is a field, staged edits also survive a rebuild of the page.
    /// </summary>
    private readonly Dictionary<CustomInput, CustomInputState> _inputStates = new();

    #region Public events & methods
    /// <summary>
    /// Static and raised with a null sender, so subscribers learn only that some binding changed,
    /// not which tab or input.
    /// </summary>
    public static event EventHandler<EventArgs>? ControlBindingsChanged;

    public override bool HasChanges() => _hasChanges;

    /// <summary>
    /// Every state's Apply runs, because the right side of |= is always evaluated. So all staged
    /// values are written even after one reports a change.
    /// </summary>
    public override void ApplySettings()
    {
        var wasChanged = false;
        foreach (var inputState in _inputStates.Values)
        {
            wasChanged |= inputState.Apply();
        }

        // Cleared whether or not anything differed, since after Apply the staged and live values
        // match.
        _hasChanges = false;

        if (wasChanged)
        {
            ControlBindingsChanged?.Invoke(null, EventArgs.Empty);
        }
    }
    #endregion

    public override void CreateSettingsGui(ScrollBox page)
    {
        // Captured by the defaults handler and by UpdateConflicted. Both read it at call time, so
        // they see every widget added further down.
        var inputWidgets = new List<CustomInputWidget>();

        var defaultsBtn = new Button
        {
            Height = 40f,
            TextProvider = Strings.KeyString("Settings/Controls/Defaults"),
        };
        page.AddChild(defaultsBtn);
        // SetToDefault(false) suppresses each widget's Changed event, so conflicts are recomputed
        // once after the loop instead of once per widget. The reset runs only when the dialog
        // returns Button1.
        defaultsBtn.Clicked += async (_, _) =>
        {
            if (await TwoButtonDialog.Show(Strings.GetText("Settings/Controls/ConfirmDefaults")) == TwoButtonDialog.DialogResponse.Button1)
            {
                foreach (var widget in inputWidgets)
                {
                    widget.SetToDefault(false);
                }
                UpdateConflicted();
            }
        };
    
        // GetNestedTypes with no flags returns only public nested types. Of those, only types
        // carrying InputCategoryAttribute produce a category, and each starts collapsed.
        foreach (var categoryClass in typeof(Inputs).GetNestedTypes())
        {
            var categoryProps = categoryClass.GetCustomAttribute<InputCategoryAttribute>();

            if (categoryProps != null)
            {
                var category = CreateToggledCategory(categoryProps.Name, startToggled: false, out var childrenParent, out _);
                page.AddChild(category);

                // One field may carry both CustomInputAttribute and CustomInputArrayAttribute, and
                // each is handled independently. A field whose value is not of the expected type
                // makes the cast throw.
                foreach (var inputProp in categoryClass.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var info = inputProp.GetCustomAttribute<CustomInputAttribute>();
                    if (info != null)
                    {
                        var value = (CustomInput)inputProp.GetValue(null)!;
                        if (!_inputStates.TryGetValue(value, out var state))
                        {
                            // When the same input is reached twice, the state keeps the category
                            // and name from the first encounter; later widgets only reuse it.
                            _inputStates.Add(value, state = new CustomInputState(value, categoryProps.Name, info.Name));
                        }
                        var widget = new CustomInputWidget(state, info.Name, info.Description, _inputStates);
                        widget.Changed += UpdateConflicted;
                        childrenParent.AddChild(widget);
                        inputWidgets.Add(widget);
                    }

                    var arrayInfo = inputProp.GetCustomAttribute<CustomInputArrayAttribute>();
                    if (arrayInfo != null)
                    {
                        var value = (CustomInput[])inputProp.GetValue(null)!;
                        for (var i = 0; i < value.Length; i++)
                        {
                            // IndexOffset shifts only the displayed number. For example, with
                            // offset 1 the element at index 0 is named by FormatName(1), so an
                            // array of three shows 1 to 3.
                            var name = arrayInfo.FormatName(i + arrayInfo.IndexOffset);
                            var description = arrayInfo.FormatDescription(i + arrayInfo.IndexOffset);
                            var input = value[i];

                            if (!_inputStates.TryGetValue(input, out var state))
                            {
                                _inputStates.Add(input, state = new CustomInputState(input, categoryProps.Name, name));
                            }
                            var widget = new CustomInputWidget(state, name, description, _inputStates);
                            widget.Changed += UpdateConflicted;
                            childrenParent.AddChild(widget);
                            inputWidgets.Add(widget);
                        }
                    }

                }

                // Static properties marked DynamicCustomInputsAttribute supply input–name pairs at
                // runtime. These widgets get no description, so they have no tooltip.
                foreach (var prop in categoryClass.GetProperties(BindingFlags.Public | BindingFlags.Static))
                {
                    var attr = prop.GetCustomAttribute<DynamicCustomInputsAttribute>();
                    if (attr != null)
                    {
                        var dict = (IEnumerable<KeyValuePair<CustomInput, KeyString>>)prop.GetValue(null)!;
                        foreach (var (input, name) in dict)
                        {
                            if (!_inputStates.TryGetValue(input, out var state))
                            {
                                _inputStates.Add(input, state = new CustomInputState(input, categoryProps.Name, name));
                            }

                            var widget = new CustomInputWidget(state, name, null, _inputStates);
                            widget.Changed += UpdateConflicted;
                            childrenParent.AddChild(widget);
                            inputWidgets.Add(widget);
                        }
                    }
                }
            }
        }

        WidgetRules.AddChildrenLocationTweens(page.Children);
        // Sets the initial conflict markers, but it also sets _hasChanges, which is why the flag
        // is reset right after.
        UpdateConflicted();

        _hasChanges = false;

        // Ends the method before the local function declared below.
        return;
    
        // Refreshes every widget, not just the one that changed. One rebinding can create or clear
        // a conflict on any other input.
        void UpdateConflicted()
        {
            foreach (var inputWidget in inputWidgets)
            {
                inputWidget.RefreshConflicted(_inputStates);
            }
            _hasChanges = true;
        }
    }

    #region Types
    /// <summary>
    /// The staged binding edit for one CustomInput. CurPrimary and CurSecondary hold the pending
    /// values, where null means unbound. CustomInput itself is changed only by Apply.
    /// </summary>
    public class CustomInputState
    {
        public readonly CustomInput CustomInput;
        public readonly ITextProvider CategoryName;
        public readonly ITextProvider InputName;
        public CustomInputInfo? CurPrimary, CurSecondary;

        public CustomInputState(CustomInput ci, ITextProvider categoryName, ITextProvider inputName)
        {
            CustomInput = ci ?? throw new ArgumentNullException(nameof(ci));
            CategoryName = categoryName ?? throw new ArgumentNullException(nameof(categoryName));
            InputName = inputName ?? throw new ArgumentNullException(nameof(inputName));
            CurPrimary = ci.Primary;
            CurSecondary = ci.Secondary;
        }

        /// <summary>
        /// object.Equals handles null on either side, so a null-to-null pair counts as unchanged.
        /// The staged values are written back even when nothing differs.
        /// </summary>
        public bool Apply()
        {
            var wasChanged = !Equals(CustomInput.Primary, CurPrimary) || !Equals(CustomInput.Secondary, CurSecondary);
            CustomInput.Primary = CurPrimary;
            CustomInput.Secondary = CurSecondary;
            return wasChanged;
        }

        /// <summary>
        /// Checks a candidate binding for customInput against this state's current bindings.
        /// Forward asks whether this state's binding would trigger on info under customInput's
        /// modifier rule. Reverse asks whether info would trigger on this state's binding under
        /// this input's rule.
        /// </summary>
        public bool ConflictsWith(CustomInputInfo info, CustomInput customInput)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            if (customInput == null)
            {
                throw new ArgumentNullException(nameof(customInput));
            }

            if (!CanConflictWith(customInput, out var isForwardConflicting, out var isReverseConflicting))
            {
                return false;
            }
            if (CurPrimary != null)
            {
                if (isForwardConflicting && CurPrimary.WillTrigger(info, customInput.ExclusiveModifiers))
                {
                    return true;
                }
                if (isReverseConflicting && info.WillTrigger(CurPrimary, CustomInput.ExclusiveModifiers))
                {
                    return true;
                }
            }
            if (CurSecondary != null)
            {
                if (isForwardConflicting && CurSecondary.WillTrigger(info, customInput.ExclusiveModifiers))
                {
                    return true;
                }
                if (isReverseConflicting && info.WillTrigger(CurSecondary, CustomInput.ExclusiveModifiers))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear scan over every state, skipping itself by reference. It returns at the first
        /// conflict, so a conflict with any single other input is enough.
        /// </summary>
        public bool IsPrimaryConflicted(Dictionary<CustomInput, CustomInputState> inputStates)
        {
            if (inputStates == null)
            {
                throw new ArgumentNullException(nameof(inputStates));
            }

            foreach (var (otherCi, otherState) in inputStates)
            {
                if (otherState != this && PrimaryConflictsWith(otherState))
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsSecondaryConflicted(Dictionary<CustomInput, CustomInputState> inputStates)
        {
            if (inputStates == null)
            {
                throw new ArgumentNullException(nameof(inputStates));
            }

            foreach (var (otherCi, otherState) in inputStates)
            {
                if (otherState != this && SecondaryConflictsWith(otherState))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Forward checks ask whether this primary fires on the other's bindings, using the other's
        /// exclusivity. Reverse checks ask whether the other's bindings fire on this primary, using
        /// this input's exclusivity.
        /// </summary>
        private bool PrimaryConflictsWith(CustomInputState other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            if (!CanConflictWith(other.CustomInput, out var isForwardConflicting, out var isReverseConflicting))
            {
                return false;
            }

            if (CurPrimary != null && isForwardConflicting)
            {
                if (other.CurPrimary != null && CurPrimary.WillTrigger(other.CurPrimary, other.CustomInput.ExclusiveModifiers))
                {
                    return true;
                }
                if (other.CurSecondary != null && CurPrimary.WillTrigger(other.CurSecondary, other.CustomInput.ExclusiveModifiers))
                {
                    return true;
                }
            }
            if (isReverseConflicting)
            {
                // CurPrimary is tested again here because the reverse block is not inside the
                // earlier CurPrimary guard.
                if (other.CurPrimary != null && CurPrimary != null && other.CurPrimary.WillTrigger(CurPrimary, CustomInput.ExclusiveModifiers))
                {
                    return true;
                }
                if (other.CurSecondary != null && CurPrimary != null && other.CurSecondary.WillTrigger(CurPrimary, CustomInput.ExclusiveModifiers))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Mirror of PrimaryConflictsWith for this state's secondary binding.
        /// </summary>
        private bool SecondaryConflictsWith(CustomInputState other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            if (!CanConflictWith(other.CustomInput, out var isForwardConflicting, out var isReverseConflicting))
            {
                return false;
            }

            if (CurSecondary != null && isForwardConflicting)
            {
                if (other.CurPrimary != null && CurSecondary.WillTrigger(other.CurPrimary, other.CustomInput.ExclusiveModifiers))
                {
                    return true;
                }
                if (other.CurSecondary != null && CurSecondary.WillTrigger(other.CurSecondary, other.CustomInput.ExclusiveModifiers))
                {
                    return true;
                }
            }
            if (isReverseConflicting)
            {
                if (other.CurPrimary != null && CurSecondary != null && other.CurPrimary.WillTrigger(CurSecondary, CustomInput.ExclusiveModifiers))
                {
                    return true;
                }
                if (other.CurSecondary != null && CurSecondary != null && other.CurSecondary.WillTrigger(CurSecondary, CustomInput.ExclusiveModifiers))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether two inputs may conflict at all, and in which directions. Conflicts are
        /// excluded when their contexts do not conflict, when both have differing cursor contexts,
        /// or when either exclusion callback returns true. The directions then depend on
        /// ExclusiveModifiers.
        /// </summary>
        private bool CanConflictWith(CustomInput other, out bool isForwardConflicting, out bool isReverseConflicting)
        {
            isForwardConflicting = isReverseConflicting = false;

            if (!CustomInput.Context.ConflictsWith(other.Context))
            {
                return false;
            }
            // A null cursor context on either side does not exclude a conflict; only two non-null,
            // different contexts do.
            if (CustomInput.UICursorContext != null && other.UICursorContext != null && CustomInput.UICursorContext != other.UICursorContext)
            {
                return false;
            }
            if (CustomInput.DontConflictWith?.Invoke(other) ?? false)
            {
                return false;
            }
            if (other.DontConflictWith?.Invoke(CustomInput) ?? false)
            {
                return false;
            }
            // If either input ignores non-exclusive conflicts, two inputs that both lack exclusive
            // modifiers never conflict.
            if (CustomInput.IgnoreNonExclusiveConflicts || other.IgnoreNonExclusiveConflicts)
            {
                if (!CustomInput.ExclusiveModifiers && !other.ExclusiveModifiers)
                {
                    return false;
                }
            }
            // Worked cases, written as this/other: false/false and true/true give both directions.
            // True/false gives reverse only. False/true gives forward only. The WillTrigger checks
            // in the callers run only in the allowed directions.
            isForwardConflicting = other.ExclusiveModifiers || CustomInput.ExclusiveModifiers == other.ExclusiveModifiers;
            isReverseConflicting = CustomInput.ExclusiveModifiers || CustomInput.ExclusiveModifiers == other.ExclusiveModifiers;

            return isForwardConflicting || isReverseConflicting;
        }
    }

    /// <summary>
    /// One row showing an input's name plus primary and secondary buttons. Each button opens the
    /// customize dialog and carries a hidden conflict marker.
    /// </summary>
    private class CustomInputWidget : SimpleBox
    {
        private readonly CustomInputState _state;
        private readonly Button _primaryBtn, _secondaryBtn;
        private readonly Label _primaryConflictLbl, _secondaryConflictLbl;

        public event Action? Changed;

        public CustomInputWidget(CustomInputState state, ITextProvider name, ITextProvider? description, Dictionary<CustomInput, CustomInputState> inputStates)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            _state = state;

            // The name label takes the left 50 percent, the primary button 50–75 percent and the
            // secondary button 75–100 percent of the row.
            Height = 40f;
            Children.BorderPadding = new Borders(2f);

            if (description != null)
            {
                ToolTips.TextProvider = description;
            }
            {
                var nameLabel = new Label
                {
                    PercentileRect = new Rect(0f, 0f, 50f, 100f),
                    TextProvider = name,
                };
                nameLabel.TextRenderer.HAlignment = HAlignment.Left;
                nameLabel.TextRenderer.FontSize = 14;
                nameLabel.TextRenderer.Padding = new Borders(10f, 0f, 0f, 0f);
                AddChild(nameLabel);
            }
            {
                _primaryBtn = new Button
                {
                    PercentileRect = new Rect(50f, 0f, 25f, 100f),
                };
                // Together with the secondary button's Left += 1, this leaves a small gap between
                // the two buttons.
                _primaryBtn.Right -= 1f;
                _primaryBtn.Text = _state.CurPrimary?.ToString() ?? "";
                _primaryBtn.Clicked += async (_, _) =>
                {
                    // The dialog result replaces the staged value directly, and Changed fires on
                    // every close even if the value is the same, which marks the tab as changed.
                    state.CurPrimary = await CustomizeInputDialog.Show(_state.CustomInput, _state.CurPrimary, _state.CustomInput.DefaultPrimary, inputStates);
                    _primaryBtn.Text = _state.CurPrimary?.ToString() ?? "";
                    Changed?.Invoke();
                };
                // XmlFormatting is enabled in all four button states, so the binding text renders
                // the same way in each.
                _primaryBtn.StateNormalTextRenderer.XmlFormatting = true;
                _primaryBtn.StateNormalTextRenderer.FontSize = 14;
                _primaryBtn.StateHighlightedTextRenderer.XmlFormatting = true;
                _primaryBtn.StateHighlightedTextRenderer.FontSize = 14;
                _primaryBtn.StatePressedTextRenderer.XmlFormatting = true;
                _primaryBtn.StatePressedTextRenderer.FontSize = 14;
                _primaryBtn.StateDisabledTextRenderer.XmlFormatting = true;
                _primaryBtn.StateDisabledTextRenderer.FontSize = 14;
                AddChild(_primaryBtn);

                _primaryConflictLbl = new Label
                {
                    Text = "❗",
                };
                _primaryConflictLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
                _primaryConflictLbl.TextRenderer.FontSize = 24;
                _primaryConflictLbl.PercentileHeight = 100f;
                _primaryConflictLbl.AutoSize.AutoWidthMode = AutoSizeMode.None;
                // The conflict marker is inserted into the button's component list just before the
                // normal-state text renderer and shares its rect. RefreshConflicted shows or hides
                // it through SelfActive.
                _primaryBtn.Components.Insert(_primaryBtn.Components.IndexOf(_primaryBtn.StateNormalTextRenderer), new WidgetSingleChild<Label>(_primaryBtn.StateNormalTextRenderer.RectProvider, _primaryConflictLbl));
            }
            {
                _secondaryBtn = new Button
                {
                    PercentileRect = new Rect(75f, 0f, 25f, 100f),
                };
                _secondaryBtn.Left += 1f;
                _secondaryBtn.Text = _state.CurSecondary?.ToString() ?? "";
                _secondaryBtn.Clicked += async (_, _) =>
                {
                    state.CurSecondary = await CustomizeInputDialog.Show(_state.CustomInput, _state.CurSecondary, _state.CustomInput.DefaultSecondary, inputStates);
                    _secondaryBtn.Text = _state.CurSecondary?.ToString() ?? "";
                    Changed?.Invoke();
                };
                _secondaryBtn.StateNormalTextRenderer.XmlFormatting = true;
                _secondaryBtn.StateNormalTextRenderer.FontSize = 14;
                _secondaryBtn.StateHighlightedTextRenderer.XmlFormatting = true;
                _secondaryBtn.StateHighlightedTextRenderer.FontSize = 14;
                _secondaryBtn.StatePressedTextRenderer.XmlFormatting = true;
                _secondaryBtn.StatePressedTextRenderer.FontSize = 14;
                _secondaryBtn.StateDisabledTextRenderer.XmlFormatting = true;
                _secondaryBtn.StateDisabledTextRenderer.FontSize = 14;
                AddChild(_secondaryBtn);

                _secondaryConflictLbl = new Label
                {
                    Text = "❗",
                };
                _secondaryConflictLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
                _secondaryConflictLbl.TextRenderer.FontSize = 24;
                _secondaryConflictLbl.PercentileHeight = 100f;
                _secondaryConflictLbl.AutoSize.AutoWidthMode = AutoSizeMode.None;
                // Same marker setup as the primary button, but for the secondary binding.
                _secondaryBtn.Components.Insert(_secondaryBtn.Components.IndexOf(_secondaryBtn.StateNormalTextRenderer), new WidgetSingleChild<Label>(_secondaryBtn.StateNormalTextRenderer.RectProvider, _secondaryConflictLbl));
            }
        }

        /// <summary>
        /// Loads the input's default bindings into the staged state and button text. Changed is
        /// raised only on request, so a caller resetting many widgets can recheck conflicts once.
        /// </summary>
        public void SetToDefault(bool invokeChanged)
        {
            _state.CurPrimary = _state.CustomInput.DefaultPrimary;
            _primaryBtn.Text = _state.CurPrimary?.ToString() ?? "";

            _state.CurSecondary = _state.CustomInput.DefaultSecondary;
            _secondaryBtn.Text = _state.CurSecondary?.ToString() ?? "";

            if (invokeChanged)
            {
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Shows each marker according to whether the matching staged binding conflicts with any
        /// other state in the shared dictionary.
        /// </summary>
        public void RefreshConflicted(Dictionary<CustomInput, CustomInputState> inputStates)
        {
            if (inputStates == null)
            {
                throw new ArgumentNullException(nameof(inputStates));
            }
            _primaryConflictLbl.SelfActive = _state.IsPrimaryConflicted(inputStates);
            _secondaryConflictLbl.SelfActive = _state.IsSecondaryConflicted(inputStates);
        }
    }
    #endregion
}
