using System;
using System.Collections;
using System.Collections.Generic;

using Halfling.IO;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;

namespace Halfling.Graphics.Text;

/// <summary>
/// Makes <see cref="Font"/>s for a <see cref="GraphicsManager"/>. A file is loaded once; loading it
/// again gives the same font. Enumerating it gives every font it made.
/// <para>As a serializer it writes and reads fonts in object text as the path of their file, as
/// <see cref="TextureFactory"/> does textures.</para>
/// </summary>
public abstract class FontFactory : IEnumerable<Font>, IBaseSerializer<ObjectTextSerializer, IOTNode>, IBaseDeserializer<ObjectTextSerializer, IOTNode>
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

	bool IBaseSerializer<ObjectTextSerializer, IOTNode>.CanWrite(Type type) => typeof(Font).IsAssignableFrom(type);

	void IBaseSerializer<ObjectTextSerializer, IOTNode>.Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		if(s is null) throw new ArgumentNullException(nameof(s));
		if(node is null) throw new ArgumentNullException(nameof(node));

		// A font is named by the path it was loaded from; a generic font has none.
		string? filepath = null;
		lock(_fonts)
		{
			foreach(var pair in _loaded)
			{
				if(pair.Value == obj)
				{
					filepath = pair.Key;
					break;
				}
			}
		}

		if(filepath is null) throw new SerializeException("Cannot serialize a font that was not loaded from a file.");
		s.Write(node, new AbsolutePath(filepath), WriteFlags.None);
	}

	bool IBaseDeserializer<ObjectTextSerializer, IOTNode>.CanRead(Type type) => type == typeof(Font);

	/// <summary>
	/// Reading goes through <see cref="Load"/>, so a file read twice gives the same font.
	/// </summary>
	object IBaseDeserializer<ObjectTextSerializer, IOTNode>.Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		if(s is null) throw new ArgumentNullException(nameof(s));
		if(node is null) throw new ArgumentNullException(nameof(node));
		return Load((string)s.Read<AbsolutePath>(node));
	}
}
