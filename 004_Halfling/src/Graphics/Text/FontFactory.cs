using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.Graphics.Text;

/// <summary>
/// Makes <see cref="Font"/>s for a <see cref="GraphicsManager"/>. A file is loaded once; loading it
/// again gives the same font. Enumerating it gives every font it made.
/// </summary>
public abstract class FontFactory : IEnumerable<Font>
{
	private readonly Dictionary<string, Font> _loaded = new(StringComparer.OrdinalIgnoreCase);
	private readonly List<Font> _fonts = new();

	/// <summary>
	/// Gets the font of a font file (TrueType or OpenType).
	/// </summary>
	public Font Load(string filepath)
	{
		if(filepath is null) throw new ArgumentNullException(nameof(filepath));

		lock(_fonts)
		{
			if(!_loaded.TryGetValue(filepath, out var font))
			{
				font = LoadImpl(filepath);
				_loaded.Add(filepath, font);
				_fonts.Add(font);
			}

			return font;
		}
	}

	/// <summary>
	/// Makes a font of the system's plain sans-serif typeface.
	/// </summary>
	public Font CreateGeneric()
	{
		var font = CreateGenericImpl();
		lock(_fonts)
		{
			_fonts.Add(font);
		}

		return font;
	}

	protected abstract Font LoadImpl(string filepath);
	protected abstract Font CreateGenericImpl();

	public IEnumerator<Font> GetEnumerator()
	{
		lock(_fonts)
		{
			return new List<Font>(_fonts).GetEnumerator();
		}
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
