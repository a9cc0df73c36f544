using System;
using System.Collections.Generic;

namespace Halfling.Graphics.Text;

/// <summary>
/// The images text can show inline with the markup tag <c>&lt;img name='...'/&gt;</c>
/// (see <see cref="TextBuilder.XmlFormatting"/>).
/// </summary>
public static class TextAssetLibrary
{
	/// <summary>
	/// An inline image: the sprite, drawn <see cref="ISprite.Size"/> line heights large, and
	/// whether the text color tints it.
	/// </summary>
	public readonly record struct TextImage(ISprite Sprite, bool Colored);

	private static readonly Dictionary<string, TextImage> s_images = new(StringComparer.Ordinal);

	/// <summary>
	/// Adds an image by name, or replaces the image of that name.
	/// </summary>
	/// <param name="colored">True tints the image with the text color unless the tag says otherwise.</param>
	public static void AddImage(string name, ISprite sprite, bool colored = false)
	{
		if(name is null) throw new ArgumentNullException(nameof(name));
		if(sprite is null) throw new ArgumentNullException(nameof(sprite));
		lock(s_images)
		{
			s_images[name] = new TextImage(sprite, colored);
		}
	}

	public static bool TryGetImage(string name, out TextImage image)
	{
		lock(s_images)
		{
			return s_images.TryGetValue(name, out image);
		}
	}
}
