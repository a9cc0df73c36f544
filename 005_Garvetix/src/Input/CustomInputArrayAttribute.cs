/*
 * Field attribute holding localization format keys for a display name and an optional description;
 * callers supply the arguments that turn each key into a formatted key string.
 */
using System;
using Garvetix.Localization;

#nullable enable
namespace Garvetix.Input;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
class CustomInputArrayAttribute : Attribute {
	
	readonly string _nameFmtKey;
	readonly string? _descFmtKey;
	
	public int IndexOffset { get; set; }
	
	


	public CustomInputArrayAttribute(string nameFmtKey, string? descFmtKey = null) {
		if (nameFmtKey == null)
			throw new ArgumentNullException(nameof(nameFmtKey));

		_nameFmtKey = nameFmtKey;
		_descFmtKey = descFmtKey;
	}

	public FormattedKeyString FormatName(params object[] args) =>
		new FormattedKeyString(_nameFmtKey, args);
		
	/// <summary>
	/// Null when no description key was given.
	/// </summary>
	public FormattedKeyString? FormatDescription(params object[] args) =>
		_descFmtKey == null ? null : new FormattedKeyString(_descFmtKey, args);
}
