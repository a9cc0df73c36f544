using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.IO;
using Halfling.ObjectText;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;

namespace Halfling.Graphics {
	/// <summary>
	/// Provides a means of creating <see cref="Texture"/>s.
	/// </summary>
	public abstract partial class TextureFactory : System.Collections.Generic.IEnumerable<Texture>, IBaseSerializer<ObjectTextSerializer, IOTNode>, IBaseDeserializer<ObjectTextSerializer, IOTNode> {
		//Private fields
		private readonly WeakCollection<Texture> _textures;
		//Constructor
		protected TextureFactory() {
			// The enumerator, Load and every Create overload all use this one collection, so each
			// access to it is made under a lock on it.
			_textures = new WeakCollection<Texture>(8, false);
		}
		/// <summary>
		/// The sample mode a texture gets when none is given.
		/// </summary>
		public TextureSampleMode DefaultSampleMode => TextureSampleMode.Linear;
		/// <summary>
		/// Gets the texture loaded from the specified image file. If no such image was previously loaded,
		/// a new texture will be created.
		/// </summary>
		/// <param name="filepath">The case-insensitive, relative or absolute path to the image.</param>
		/// <param name="sampleMode">The sampling or interpolation mode to use when this <see cref="Texture"/> is scaled or stretched.</param>
		/// <param name="uMode">The <see cref="UVMode"/> to use for this <see cref="Texture"/>.</param>
		/// <param name="vMode">The <see cref="UVMode"/> to use for this <see cref="Texture"/>.</param>
		/// <param name="mipLevels">The number of mip levels of this <see cref="Texture"/>. Specify <c>0</c> to get a default, full list of mipmaps.</param>
		/// <param name="colorKey">The color that will be converted to full transparency (<c>0,0,0,0</c>), if present in the texture.</param>
		/// <param name="fixTransparentColors">If <see langword="true"/>, colors with an alpha channel of <c>0</c> will have their
		/// color channels changed to match the color channels of the nearest partially transparent pixel. <see cref="colorKey"/> will take priority over
		/// this option.</param>
		/// <param name="preMultiplyByAlpha">
		/// If <see langword="true"/>, all colors will have their color channels premultiplied by their
		/// alpha channel. It is recommended that you combine this with <see cref="fixTransparentColors"/>. This option takes place
		/// <i>after</i> processing from <see cref="colorKey"/> and <see cref="fixTransparentColors"/>.
		/// <br/><br/>
		/// This may improve the visual appearance of the <see cref="Texture"/> when using bilinear filtering, or may
		/// just be what you want.
		/// </param>
		/// <param name="perfMode">
		/// The <see cref="PerformanceMode"/> to use for this <see cref="Texture"/>. A particular performance mode may not be possible
		/// given certain properties of the texture and limitations of the underlying graphics library.
		/// </param>
		/// <param name="useExisting">If <see langword="true"/>, this method will not create a new <see cref="Texture"/> if it has previously
		/// loaded a <see cref="Texture"/> with identical properties to the ones specified.</param>
		/// <returns>
		/// A <see cref="Texture"/> created from the image at the specified path, or <see langword="null"/>
		/// if <paramref name="filepath"/> was <see langword="null"/> or empty.
		/// </returns>
		public Texture Load(string filepath, TextureSampleMode sampleMode = TextureSampleMode.Linear, TextureUVMode uMode = TextureUVMode.Clamp,
			TextureUVMode vMode = TextureUVMode.Clamp, int mipLevels = 0, IntColor colorKey = default(IntColor), bool fixTransparentColors = false,
			bool preMultiplyByAlpha = false, PerformanceMode perfMode = PerformanceMode.Immutable, bool useExisting = true) {
			// The enum checks run before the null or empty path check, so invalid modes throw even
			// when no texture would be loaded.
			if(!Enum.IsDefined(typeof(TextureSampleMode), sampleMode)) { throw new InvalidEnumArgumentException(nameof(sampleMode), (int)sampleMode, typeof(TextureSampleMode)); }
			if(!Enum.IsDefined(typeof(TextureUVMode), uMode)) { throw new InvalidEnumArgumentException(nameof(uMode), (int)uMode, typeof(TextureUVMode)); }
			if(!Enum.IsDefined(typeof(TextureUVMode), vMode)) { throw new InvalidEnumArgumentException(nameof(vMode), (int)vMode, typeof(TextureUVMode)); }
			if(!Enum.IsDefined(typeof(PerformanceMode), perfMode)) { throw new InvalidEnumArgumentException(nameof(perfMode), (int)perfMode, typeof(PerformanceMode)); }
			//Check for textures that have the same path, mipmap levels, color key, fix transparent colors option, premultiply by alpha option,
			//sample mode, UV mode, and performance mode.
			if(string.IsNullOrEmpty(filepath)) { return null; }
			// The path is compared as an exact string. A mipLevels of 0 also matches a texture
			// whose level count equals the full chain for its actual size, which is the count that
			// 0 asks for.
			if(useExisting) {
				Texture existingTexture;
				lock(_textures) {
					existingTexture = _textures.FirstOrDefault(t => (string)t.CreateParams.FilePath == filepath &&
						t.CreateParams.ColorKey == colorKey &&
						t.CreateParams.FixTransparentColors == fixTransparentColors &&
						t.CreateParams.PreMultiplyByAlpha == preMultiplyByAlpha &&
						t.SampleMode == sampleMode && t.UMode == uMode && t.VMode == vMode && t.PerformanceMode == perfMode &&
						(t.MipLevels == mipLevels || (mipLevels == 0 && t.MipLevels == Texture.GetMipLevelsForSize(t.ActualSize))));
				}
				// A match is returned as is, so callers share one texture. Otherwise the file is
				// opened and decoded below.
				if(existingTexture != null) { return existingTexture; }
			}
			//Create a new texture from scratch
			//Load the file
			// File.OpenRead throws if the file cannot be read; the decoded data goes to the texture,
			// which owns it.
			using(System.IO.FileStream stream = System.IO.File.OpenRead(filepath)) {
				TextureData data = TextureData.LoadFrom(stream);
				//Create the texture and add it to the collection of textures we've loaded
				return CreateFromData(data, new AbsolutePath(filepath), sampleMode, uMode, vMode, mipLevels, colorKey,
					fixTransparentColors, preMultiplyByAlpha, perfMode);
			}
		}
		/// <summary>
		/// Creates a <see cref="Texture"/> from the specified Bitmap object.
		/// </summary>
		/// <param name="bmp">The <see cref="Bitmap"/> object to create the texture from.</param>
		/// <param name="sampleMode">The sampling or interpolation mode to use when this <see cref="Texture"/> is scaled or stretched.</param>
		/// <param name="uMode">The <see cref="UVMode"/> to use for this <see cref="Texture"/>.</param>
		/// <param name="vMode">The <see cref="UVMode"/> to use for this <see cref="Texture"/>.</param>
		/// <param name="mipLevels">The number of mip levels of this <see cref="Texture"/>. Specify <c>0</c> to get a default, full list of mipmaps.</param>
		/// <param name="colorKey">The color that will be converted to full transparency (<c>0,0,0,0</c>), if present in the texture.</param>
		/// <param name="fixTransparentColors">If <see langword="true"/>, colors with an alpha channel of <c>0</c> will have their
		/// color channels changed to match the color channels of the nearest partially transparent pixel. <see cref="colorKey"/> will take priority over
		/// this option.</param>
		/// <param name="preMultiplyByAlpha">
		/// If <see langword="true"/>, all colors will have their color channels premultiplied by their
		/// alpha channel. It is recommended that you combine this with <see cref="fixTransparentColors"/>. This option takes place
		/// <i>after</i> processing from <see cref="colorKey"/> and <see cref="fixTransparentColors"/>.
		/// <br/><br/>
		/// This may improve the visual appearance of the <see cref="Texture"/> when using bilinear filtering, or may
		/// just be what you want.
		/// </param>
		/// <param name="perfMode">
		/// The <see cref="PerformanceMode"/> to use for this <see cref="Texture"/>. A particular performance mode may not be possible
		/// given certain properties of the texture and limitations of the underlying graphics library.
		/// </param>
		/// <returns>
		/// A <see cref="Texture"/> created from the specified Bitmap object, or <see langword="null"/>
		/// if <paramref name="bmp"/> was <see langword="null"/>.
		/// </returns>
		public Texture Create(Bitmap bmp, TextureSampleMode sampleMode = TextureSampleMode.Linear, TextureUVMode uMode = TextureUVMode.Clamp,
			TextureUVMode vMode = TextureUVMode.Clamp, int mipLevels = 0, IntColor colorKey = default(IntColor), bool fixTransparentColors = false,
			bool preMultiplyByAlpha = false, PerformanceMode perfMode = PerformanceMode.Immutable) {
			// The enum checks come before the null check, so a null bitmap with an invalid mode
			// still throws.
			if(!Enum.IsDefined(typeof(TextureSampleMode), sampleMode)) { throw new InvalidEnumArgumentException(nameof(sampleMode), (int)sampleMode, typeof(TextureSampleMode)); }
			if(!Enum.IsDefined(typeof(TextureUVMode), uMode)) { throw new InvalidEnumArgumentException(nameof(uMode), (int)uMode, typeof(TextureUVMode)); }
			if(!Enum.IsDefined(typeof(TextureUVMode), vMode)) { throw new InvalidEnumArgumentException(nameof(vMode), (int)vMode, typeof(TextureUVMode)); }
			if(!Enum.IsDefined(typeof(PerformanceMode), perfMode)) { throw new InvalidEnumArgumentException(nameof(perfMode), (int)perfMode, typeof(PerformanceMode)); }
			//Create a texture
			if(bmp == null) { return null; }
			// No file path is recorded here. The texture can be enumerated, but the serializer's
			// Write refuses it. The caller still owns the bitmap, and nothing here disposes it.
			return CreateFromData(ToTextureData(bmp), null, sampleMode, uMode, vMode, mipLevels, colorKey, fixTransparentColors, preMultiplyByAlpha, perfMode);
		}
		/// <summary>
		/// Creates a <see cref="Texture"/> with the specified pixel data.
		/// </summary>
		/// <param name="array">The pixel data of the texture.</param>
		/// <param name="sampleMode">The sampling or interpolation mode to use when this <see cref="Texture"/> is scaled or stretched.</param>
		/// <param name="uMode">The <see cref="UVMode"/> to use for this <see cref="Texture"/>.</param>
		/// <param name="vMode">The <see cref="UVMode"/> to use for this <see cref="Texture"/>.</param>
		/// <param name="mipLevels">The number of mip levels of this <see cref="Texture"/>. Specify <c>0</c> to get a default, full list of mipmaps.</param>
		/// <param name="colorKey">The color that will be converted to full transparency (<c>0,0,0,0</c>), if present in the texture.</param>
		/// <param name="fixTransparentColors">If <see langword="true"/>, colors with an alpha channel of <c>0</c> will have their
		/// color channels changed to match the color channels of the nearest partially transparent pixel. <see cref="colorKey"/> will take priority over
		/// this option.</param>
		/// <param name="preMultiplyByAlpha">
		/// If <see langword="true"/>, all colors will have their color channels premultiplied by their
		/// alpha channel. It is recommended that you combine this with <see cref="fixTransparentColors"/>. This option takes place
		/// <i>after</i> processing from <see cref="colorKey"/> and <see cref="fixTransparentColors"/>.
		/// <br/><br/>
		/// This may improve the visual appearance of the <see cref="Texture"/> when using bilinear filtering, or may
		/// just be what you want.
		/// </param>
		/// <param name="perfMode">
		/// The <see cref="PerformanceMode"/> to use for this <see cref="Texture"/>. A particular performance mode may not be possible
		/// given certain properties of the texture and limitations of the underlying graphics library.
		/// </param>
		/// <returns>
		/// A <see cref="Texture"/> with the specified pixel data, or <see langword="null"/> if
		/// <paramref name="array"/> was <see langword="null"/>.
		/// </returns>
		public Texture Create(Fast2DArray<IntColor> array, TextureSampleMode sampleMode = TextureSampleMode.Linear,
			TextureUVMode uMode = TextureUVMode.Clamp, TextureUVMode vMode = TextureUVMode.Clamp, int mipLevels = 0, IntColor colorKey = default(IntColor),
			bool fixTransparentColors = false, bool preMultiplyByAlpha = false, PerformanceMode perfMode = PerformanceMode.Immutable) {
			// The enum checks come before the null check, so a null array with an invalid mode
			// still throws.
			if(!Enum.IsDefined(typeof(TextureSampleMode), sampleMode)) { throw new InvalidEnumArgumentException(nameof(sampleMode), (int)sampleMode, typeof(TextureSampleMode)); }
			if(!Enum.IsDefined(typeof(TextureUVMode), uMode)) { throw new InvalidEnumArgumentException(nameof(uMode), (int)uMode, typeof(TextureUVMode)); }
			if(!Enum.IsDefined(typeof(TextureUVMode), vMode)) { throw new InvalidEnumArgumentException(nameof(vMode), (int)vMode, typeof(TextureUVMode)); }
			if(!Enum.IsDefined(typeof(PerformanceMode), perfMode)) { throw new InvalidEnumArgumentException(nameof(perfMode), (int)perfMode, typeof(PerformanceMode)); }
			//Create a texture
			if(array == null) { return null; }
			// As with the Bitmap overload, no file path is recorded, so this texture cannot be
			// written by the serializer.
			return CreateFromData(ToTextureData(array), null, sampleMode, uMode, vMode, mipLevels, colorKey, fixTransparentColors, preMultiplyByAlpha, perfMode);
		}
		/// <summary>
		/// Creates a blank texture with the specified size.
		/// </summary>
		/// <param name="size">The size of the texture in pixels.</param>
		/// <param name="sampleMode">The sampling or interpolation mode to use when this <see cref="Texture"/> is scaled or stretched.</param>
		/// <param name="uMode">The <see cref="UVMode"/> to use for this <see cref="Texture"/>.</param>
		/// <param name="vMode">The <see cref="UVMode"/> to use for this <see cref="Texture"/>.</param>
		/// <param name="mipLevels">The number of mip levels of this <see cref="Texture"/>. Specify <c>0</c> to get a default, full list of mipmaps.</param>
		/// <param name="performanceMode">
		/// The <see cref="PerformanceMode"/> to use for this <see cref="Texture"/>. A particular performance mode may not be possible
		/// given certain properties of the texture and limitations of the underlying graphics library. The value <see cref="PerformanceMode.Immutable"/>
		/// is not valid, because an immutable texture cannot be blank. If <see cref="PerformanceMode.Immutable"/> is specified, an
		/// <see cref="ArgumentException"/> will be thrown.
		/// </param>
		/// <returns>A blank texture with the specified size.</returns>
		/// <exception cref="ArgumentException">The specified <paramref name="size"/> is less than 1x1.</exception>
		/// <exception cref="ArgumentException"><paramref name="performanceMode"/> is <see cref="PerformanceMode.Immutable"/>.</exception>
		public Texture Create(IntVector2 size, int mipLevels = 0, TextureSampleMode sampleMode = TextureSampleMode.Linear,
			TextureUVMode uMode = TextureUVMode.Clamp, TextureUVMode vMode = TextureUVMode.Clamp,
			PerformanceMode performanceMode = PerformanceMode.Static) {
			// The size is checked first, so a bad size is reported even when the enums are also
			// invalid.
			if(size.X < 1 || size.Y < 1) { throw new ArgumentException("Size must be at least 1x1.", nameof(size)); }
			if(!Enum.IsDefined(typeof(TextureSampleMode), sampleMode)) { throw new InvalidEnumArgumentException(nameof(sampleMode), (int)sampleMode, typeof(TextureSampleMode)); }
			if(!Enum.IsDefined(typeof(TextureUVMode), uMode)) { throw new InvalidEnumArgumentException(nameof(uMode), (int)uMode, typeof(TextureUVMode)); }
			if(!Enum.IsDefined(typeof(TextureUVMode), vMode)) { throw new InvalidEnumArgumentException(nameof(vMode), (int)vMode, typeof(TextureUVMode)); }
			if(!Enum.IsDefined(typeof(PerformanceMode), performanceMode)) { throw new InvalidEnumArgumentException(nameof(performanceMode), (int)performanceMode, typeof(PerformanceMode)); }
			// The other overloads default to Immutable, but this one defaults to Static and
			// rejects Immutable, because there is no initial pixel data.
			if(performanceMode == PerformanceMode.Immutable) { throw new ArgumentException("Cannot create immutable textures without specifying initial pixel data.", nameof(performanceMode)); }
			//Create a texture of blank (transparent black) pixels, which it owns
			Texture t = CreateTexture(new TextureData(size, mipLevels, TextureFormat.Color), true, new Texture.CreationParameters(null),
				sampleMode, uMode, vMode, performanceMode, size);
			//Add the texture to the collection of textures we've created
			lock(_textures) { _textures.Add(t); }
			//Return it
			return t;
		}
		//IEnumerable methods
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			// This delegates to the generic enumerator, so it takes the same lock.
			return GetEnumerator();
		}
		/// <summary>
		/// Returns a thread-safe enumrator which iterates through the textures created from this factory.
		/// </summary>
		/// <returns>A thread-safe enumrator which iterates through the textures created from this factory.</returns>
		public System.Collections.Generic.IEnumerator<Texture> GetEnumerator() {
			// The lock stays held while the caller is between iterations, until the loop ends or
			// the enumerator is disposed. Meanwhile Load and Create on other threads block.
			// Monitor locks must be released on the thread that took them, so the enumeration must
			// finish on the thread that started it.
			lock(_textures) {
				foreach(Texture t in _textures) {
					yield return t;
				}
			}
		}

