/*
 * Describes one binding as a set of keyboard keys plus a set of mouse buttons, both copied on
 * construction. The two fields are the only serialized members. Equals compares the two sets by
 * value, and ToString renders them with translated names. WillTrigger decides whether holding this
 * binding would also fire another one.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Serialization;
using System;
using System.Linq;
using System.Text;
using Halfling.Serialization.Base;
using Halfling.Logging;

#nullable enable
namespace Garvetix.Input;

[ReflectiveSerialization(Explicit = true)]
class CustomInputInfo : IEquatable<CustomInputInfo> {
	[Serialize(Optional = true)]
	public readonly ViKey[]? Keys;
	
	[Serialize(Optional = true)]
	public readonly MouseButton[]? MouseButtons;
	

	/// <summary>
	/// Arrays are cloned, so later changes to the caller's arrays do not alter the binding.
	/// </summary>
	public CustomInputInfo(ViKey[]? keys, MouseButton[]? mouseButtons) {
		Keys = (ViKey[]?) keys?.Clone();
		MouseButtons = (MouseButton[]?) mouseButtons?.Clone();
	}
	
	public CustomInputInfo(params ViKey[] keys) {
		Keys = (ViKey[]?) keys?.Clone();
	}

	public CustomInputInfo(ViKey key) {
		Keys = new[] { key };
	}

	public CustomInputInfo(MouseButton mouseButton) {
		MouseButtons = new[] { mouseButton };
	}
	
	public CustomInputInfo(MouseButton mouseButton, params ViKey[] keys) {
		MouseButtons = new[] { mouseButton };
		Keys = (ViKey[]?) keys?.Clone();
	}
	
	
	
	
	
	
	public override bool Equals(object? obj) => obj is CustomInputInfo ci && Equals(ci);
	
	public bool Equals(CustomInputInfo? other) {
		if (other == null)
			return false;
		// Null and empty arrays both count as length zero and so compare equal; elements are then
		// compared by position, so {A, B} and {B, A} differ.
		if ((Keys?.Length ?? 0) != (other.Keys?.Length ?? 0))
			return false;
		if ((MouseButtons?.Length ?? 0) != (other.MouseButtons?.Length ?? 0))
			return false;

		for (int i = 0; i < (Keys?.Length ?? 0); ++i) {
			if (Keys![i] != other.Keys![i])
				return false;
		}
		
		for (int i = 0; i < (MouseButtons?.Length ?? 0); ++i) {
			if (MouseButtons![i] != other.MouseButtons![i])
				return false;
		}
		
		return true;
	}

	/// <summary>
	/// Hashing throws, so instances cannot serve as keys in hashed collections.
	/// </summary>
	public override int GetHashCode() => throw new NotSupportedException();
	
	/// <summary>
	/// Keys come first, then mouse buttons, joined with " + ". Each uses its text under
	/// Inputs/KeyNames or Inputs/MouseButtonNames, else its enum name. With nothing bound the
	/// result is empty.
	/// </summary>
	public override string ToString() {
		using var _ = TempStringBuilder.Alloc(out StringBuilder sb);
		if (Keys != null) {
			foreach (var key in Keys) {
				if (sb.Length > 0)
					sb.Append(" + ");
				if (Strings.TryGetText("Inputs/KeyNames/" + key, out var keyNameTranslated))
					sb.Append(keyNameTranslated);
				else
					sb.Append(key);
			}
		}

		if (MouseButtons != null) {
			foreach (var mouseButton in MouseButtons) {
				if (sb.Length > 0)
					sb.Append(" + ");
				if (Strings.TryGetText("Inputs/MouseButtonNames/" + mouseButton, out var mouseButtonNameTranslated))
					sb.Append(mouseButtonNameTranslated);
				else
					sb.Append(mouseButton);
			}
		}
		return sb.ToString();
	}
	
	/// <summary>
	/// Every key and mouse button of other must be part of this binding. If other uses exclusive
	/// modifiers, each modifier in this binding must also be in other. Example: this = {M, S}, M
	/// being in HotkeyExclusiveModifiers, other = {S}. With exclusive modifiers M is missing from
	/// other, so false; without them, true.
	/// </summary>
	public bool WillTrigger(CustomInputInfo other, bool otherUsesExclusiveModifiers) {
		if (other == null)
			throw new ArgumentNullException(nameof(other));

		if (other.Keys != null) {
			foreach (ViKey key in other.Keys) {
				if (Keys == null || !Keys.Contains(key))
					return false;
			}
		}

		if (other.MouseButtons != null) {
			foreach (MouseButton mb in other.MouseButtons) {
				if (MouseButtons == null || !MouseButtons.Contains(mb))
					return false;
			}
		}

		if (otherUsesExclusiveModifiers && Keys != null) {
			foreach (ViKey key in Keys) {
				if (key == ViKey.MODIFIERS || App.Keyboard.HotkeyExclusiveModifiers.Contains(key.ToKey())) {
					if (other.Keys == null || !other.Keys.Contains(key))
						return false;
				}
			}
		}
		
		return true;
	}
}
