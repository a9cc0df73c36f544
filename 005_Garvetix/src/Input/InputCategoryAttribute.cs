/*
 * Class attribute storing a localization key for a category name, resolved through
 * Strings.KeyString each time Name is read.
 */
using System;
using Garvetix.Localization;

#nullable enable
namespace Garvetix.Input;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
class InputCategoryAttribute : Attribute {
	
	readonly string _nameKey;
	
	public KeyString Name => Strings.KeyString(_nameKey);
	
	public InputCategoryAttribute(string nameKey) {
		if (nameKey == null)
			throw new ArgumentNullException(nameof(nameKey));

		_nameKey = nameKey;
	}
}
