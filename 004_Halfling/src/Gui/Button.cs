/*
 * A clickable widget that shows a text label through four text renderers, one per input state, of
 * which only the one matching the current state is toggled on. Text is set directly or comes from
 * an ITextProvider whose change events are fed into the Text setter. That setter pushes the string
 * to all four renderers and raises TextChanged. Click, double-click and trigger events pass
 * straight through to a WidgetClickController built on the shared InputStateController, and the
 * hotkey is stored on that input controller. New instances copy their settings from a lazily built
 * Default template.
 */
using System;
using Halfling.Events;
using Halfling.Gui.Components.Audio;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Timing;

namespace Halfling.Gui;

[ReflectiveSerialization(Explicit = true)]
public partial class Button : DynamicWidget, ITrigger
{
	/// <summary>
	/// Adding or removing a handler here goes directly to ClickController, so subscriptions are
	/// held by the controller, not by the button.
	/// </summary>
	public event EventHandler<EventArgs> Clicked { add { ClickController.Clicked += value; } remove { ClickController.Clicked -= value; } }
	public event EventHandler<EventArgs> DoubleClicked { add { ClickController.DoubleClicked += value; } remove { ClickController.DoubleClicked -= value; } }
	/// <summary>
	/// ITrigger consumers see a click as a trigger. Subscribing routes through Clicked and so also
	/// ends up on ClickController.
	/// </summary>
	event EventHandler<EventArgs> ITrigger.Triggered { add { Clicked += value; } remove { Clicked -= value; } }
	public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

	/// <summary>
	/// Null throws, and an unchanged value does nothing. Otherwise all four state renderers get the
	/// string before p_text is updated, so whichever renderer is shown already has it. TextChanged
	/// then reports the old value and the new one.
	/// </summary>
	[Serialize(Optional = true)] public string Text { get => p_text; set { if (value == null) { throw new ArgumentNullException(nameof(value)); } if (value != p_text) { var oldValue = p_text; StateNormalTextRenderer.Text = value; StateHighlightedTextRenderer.Text = value; StatePressedTextRenderer.Text = value; StateDisabledTextRenderer.Text = value; p_text = value; TextChanged?.Invoke(this, new ValueChangedEventArgs<string>(oldValue, Text)); } } }
	/// <summary>
	/// The old provider is unsubscribed before the new one is subscribed, so at most one provider
	/// feeds this button. The new provider's current text is copied at once rather than on its next
	/// change. Setting null only detaches, and Text keeps its last value.
	/// </summary>
	[Serialize(Optional = true)] public ITextProvider? TextProvider
	{
		get => p_textProvider;
		set
		{
			if (value != p_textProvider)
			{
				if (p_textProvider != null) { WeakEventHandler.Unsubscribe<ITextProvider, ValueChangedEventArgs<string>>(p_textProvider, nameof(ITextProvider.TextChanged), OnProvidedTextChanged, false); }
				p_textProvider = value;
				if (p_textProvider != null)
				{
					WeakEventHandler.Subscribe<ITextProvider, ValueChangedEventArgs<string>>(p_textProvider, nameof(ITextProvider.TextChanged), OnProvidedTextChanged, false);
					Text = p_textProvider.Text;
				}
			}
		}
	}
	[Serialize(Optional = true)] public IInputButton? Hotkey { get => InputStateController.Hotkey; set => InputStateController.Hotkey = value; }
	public bool WasClicked { get => ClickController.WasClicked; set => ClickController.WasClicked = value; }
	public bool WasDoubleClicked => ClickController.WasDoubleClicked;
	/// <summary>
	/// Built on first read and cached until replaced through the setter. It is created with null so
	/// its constructor copies nothing, then takes DynamicWidget.Default's settings. All four
	/// renderers get the same style (centered, wrapping, size 16, white), except the disabled one,
	/// which is grey (0.5, 0.5, 0.5). The click controller is made non-holdable with a double-click
	/// interval of 0.5.
	/// </summary>
	public static Halfling.Gui.Button Default { get { if (p_default == null) { p_default = new Halfling.Gui.Button(null); p_default.CopySettingsFrom(DynamicWidget.Default); p_default.StateNormalTextRenderer.Font = Halfling.Graphics.Text.Font.Default; p_default.StateNormalTextRenderer.Color = Halfling.Graphics.Color.White; p_default.StateNormalTextRenderer.BackgroundColor = Halfling.Graphics.Color.Zero; p_default.StateNormalTextRenderer.FontSize = 16; p_default.StateNormalTextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Regular; p_default.StateNormalTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Center; p_default.StateNormalTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Center; p_default.StateNormalTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap; p_default.StateNormalTextRenderer.XmlFormatting = false; p_default.StateHighlightedTextRenderer.Font = Halfling.Graphics.Text.Font.Default; p_default.StateHighlightedTextRenderer.Color = Halfling.Graphics.Color.White; p_default.StateHighlightedTextRenderer.BackgroundColor = Halfling.Graphics.Color.Zero; p_default.StateHighlightedTextRenderer.FontSize = 16; p_default.StateHighlightedTextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Regular; p_default.StateHighlightedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Center; p_default.StateHighlightedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Center; p_default.StateHighlightedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap; p_default.StateHighlightedTextRenderer.XmlFormatting = false; p_default.StatePressedTextRenderer.Font = Halfling.Graphics.Text.Font.Default; p_default.StatePressedTextRenderer.Color = Halfling.Graphics.Color.White; p_default.StatePressedTextRenderer.BackgroundColor = Halfling.Graphics.Color.Zero; p_default.StatePressedTextRenderer.FontSize = 16; p_default.StatePressedTextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Regular; p_default.StatePressedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Center; p_default.StatePressedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Center; p_default.StatePressedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap; p_default.StatePressedTextRenderer.XmlFormatting = false; p_default.StateDisabledTextRenderer.Font = Halfling.Graphics.Text.Font.Default; p_default.StateDisabledTextRenderer.Color = new Halfling.Graphics.Color(0.5f, 0.5f, 0.5f); p_default.StateDisabledTextRenderer.BackgroundColor = Halfling.Graphics.Color.Zero; p_default.StateDisabledTextRenderer.FontSize = 16; p_default.StateDisabledTextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Regular; p_default.StateDisabledTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Center; p_default.StateDisabledTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Center; p_default.StateDisabledTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap; p_default.StateDisabledTextRenderer.XmlFormatting = false; p_default.ClickController.Holdable = false; p_default.ClickController.HoldInitialRepeatInterval = 0.3f; p_default.ClickController.HoldRepeatInterval = 0.05f; p_default.ClickController.DoubleClickMaxInterval = 0.5f; } return p_default; } set => p_default = value; }

