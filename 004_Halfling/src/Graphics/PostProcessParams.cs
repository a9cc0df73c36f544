using System;
using System.IO;

namespace Halfling.Graphics;

/// <summary>
/// What is done to texture data after it is loaded (see <see cref="TextureData.ApplyPostProcessParams"/>).
/// </summary>
public class PostProcessParams
{
	public CompressionFormat Compression { get; set; }

	/// <summary>
	/// Writes the settings, so a cache can tell data processed with other settings apart.
	/// </summary>
	public void WriteTo(BinaryWriter writer)
	{
		if(writer is null) throw new ArgumentNullException(nameof(writer));
		writer.Write((int)Compression);
	}
}
