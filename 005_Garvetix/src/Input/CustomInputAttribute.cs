/*
 * Field attribute storing localization keys for a display name and an optional description, turned
 * into key strings on each access through the per-key cache in Strings.KeyString.
 */
using System;
using Garvetix.Localization;

#nullable enable
namespace Garvetix.Input;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
class CustomInputAttribute : Attribute {
	
	readonly string _nameKey;
	readonly string? _descKey;
	
	public KeyString Name => Strings.KeyString(_nameKey);
	
	public KeyString? Description => _descKey == null ? null : Strings.KeyString(_descKey);
	
	
	public CustomInputAttribute(string nameKey, string? descKey = null) {
		if (nameKey == null)
			throw new ArgumentNullException(nameof(nameKey));

		_nameKey = nameKey;
		_descKey = descKey;
	}
}