		//Compatibility methods
		bool IBaseSerializer<ObjectTextSerializer, IOTNode>.CanWrite(Type type) {
			if(type == null) { throw new ArgumentNullException(nameof(type)); }
			// Subclasses of Texture are accepted for writing, but CanRead below only accepts
			// Texture itself.
			return typeof(Texture).IsAssignableFrom(type);
		}
		void IBaseSerializer<ObjectTextSerializer, IOTNode>.Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member) {
			if(s == null) { throw new ArgumentNullException(nameof(s)); }
			if(node == null) { throw new ArgumentNullException(nameof(node)); }
			// A non-Texture obj throws InvalidCastException. A null obj is allowed and is written
			// as an empty file path.
			Texture actualValue = (Texture)obj;
			string filePath = (actualValue == null) ? "" : (string)actualValue.CreateParams.FilePath;
			// Only textures created through Load carry a file path, so textures from the Create
			// overloads end up here.
			if(filePath == null) { throw new SerializeException("Cannot serialize the path of a Texture that was not originally created from a file."); }
			// The full chain for the actual size is stored as 0, the same value Load treats as a
			// full chain, so reading the value back gives the same count.
			int mipLevels = (actualValue == null || actualValue.MipLevels == Texture.GetMipLevelsForSize(actualValue.ActualSize)) ? 0 : actualValue.MipLevels;
			//If this is being written directly inside a field, we'll write the file path only if there are no other options.
			//Otherwise, it's just too confusing to people weirdly formatted which option goes with which value.
			if(node is OTFieldNode && (actualValue == null || ((Color)actualValue.CreateParams.ColorKey == Color.Zero &&
				!actualValue.CreateParams.FixTransparentColors && !actualValue.CreateParams.PreMultiplyByAlpha &&
				actualValue.SampleMode == TextureSampleMode.Linear && actualValue.UMode == TextureUVMode.Clamp && actualValue.VMode == TextureUVMode.Clamp &&
				mipLevels == 0))) {
				// The empty path is written as a plain string, because Read tests the raw string
				// against "" before it parses a path.
				if(filePath == "") { s.Write(node, "", WriteFlags.None); }
				else { s.Write(node, (FilePath)filePath, WriteFlags.None); }
				return;
			}
			//Write the properties
			OTGroupNode group = node as OTGroupNode;
			// Any node that is not a group is replaced in place by a new group node, so the
			// options can be written as named entries.
			if(group == null) { group = OTGroupNode.Replace(node); }
			// Each key is written when it differs from its default, or when the group already has
			// the key, so an old value is overwritten and not left stale. These defaults must stay
			// the same as the ones Read starts from. Otherwise, a key that is left out would read
			// back as a different value.
			if(filePath != "" || group.Contains("File")) { s.WriteToPath(group, "File", (FilePath)filePath); }
			if(actualValue != null) {
				if(actualValue.SampleMode != TextureSampleMode.Linear || group.Contains("SampleMode")) { s.WriteToPath(group, "SampleMode", actualValue.SampleMode); }
				if(actualValue.UMode != TextureUVMode.Clamp || group.Contains("UMode")) { s.WriteToPath(group, "UMode", actualValue.UMode); }
				if(actualValue.VMode != TextureUVMode.Clamp || group.Contains("VMode")) { s.WriteToPath(group, "VMode", actualValue.VMode); }
				if(mipLevels != 0 || group.Contains("MipLevels")) { s.WriteToPath(group, "MipLevels", mipLevels); }
				if((Color)actualValue.CreateParams.ColorKey != Color.Zero || group.Contains("ColorKey")) { s.WriteToPath(group, "ColorKey", actualValue.CreateParams.ColorKey); }
				if(actualValue.CreateParams.FixTransparentColors || group.Contains("FixTransparentColors")) { s.WriteToPath(group, "FixTransparentColors", actualValue.CreateParams.FixTransparentColors); }
				if(actualValue.CreateParams.PreMultiplyByAlpha || group.Contains("PreMultiplyByAlpha")) { s.WriteToPath(group, "PreMultiplyByAlpha", actualValue.CreateParams.PreMultiplyByAlpha); }
				// Immutable is the default here and in Read, even though Create(size) defaults to
				// Static.
				if(actualValue.PerformanceMode != PerformanceMode.Immutable || group.Contains("PerformanceMode")) { s.WriteToPath(group, "PerformanceMode", actualValue.PerformanceMode); }
			}
		}
		bool IBaseDeserializer<ObjectTextSerializer, IOTNode>.CanRead(Type type) {
			if(type == null) { throw new ArgumentNullException(nameof(type)); }
			// Only the exact Texture type can be read, because Read always builds a plain Texture
			// through Load.
			return (type == typeof(Texture));
		}
		/// <summary>
		/// Reading always goes through Load with useExisting set to true. Reading the same settings
		/// twice gives the same texture for as long as the factory still holds it. Load's
		/// exceptions, such as for a missing file, pass through to the caller.
		/// </summary>
		object IBaseDeserializer<ObjectTextSerializer, IOTNode>.Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member) {
			if(s == null) { throw new ArgumentNullException(nameof(s)); }
			if(node == null) { throw new ArgumentNullException(nameof(node)); }
			//Set up defaults
			AbsolutePath file = null;
			// These defaults must match the skip conditions in Write, or settings that were left
			// out will change on a round trip.
			TextureSampleMode sampleMode = TextureSampleMode.Linear;
			TextureUVMode uMode = TextureUVMode.Clamp;
			TextureUVMode vMode = TextureUVMode.Clamp;
			int mipLevels = 0;
			IntColor colorKey = IntColor.Zero;
			bool fixTransparentColors = false;
			bool preMultiplyByAlpha = false;
			PerformanceMode perfMode = PerformanceMode.Immutable;
			//Read a field
			if(node is OTFieldNode) {
				//Read the file into memory
				string value = s.Read<string>(node);
				// The raw string is read first, so an empty value leaves the file unset and is not
				// parsed as a path.
				if(value != "") { file = s.Read<AbsolutePath>(node); }
			} else {
				//Read the options
				OTGroupNode group = (OTGroupNode)node;
				// Any node that is not a field is cast to a group above, which throws for other
				// kinds of node. A missing or empty File entry leaves the path unset.
				if(group.Contains("File")) {
					string value = s.Read<string>(group["File"]);
					if(value != "") { file = s.Read<AbsolutePath>(group["File"]); }
				}
				if(group.Contains("SampleMode")) { sampleMode = s.Read<TextureSampleMode>(group["SampleMode"]); }
				// A UVMode entry sets both axes and causes UMode and VMode to be ignored. Write
				// never produces UVMode. It only writes UMode and VMode.
				if(group.Contains("UVMode")) { uMode = s.Read<TextureUVMode>(group["UVMode"]); vMode = uMode; } else {
					if(group.Contains("UMode")) { uMode = s.Read<TextureUVMode>(group["UMode"]); }
					if(group.Contains("VMode")) { vMode = s.Read<TextureUVMode>(group["VMode"]); }
				}
				// The value is taken as it is. A 0 here means a full mip chain when the texture is
				// loaded.
				if(group.Contains("MipLevels")) { mipLevels = s.Read<int>(group["MipLevels"]); }
				if(group.Contains("ColorKey")) { colorKey = s.Read<IntColor>(group["ColorKey"]); }
				if(group.Contains("FixTransparentColors")) { fixTransparentColors = s.Read<bool>(group["FixTransparentColors"]); }
				if(group.Contains("PreMultiplyByAlpha")) { preMultiplyByAlpha = s.Read<bool>(group["PreMultiplyByAlpha"]); }
				if(group.Contains("PerformanceMode")) { perfMode = s.Read<PerformanceMode>(group["PerformanceMode"]); }
			}
			//Create the Texture from the settings and return it
			return Load((string)file, sampleMode, uMode, vMode, mipLevels, colorKey, fixTransparentColors, preMultiplyByAlpha, perfMode, true);
		}
	}
}