	/// <summary>
	/// Passing null skips the final copy, which is how Default is created without reading Default.
	/// The copy runs last, after every component it writes to exists.
	/// </summary>
	public Button(Button copySettingsFrom) : base(null)
	{
		p_text = "";
		StateNormalTextRenderer = new WidgetTextRenderer(StateNormalNineSlice);
		Components.Add(StateNormalTextRenderer);
		StateHighlightedTextRenderer = new WidgetTextRenderer(StateNormalNineSlice);
		Components.Add(StateHighlightedTextRenderer);
		StatePressedTextRenderer = new WidgetTextRenderer(StateNormalNineSlice);
		Components.Add(StatePressedTextRenderer);
		StateDisabledTextRenderer = new WidgetTextRenderer(StateNormalNineSlice);
		Components.Add(StateDisabledTextRenderer);
		// Each renderer is toggled on only in its listed input states: normal or inactive;
		// highlighted; pressed or hotkey-pressed; disabled or inactive-disabled.
		ComponentToggles[StateNormalTextRenderer] = new InputStateToggle(InputStateController, InputState.Normal | InputState.Inactive);
		ComponentToggles[StateHighlightedTextRenderer] = new InputStateToggle(InputStateController, InputState.Highlighted);
		ComponentToggles[StatePressedTextRenderer] = new InputStateToggle(InputStateController, InputState.Pressed | InputState.HotkeyPressed);
		ComponentToggles[StateDisabledTextRenderer] = new InputStateToggle(InputStateController, InputState.Disabled | InputState.InactiveDisabled);
		ClickController = new WidgetClickController(InputStateController); Components.Add(ClickController);
		ClickAudio = new WidgetTriggeredAudio(this); Components.Add(ClickAudio);
		// The desired size adds the largest of the four nine-slice sizes to the largest of the
		// four text renderer sizes, so the result covers whichever state is shown.
		AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Add, new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max, StateNormalNineSlice, StateHighlightedNineSlice, StatePressedNineSlice, StateDisabledNineSlice), new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max, StateNormalTextRenderer, StateHighlightedTextRenderer, StatePressedTextRenderer, StateDisabledTextRenderer));
		if (copySettingsFrom != null) { CopySettingsFrom(copySettingsFrom); }
	}
	/// <summary>
	/// Default is read at construction, so changes to Default affect only buttons created
	/// afterwards.
	/// </summary>
	public Button() : this(Button.Default) { }

	/// <summary>
	/// Null throws. TextProvider is copied after Text, so when the source has a provider, that
	/// provider's current text replaces the copied string.
	/// </summary>
	public void CopySettingsFrom(Button other)
	{
		if (other == null) { throw new ArgumentNullException(nameof(other)); }
		this.DoCopySettingsFrom(base.CopySettingsFrom, other, () =>
		{
			StateNormalTextRenderer.CopySettingsFrom(other.StateNormalTextRenderer);
			StateHighlightedTextRenderer.CopySettingsFrom(other.StateHighlightedTextRenderer);
			StatePressedTextRenderer.CopySettingsFrom(other.StatePressedTextRenderer);
			StateDisabledTextRenderer.CopySettingsFrom(other.StateDisabledTextRenderer);
			ClickController.CopySettingsFrom(other.ClickController);
			ClickAudio.CopySettingsFrom(other.ClickAudio);
			Text = other.Text;
			TextProvider = other.TextProvider;
		});
	}

	/// <summary>
	/// Goes through the Text setter, so the renderers update, TextChanged is raised, and an
	/// unchanged value is ignored.
	/// </summary>
	private void OnProvidedTextChanged(object? sender, ValueChangedEventArgs<string> e)
	{
		Text = e.NewValue;
	}
}
