/*
 * Merges a primary and a secondary rebindable binding into one button, gated by an optional
 * Condition button. Assigning Primary or Secondary rebuilds the live keyboard or mouse button
 * through CreateInputButton. That method reads ExclusiveModifiers, so the constructor sets the
 * flag before the first assignment. The constructor's bindings are kept as fixed defaults, so
 * PrimaryIsDefault and SecondaryIsDefault can tell whether a loaded or edited binding still
 * matches them. ReadFrom and WriteTo store both bindings under the paths Primary and Secondary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Localization;
using Halfling;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

#nullable enable
namespace Garvetix.Input;

class CustomInput : InputButton {
	
	/// <summary>
	/// Live buttons built from the current bindings; null when the matching binding is null, which
	/// the state properties read as not down.
	/// </summary>
	IInputButton? _primary;
	IInputButton? _secondary;
	
	public InputContext Context { get; }

	CustomInputInfo? p_primary;
	public CustomInputInfo? Primary {
		get => p_primary;
		set {
			// This compares references, so assigning an equal but distinct info still rebuilds the
			// button.
			if (value != p_primary) {
				p_primary = value;
				_primary = CreateInputButton(p_primary);
			}
		}
	}
	
	CustomInputInfo? p_secondary;
	public CustomInputInfo? Secondary {
		get => p_secondary;
		set {
			if (value != p_secondary) {
				p_secondary = value;
				_secondary = CreateInputButton(p_secondary);
			}
		}
	}

	
	/// <summary>
	/// Example: the primary is down, the secondary is null and Condition is null; the comparison
	/// with false treats a missing Condition as met, so IsDown is true. With a Condition that is
	/// up, IsDown is false.
	/// </summary>
	public override bool IsDown => (_primary?.IsDown == true || _secondary?.IsDown == true) && Condition?.IsDown != false;

	public override bool WasDown => (_primary?.WasDown == true || _secondary?.WasDown == true) && Condition?.WasDown != false;

	/// <summary>
	/// A press tests the Condition's IsDown, while a release tests its WasDown.
	/// </summary>
	public override bool WasPressed => (_primary?.WasPressed == true || _secondary?.WasPressed == true) && Condition?.IsDown != false;
	
	public override bool WasReleased => (_primary?.WasReleased == true || _secondary?.WasReleased == true) && Condition?.WasDown != false;

	/// <summary>
	/// Whether the button is held now; the same as <see cref="IsDown"/>.
	/// </summary>
	public bool Value => IsDown;

	public bool IsPressed() => IsDown;

	public bool IsUnpressed() => !IsDown;

	public CustomInputInfo? DefaultPrimary { get; }
	
	public CustomInputInfo? DefaultSecondary { get; }
	
	/// <summary>
	/// This button can only be activated if this condition is met.
	/// </summary>
	public IInputButton? Condition { get; set; }

	/// <summary>
	/// object.Equals ends in CustomInputInfo.Equals, so a distinct info with the same keys and
	/// mouse buttons in the same order counts as default, and so do two nulls.
	/// </summary>
	public bool PrimaryIsDefault => object.Equals(Primary, DefaultPrimary);

	public bool SecondaryIsDefault => object.Equals(Secondary, DefaultSecondary);

	public bool ExclusiveModifiers { get; }
	
	public Predicate<CustomInput>? DontConflictWith { get; set; }
	
	public bool? UICursorContext { get; set; }
	
	public bool IgnoreNonExclusiveConflicts { get; set; }
	
	

	public CustomInput(
		InputContext context,
		CustomInputInfo? primary,
		CustomInputInfo? secondary = null,
		bool isExclusive = true
	) {
		if (context == null)
			throw new ArgumentNullException(nameof(context));
		
		Context = context;
		ExclusiveModifiers = isExclusive;
		// A null binding leaves the setter without effect, since null equals the still-null
		// backing field.
		Primary = DefaultPrimary = primary;
		Secondary = DefaultSecondary = secondary;
	}
	
	public CustomInput(
		InputContext context,
		ViKey[]? keys,
		bool isExclusive = true
	) : this(context, new CustomInputInfo(keys), null, isExclusive) { }
	
	/// <summary>
	/// A null key array gives a null primary, whereas the ViKey[]? overload wraps null in an info
	/// whose Keys is null.
	/// </summary>
	public CustomInput(InputContext context, params ViKey[] keys) :
		this(context, keys == null ? null : new CustomInputInfo(keys), null) { }
	
	public CustomInput(
		InputContext context,
		ViKey key,
		bool isExclusive = true
	) : this(context, new CustomInputInfo(key), null, isExclusive) { }
	
	public CustomInput(
		InputContext context,
		MouseButton mouseButton,
		bool isExclusive = true
	) : this(context, new CustomInputInfo(mouseButton), null, isExclusive) { }






	public void ReadFrom(GenericSerialReader reader) {
		if (reader == null)
			throw new ArgumentNullException(nameof(reader));
		
		// The setters rebuild the live buttons while the defaults stay as constructed.
		Primary = reader.ReadOptionalFromPath<CustomInputInfo?>("Primary");
		Secondary = reader.ReadOptionalFromPath<CustomInputInfo?>("Secondary");
	}

	public void WriteTo(GenericSerialWriter writer) {
		if (writer == null)
			throw new ArgumentNullException(nameof(writer));
		
		writer.WriteToPath("Primary", Primary);
		writer.WriteToPath("Secondary", Secondary);
	}
	
	/// <summary>
	/// An info with neither keys nor mouse buttons renders as an empty string, which is not null,
	/// so it is shown instead of the None text.
	/// </summary>
	public override string ToString() =>
		Primary?.ToString() ?? Secondary?.ToString() ?? Strings.GetText("Inputs/None");

	IInputButton? CreateInputButton(CustomInputInfo? info) {
		if (info == null)
			return null;
		
		var buttons = new List<IInputButton>();
		if (info.Keys != null && info.Keys.Length > 0) {
			buttons.Add(App.Keyboard.CreateHotkey(info.Keys, ExclusiveModifiers));
		}
		else if (ExclusiveModifiers) {
			// We create an empty input button with exclusive modifiers enabled.
			buttons.Add(App.Keyboard.CreateHotkey(Array.Empty<ViKey>(), true));
		}
		// Example: Keys {A} with mouse {Left} gives the hotkey plus Left, combined with And. Keys
		// null with mouse {Left} and exclusive modifiers gives the empty hotkey plus Left,
		// combined with Any.
		if (info.MouseButtons != null) {
			foreach (MouseButton button in info.MouseButtons) {
				buttons.Add(App.Mouse[button]);
			}
		}

		// If there is only one part, it is returned as is. Keys with mouse buttons trigger the
		// button only all together; otherwise (the empty exclusive-modifier hotkey is never down)
		// any one of the parts triggers it. If there is none, an empty combined button is returned.
		if (buttons.Count == 1)
			return buttons[0];
		else if (info.Keys != null && info.Keys.Length > 0)
			return new MultiInputButton(App.Input, ButtonCombineMode.And, buttons.ToArray());
		else
			return new MultiInputButton(App.Input, ButtonCombineMode.Any, buttons.ToArray());
	}
	
	protected override InputManager GetInputManager() => App.Input;
}
