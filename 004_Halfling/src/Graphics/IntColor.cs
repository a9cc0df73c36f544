using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;
using Halfling.SourceGenerators;
using Halfling.Developer.Editing;

namespace Halfling.Graphics
{

	/// <summary>
	/// Represents an RGBA (red-green-blue-alpha) color using 32 bits
	/// as four byte values, with byte values ranging from 0 to 255.
	/// </summary>
	[GenerateSwizzles(new string[] { "R", "G", "B", "A" }, typeof((byte, byte)), new string[] { "Item1", "Item2" })]
	[GenerateSwizzles(new string[] { "R", "G", "B", "A" }, typeof((byte, byte, byte)), new string[] { "Item1", "Item2", "Item3" })]
	[ReflectiveSerialization(Explicit = true),
		StructLayout(LayoutKind.Explicit)]
	public partial struct IntColor : IBinarySerializable, IBinaryContentDeserializable, IComparable, IComparable<int>, IEquatable<int>, IFormattable,
		IEquatable<Color>, IComparable<Color>, IEditable,
		IBaseSerializable<ObjectTextSerializer, IOTNode>, IBaseSerializable<ObjectBitsSerializer, OBNode>,
		IBaseContentDeserializable<ObjectTextSerializer, IOTNode>, IBaseContentDeserializable<ObjectBitsSerializer, OBNode>
	{
		static IntColor()
		{
			// The named colors must be assigned before the reflection loop below. Otherwise
			// GetValue would read each field while it still holds its default value and register
			// that instead.
			Black = new IntColor(0, 0, 0, 255);
			Red = new IntColor(255, 0, 0, 255);
			Green = new IntColor(0, 255, 0, 255);
			Blue = new IntColor(0, 0, 255, 255);
			Yellow = new IntColor(255, 255, 0, 255);
			// Half intensity is stored as 127, here and in Gray below.
			Orange = new IntColor(255, 127, 0, 255);
			Magenta = new IntColor(255, 0, 255, 255);
			Cyan = new IntColor(0, 255, 255, 255);
			White = new IntColor(255, 255, 255, 255);
			Gray = new IntColor(127, 127, 127, 255);
			// This one is white at zero alpha, so only the alpha channel tells it apart from
			// White.
			TransparentWhite = new IntColor(255, 255, 255, 0);
			// Lookup ignores case, so "red", "Red" and "RED" all read as Red. Two fields whose
			// names differ only in case would make Add throw during type initialization.
			NamedColors = new Dictionary<string, IntColor>(StringComparer.InvariantCultureIgnoreCase);
			// Every public static IntColor field becomes a name that the text writer may emit and
			// the text reader accepts. Adding a field adds a name. Renaming one makes text written
			// with the old name fail to load.
			foreach (var fieldInfo in typeof(IntColor).GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				if (fieldInfo.FieldType == typeof(IntColor))
				{
					// Static fields take a null target. The boxed value is unboxed back to
					// IntColor.
					NamedColors.Add(fieldInfo.Name, (IntColor)fieldInfo.GetValue(null));
				}
			}
		}

		/// <summary>
		/// Constructs a color from an int value.
		/// </summary>
		/// <param name="intValue">The packed integer value.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IntColor(int intValue)
		{
			IntValue = intValue;
			// SkipInit satisfies the rule that a struct constructor assigns every field, but it
			// writes nothing. Any bytes the channels share with IntValue under the explicit layout
			// therefore keep the value just stored. Assigning R, G, B or A here instead would
			// overwrite the packed value.
			Unsafe.SkipInit(out R);
			Unsafe.SkipInit(out G);
			Unsafe.SkipInit(out B);
			Unsafe.SkipInit(out A);
		}

		/// <summary>
		/// Constructs a color from four byte values.
		/// </summary>
		/// <param name="r">The red byte value.</param>
		/// <param name="g">The green byte value.</param>
		/// <param name="b">The blue byte value.</param>
		/// <param name="a">The alpha byte value.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IntColor(byte r, byte g, byte b, byte a = 255)
		{
			R = r;
			G = g;
			B = b;
			A = a;
			// IntValue is skipped rather than assigned for the same reason. Writing it after the
			// four channels could overwrite the bytes they share with it under the explicit
			// layout.
			Unsafe.SkipInit(out IntValue);
		}

		/// <summary>
		/// Constructs a IntColor from a <see cref="Color"/> by clamping the values
		/// to the range [0, 1] and then multiplying them by 255.
		/// </summary>
		/// <param name="color">The color that contains the values to use.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IntColor(in Color color)
		{
			// Each channel is clamped to 0 to 1 and then truncated after scaling. For example, 0.5
			// gives 127 (127.5 truncated), 1.5 gives 255 and -0.2 gives 0.
			R = (byte)(Mathx.Clamp01(color.R) * 255f);
			G = (byte)(Mathx.Clamp01(color.G) * 255f);
			B = (byte)(Mathx.Clamp01(color.B) * 255f);
			A = (byte)(Mathx.Clamp01(color.A) * 255f);
			Unsafe.SkipInit(out IntValue);
		}

		/// <summary>
		/// Deconstructs this color.
		/// </summary>
		/// <param name="r">The value of the R component.</param>
		/// <param name="g">The value of the G component.</param>
		/// <param name="b">The value of the B component.</param>
		/// <param name="a">The value of the A component.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly void Deconstruct(out byte r, out byte g, out byte b, out byte a)
		{
			r = R;
			g = G;
			b = B;
			a = A;
		}

		/// <summary>
		/// Deconstructs this color.
		/// </summary>
		/// <param name="r">The red value.</param>
		/// <param name="g">The green value.</param>
		/// <param name="b">The blue value.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly void Deconstruct(out byte r, out byte g, out byte b)
		{
			r = R;
			g = G;
			b = B;
		}

		// IntColor, Color and a boxed int are accepted. Every other type, including null, gives
		// false.
		public override readonly bool Equals(object obj)
		{
			if (obj is IntColor ic)
			{
				return Equals(ic);
			}

			if (obj is Color c)
			{
				return Equals(in c);
			}

			if (obj is int intValue)
			{
				return Equals(intValue);
			}

			return false;
		}

		/// <summary>
		/// Returns whether this color is equivalent to another.
		/// </summary>
		/// <param name="color">A color to compare this one to.</param>
		/// <returns>True if the colors have identical byte values, false otherwise.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool Equals(IntColor color)
		{
			// All four channels must match, and the order of the tests does not change the result.
			return R.Equals(color.R) && B.Equals(color.B) && G.Equals(color.G) && A.Equals(color.A);
		}

		/// <summary>
		/// Returns whether this IntColor is equivalent to a Color.
		/// </summary>
		/// <param name="color">A color to compare this one to.</param>
		/// <returns>True if this color is equivalent to another color, false otherwise.</returns>
		/// <inheritdoc/>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool Equals(in Color color)
		{
			// This converts to Color and leaves the decision to Color.Equals, so float tolerance,
			// if any, is Color's.
			return color.Equals(this);
		}
		// The interface takes Color by value; this forwards to the in overload so both paths
		// compare the same way.
		bool IEquatable<Color>.Equals(Color other) => Equals(in other);

		/// <summary>
		/// Returns whether this IntColor is equivalent to a packed integer.
		/// </summary>
		/// <param name="argb">The packed integer to compare to this color.</param>
		/// <returns>True if their values are equivalent, false otherwise.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool Equals(int argb)
		{
			// The int is turned into channels through IntValue, then compared byte by byte.
			return Equals(new IntColor(argb));
		}

		public readonly int CompareTo(object obj)
		{
			if (obj is IntColor ic)
			{
				return CompareTo(ic);
			}

			if (obj is Color c)
			{
				return CompareTo(in c);
			}

			if (obj is int intValue)
			{
				return CompareTo(intValue);
			}

			// Types with no defined ordering against a color throw instead of returning a value.
			throw new NotSupportedException($"Cannot compare an {nameof(IntColor)} to an object of type {obj.GetType().FullName}.");
		}

		public readonly int CompareTo(IntColor color)
		{
			// Ordering is lexicographic, with R deciding first, then G, then B, then A. For
			// example, (10, 255, 0, 0) sorts before (11, 0, 0, 0).
			int comparison = R.CompareTo(color.R);
			if (comparison != 0) return comparison;

			comparison = G.CompareTo(color.G);
			if (comparison != 0) return comparison;

			comparison = B.CompareTo(color.B);
			if (comparison != 0) return comparison;

			return A.CompareTo(color.A);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly int CompareTo(in Color color)
		{
			// This comparison is done in Color's float space, so the order is whatever
			// Color.CompareTo defines, not the byte order above.
			Color selfColor = new Color(this);
			return selfColor.CompareTo(color);
		}

		int IComparable<Color>.CompareTo(Color other) => CompareTo(in other);
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly int CompareTo(int argb)
		{
			// The packed int is split into channels through IntValue before the byte comparison.
			return CompareTo(new IntColor(argb));
		}
		
		/// <inheritdoc/>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override readonly int GetHashCode()
		{
			// The hash uses the same four channels as Equals, so equal colors hash alike. The
			// result never overflows: all zeros give 4,757,297 and all 255 give 8,000,897.
			int hash = 17;
			hash = (hash * 23) + R.GetHashCode();
			hash = (hash * 23) + G.GetHashCode();
			hash = (hash * 23) + B.GetHashCode();
			hash = (hash * 23) + A.GetHashCode();
			return hash;
		}
		
		/// <summary>
		/// Returns a string representation of the values of this color.
		/// </summary>
		/// <returns>A string representation of the values of this color.</returns>
		public override readonly string ToString() => $"{{R={R}, G={G}, B={B}, A={A}}}";

		/// <summary>
		/// Returns a string representation of the values of this color.
		/// </summary>
		public readonly string ToString(string format) => $"{{R={R.ToString(format)}, G={G.ToString(format)}, B={B.ToString(format)}, A={A.ToString(format)}}}";

		/// <summary>
		/// Returns a string representation of the values of this color.
		/// </summary>
		public readonly string ToString(IFormatProvider provider) => $"{{R={R.ToString(provider)}, G={G.ToString(provider)}, B={B.ToString(provider)}, A={A.ToString(provider)}}}";

		/// <summary>
		/// Returns a string representation of the values of this color.
		/// </summary>
		public readonly string ToString(string format, IFormatProvider provider) => $"{{R={R.ToString(format, provider)}, G={G.ToString(format, provider)}, B={B.ToString(format, provider)}, A={A.ToString(format, provider)}}}";

		/// <summary>
		/// Formats the color as a xml string with surrounding "color" tags.
		/// </summary>
		/// <returns>A xml formatted string.</returns>
		public readonly string FormatWithXml(string text) => $"<color r=\"{R}\" g=\"{G}\" b=\"{B}\" a=\"{A}\">{text}</color>";

		/// <summary>
		/// Converts the value of this <see cref="IntColor"/> to a <see cref="Color"/>.
		/// </summary>
		/// <returns>The equivalent <see cref="Color"/>.</returns>
		public readonly Color ToColor() => new Color(this);

		/// <summary>
		/// Converts this color to a hex string in the format "RRGGBBAA".
		/// </summary>
		/// <returns>A string version of the color's values in hex format.</returns>
		public readonly string ToHex() => ((R << 24) | (G << 16) | (B << 8) | (A)).ToString("X8");

		/// <inheritdoc/>
		readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode node, ProgressTracker progressTracker, MemberInfo member)
		{
			// A scalar field node receives a color name only when all four channels, alpha
			// included, equal a named color. For example, (255, 0, 0, 255) is written as Red, but
			// (255, 0, 0, 254) is not.
			if (node is OTFieldNode fieldNode)
			{
				IntColor c = this;
				// A lambda inside a struct member cannot capture this, so the color is copied into
				// a local first. FirstOrDefault on pairs yields a default pair when nothing
				// matches, and its Key is null, which the check below relies on.
				string key = NamedColors.FirstOrDefault(kvp => kvp.Value == c).Key;

				if (key != null)
				{
					// The stored name is the field name, such as TransparentWhite, which the
					// reader looks up case-insensitively.
					fieldNode.Value = key;
				}
				else
				{
					node = OTListNode.Replace(node, 0, new string[0]);
					s.WriteToPath(node, "0", R, WriteFlags.None, null, member);
					s.WriteToPath(node, "1", G, WriteFlags.None, null, member);
					s.WriteToPath(node, "2", B, WriteFlags.None, null, member);
					if (A != 255)
					{
						s.WriteToPath(node, "3", A, WriteFlags.None, null, member);
					}
				}
			}
			else if (node is OTListNode listNode)
			{
				s.WriteToPath(listNode, "0", R, WriteFlags.None, null, member);
				s.WriteToPath(listNode, "1", G, WriteFlags.None, null, member);
				s.WriteToPath(listNode, "2", B, WriteFlags.None, null, member);
				// An opaque color is written as three entries because the reader treats a missing
				// fourth entry as 255. A list that already holds four entries keeps its fourth so
				// its shape does not change.
				if (A != 255 || listNode.Count >= 4)
				{
					s.WriteToPath(listNode, "3", A, WriteFlags.None, null, member);
				}
			}
			else
			{
				if (node is not OTGroupNode)
				{
					// Replace returns a new node, and node is reassigned so the writes below go to
					// the replacement rather than the old one.
					node = OTGroupNode.Replace(node);
				}

				// HSV form is written only when the existing group already holds H, S and V. Any
				// other group is written per channel, so a file keeps the form it was written in.
				bool canUseHSV = node.ExistsAtPath("H", true) && node.ExistsAtPath("S", true) && node.ExistsAtPath("V", true);
				if (canUseHSV)
				{
					ToColor().ToHSV(out float h, out float hs, out float v);
					s.WriteToPath(node, "H", h, WriteFlags.None, null, member);
					s.WriteToPath(node, "S", hs, WriteFlags.None, null, member);
					s.WriteToPath(node, "V", v, WriteFlags.None, null, member);
				}
				else
				{
					// For each channel, an existing byte key is kept as a byte; otherwise the
					// channel goes out as a float in 0 to 1 under the name with an f suffix. For
					// example, R = 51 becomes Rf = 0.2.
					if (node.ExistsAtPath("R", true))
					{
						s.WriteToPath(node, "R", R, WriteFlags.None, null, member);
					}
					else
					{
						s.WriteToPath(node, "Rf", R / 255f, WriteFlags.None, null, member);
					}

					if (node.ExistsAtPath("G", true))
					{
						s.WriteToPath(node, "G", G, WriteFlags.None, null, member);
					}
					else
					{
						s.WriteToPath(node, "Gf", (G / 255f), WriteFlags.None, null, member);
					}

					if (node.ExistsAtPath("B", true))
					{
						s.WriteToPath(node, "B", B, WriteFlags.None, null, member);
					}
					else
					{
						s.WriteToPath(node, "Bf", (B / 255f), WriteFlags.None, null, member);
					}
				}

				// Alpha is written in both the HSV and per-channel forms, since the HSV form
				// carries no alpha of its own.
				if (node.ExistsAtPath("A", true))
				{
					s.WriteToPath(node, "A", A, WriteFlags.None, null, member);
				}
				else
				{
					s.WriteToPath(node, "Af", A / 255f, WriteFlags.None, null, member);
				}
			}
		}

		/// <inheritdoc/>
		readonly void IBaseSerializable<BinarySerializer, BinaryWriter>.WriteTo(BinarySerializer s, BinaryWriter writer, ProgressTracker progressTracker, MemberInfo member)
		{
			// The four bytes go out in R, G, B, A order. The binary reader takes them back in that
			// same order, so both must change together.
			writer.Write(R);
			writer.Write(G);
			writer.Write(B);
			writer.Write(A);
		}

		/// <inheritdoc/>
		readonly void IBaseSerializable<ObjectBitsSerializer, OBNode>.WriteTo(ObjectBitsSerializer s, OBNode node, ProgressTracker progressTracker, MemberInfo member)
		{
			// The data writer is disposed when the four bytes are written. The reader below
			// expects exactly R, G, B, A in this order.
			using (var writer = node.GetDataWriter())
			{
				writer.Write(R);
				writer.Write(G);
				writer.Write(B);
				writer.Write(A);
			}
		}

		void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker progressTracker, MemberInfo member)
		{
			if (source is OTFieldNode fieldNode)
			{
				string name = fieldNode.Value;
				// In a non-readonly struct method this can be passed as out, so a found name
				// replaces all four channels at once. Unknown names throw and never fall back to a
				// default color.
				if (!NamedColors.TryGetValue(name, out this))
				{
					throw new DeserializeException($"Unrecognized color name '{name}' in node at path '{source.PathWithFile}'.");
				}
			}
			else if (source is OTListNode listNode)
			{
				// Only three or four entries are accepted. Three means opaque, and any other count
				// throws.
				if (listNode.Count == 3 || listNode.Count == 4)
				{
					R = s.Read<byte>(listNode[0], ReadFlags.None, null, member);
					G = s.Read<byte>(listNode[1], ReadFlags.None, null, member);
					B = s.Read<byte>(listNode[2], ReadFlags.None, null, member);
					A = listNode.Count >= 4
						? s.Read<byte>(listNode[3], ReadFlags.None, null, member)
						: (byte)255;
				}
				else
				{
					throw new Serialization.DeserializeException($"Unable to read an {nameof(IntColor)} from node at path '{source.PathWithFile}'.");
				}
			}
			else if (source is OTGroupNode groupNode)
			{
				// When H, S and V are all present they win, even if R, G or B keys are also in the
				// group.
				if (groupNode.Contains("H") && groupNode.Contains("S") && groupNode.Contains("V"))
				{
					// The HSV form sets only R, G and B; alpha is read by the shared A or Af step
					// after this branch.
					float h = s.Read<float>(groupNode["H"], ReadFlags.None, null, member);
					float hs = s.Read<float>(groupNode["S"], ReadFlags.None, null, member);
					float v = s.Read<float>(groupNode["V"], ReadFlags.None, null, member);
					(R, G, B) = Color.FromHSV(h, hs, v).ToIntColor();
				}
				else
				{
					// The byte key is checked before the float key, so a group holding both R and
					// Rf uses R.
					if (groupNode.Contains("R"))
					{
						R = s.Read<byte>(groupNode["R"], ReadFlags.None, null, member);
					}
					else if (groupNode.Contains("Rf"))
					{
						// Float channels are scaled by 255 and truncated, so Rf = 0.5 gives R =
						// 127.
						R = (byte)(s.Read<float>(groupNode["Rf"], ReadFlags.None, null, member) * 255);
					}
					else
					{
						// A missing color channel is an error, unlike alpha, which falls back to
						// opaque below.
						throw new Serialization.DeserializeException($"Unable to read a {nameof(IntColor)} from node at path '{source.PathWithFile}'.");
					}

					if (groupNode.Contains("G"))
					{
						G = s.Read<byte>(groupNode["G"], ReadFlags.None, null, member);
					}
					else if (groupNode.Contains("Gf"))
					{
						G = (byte)(s.Read<float>(groupNode["Gf"], ReadFlags.None, null, member) * 255);
					}
					else
					{
						throw new Serialization.DeserializeException($"Unable to read a {nameof(IntColor)} from node at path '{source.PathWithFile}'.");
					}

					if (groupNode.Contains("B"))
					{
						B = s.Read<byte>(groupNode["B"], ReadFlags.None, null, member);
					}
					else if (groupNode.Contains("Bf"))
					{
						B = (byte)(s.Read<float>(groupNode["Bf"], ReadFlags.None, null, member) * 255);
					}
					else
					{
						throw new Serialization.DeserializeException($"Unable to read a {nameof(IntColor)} from node at path '{source.PathWithFile}'.");
					}
				}

				// Alpha is optional in every group form. With neither A nor Af present the color
				// is opaque, matching the list form's three-entry rule.
				if (groupNode.Contains("A"))
				{
					A = s.Read<byte>(groupNode["A"], ReadFlags.None, null, member);
				}
				else if (groupNode.Contains("Af"))
				{
					A = (byte)(s.Read<float>(groupNode["Af"], ReadFlags.None, null, member) * 255);
				}
				else
				{
					A = 255;
				}
			}
			else
			{
				// Any node kind other than field, list or group cannot hold a color.
				throw new DeserializeException($"Unable to read a {nameof(IntColor)} from node at path '{source.PathWithFile}'.");
			}
		}
		
		/// <inheritdoc/>
		void IBaseContentDeserializable<BinarySerializer, BinaryReader>.ReadContentFrom(BinarySerializer s, BinaryReader source, ProgressTracker progressTracker, MemberInfo member)
		{
			// BinaryReader.ReadByte throws EndOfStreamException when the stream runs out. Channels
			// read before that point keep their new values.
			R = source.ReadByte();
			G = source.ReadByte();
			B = source.ReadByte();
			A = source.ReadByte();
		}

		/// <inheritdoc/>
		void IBaseContentDeserializable<ObjectBitsSerializer, OBNode>.ReadContentFrom(ObjectBitsSerializer s, OBNode source, ProgressTracker progressTracker, MemberInfo member)
		{
			// The data reader must yield the same R, G, B, A byte order the ObjectBits writer
			// produced.
			using (var reader = source.GetDataReader())
			{
				R = reader.ReadByte();
				G = reader.ReadByte();
				B = reader.ReadByte();
				A = reader.ReadByte();
			}
		}

		// Each channel is taken separately, so the result can match neither input. For example,
		// Min of (200, 10, 0, 255) and (100, 50, 0, 255) is (100, 10, 0, 255).
		public static IntColor Min(IntColor a, IntColor b) => new IntColor(Mathx.Min(a.R, b.R), Mathx.Min(a.G, b.G), Mathx.Min(a.B, b.B), Mathx.Min(a.A, b.A));
		// This is picked per channel like Min, so the result may mix channels from both inputs.
		public static IntColor Max(IntColor a, IntColor b) => new IntColor(Mathx.Max(a.R, b.R), Mathx.Max(a.G, b.G), Mathx.Max(a.B, b.B), Mathx.Max(a.A, b.A));

		/// <summary>
		/// Creates a new instance of the <see cref="IntColor"/> struct from the specified <see langword="string"/>.
		/// </summary>
		/// <returns>The converted <see cref="IntColor"/> Structure.</returns>
		public static IntColor FromHex(string hex)
		{
			if (hex == null)
			{
				throw new ArgumentNullException(nameof(hex));
			}

			// No prefix is accepted, so "#FF0000" (length 7) throws. Only "RRGGBB" or "RRGGBBAA"
			// pass.
			if (hex.Length != 6 && hex.Length != 8)
			{
				throw new ArgumentException($"Length of hex string must be either 6 or 8 depending on whether it includes an alpha channel.", nameof(hex));
			}

			// Each pair is parsed from a fixed position. "FF8000" gives 255, 128, 0 with alpha
			// 255, and a non-hex pair throws FormatException.
			byte red = byte.Parse(hex[0..2], System.Globalization.NumberStyles.HexNumber);
			byte green = byte.Parse(hex[2..4], System.Globalization.NumberStyles.HexNumber);
			byte blue = byte.Parse(hex[4..6], System.Globalization.NumberStyles.HexNumber);
			// The default arm cannot be reached after the length check above. Six digits mean
			// opaque.
			byte alpha = hex.Length switch
			{
				6 => 255,
				8 => byte.Parse(hex[6..8], System.Globalization.NumberStyles.HexNumber),
				_ => throw new NotSupportedException(),
			};
			return new IntColor(red, green, blue, alpha);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor Lerp(IntColor from, IntColor to, double t)
		{
			// With t held to 0 to 1, every channel result stays between the two inputs, so the
			// byte cast cannot wrap.
			t = Math.Min(Math.Max(t, 0.0), 1.0);
			// The step is truncated toward zero, which pulls results toward from. From 0 to 255 at
			// t = 0.5 gives 127 (127.5), while from 255 to 0 gives 128 (255 - 127). Alpha is
			// interpolated too.
			return new IntColor(
				(byte)(from.R + (int)((to.R - from.R) * t)),
				(byte)(from.G + (int)((to.G - from.G) * t)),
				(byte)(from.B + (int)((to.B - from.B) * t)),
				(byte)(from.A + (int)((to.A - from.A) * t))
			);
		}

		/// <summary>
		/// Linearly interpolates between two values from a slow start to a fast ending.
		/// </summary>
		/// <param name="from">The starting value.</param>
		/// <param name="to">The ending value.</param>
		/// <param name="t">The amount to interpolate.</param>
		public static IntColor EaseIn(IntColor from, IntColor to, double t) => new IntColor(Mathx.EaseIn(from.R, to.R, t), Mathx.EaseIn(from.G, to.G, t), Mathx.EaseIn(from.B, to.B, t), Mathx.EaseIn(from.A, to.A, t));

		/// <summary>
		/// Linearly interpolates between two values from a fast start to a slow ending.
		/// </summary>
		/// <param name="from">The starting value.</param>
		/// <param name="to">The ending value.</param>
		/// <param name="t">The amount to interpolate.</param>
		public static IntColor EaseOut(IntColor from, IntColor to, double t) => new IntColor(Mathx.EaseOut(from.R, to.R, t), Mathx.EaseOut(from.G, to.G, t), Mathx.EaseOut(from.B, to.B, t), Mathx.EaseOut(from.A, to.A, t));

		/// <summary>
		/// Linearly interpolates between two values from a slow start to a slow ending.
		/// </summary>
		/// <param name="from">The starting value.</param>
		/// <param name="to">The ending value.</param>
		/// <param name="t">The amount to interpolate.</param>
		public static IntColor EaseInOut(IntColor from, IntColor to, double t) => new IntColor(Mathx.EaseInOut(from.R, to.R, t), Mathx.EaseInOut(from.G, to.G, t), Mathx.EaseInOut(from.B, to.B, t), Mathx.EaseInOut(from.A, to.A, t));

		/// <summary>
		/// Converts the value of this <see cref="IntColor"/> to a <see cref="Color"/>.
		/// </summary>
		/// <param name="ic">The integer color to convert.</param>
		/// <returns>The equivalent <see cref="Color"/>.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator Color(IntColor ic) => new Color(ic);

		/// <summary>
		/// Converts the value of this <see cref="Color"/> to an <see cref="IntColor"/>.
		/// </summary>
		/// <param name="c">The color to convert.</param>
		/// <returns>The equivalent <see cref="IntColor"/>.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static explicit operator IntColor(Color c) => new IntColor(in c);

		/// <summary>
		/// Converts the value of this <see cref="IntColor"/> to a <see cref="System.Drawing.Color"/>.
		/// </summary>
		/// <param name="ic">The color to convert.</param>
		/// <returns>The equivalent <see cref="System.Drawing.Color"/>.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator System.Drawing.Color(IntColor ic) => System.Drawing.Color.FromArgb(ic.A, ic.R, ic.G, ic.B);

		/// <summary>
		/// Converts a <see cref="System.Drawing.Color"/> type to a <see cref="IntColor"/> type.
		/// </summary>
		/// <param name="c">The color to convert.</param>
		/// <returns>The equivalent <see cref="IntColor"/>.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator IntColor(System.Drawing.Color c) => new IntColor(c.R, c.G, c.B, c.A);

		// This tests the same four channels as Equals(IntColor), so == and Equals agree.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(IntColor c1, IntColor c2) => c1.R == c2.R && c1.B == c2.B && c1.G == c2.G && c1.A == c2.A;
		
		// This is the exact negation of ==: any single differing channel makes it true.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(IntColor c1, IntColor c2) => c1.R != c2.R || c1.B != c2.B || c1.G != c2.G || c1.A != c2.A;
		
		// Sums are computed as int and cast to byte, keeping the low 8 bits in an unchecked
		// context. For example, 200 + 100 gives 44.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor operator +(IntColor c1, IntColor c2) => new IntColor((byte)(c1.R + c2.R), (byte)(c1.G + c2.G), (byte)(c1.B + c2.B), (byte)(c1.A + c2.A));
		
		// Differences wrap the same way, so 10 - 20 gives 246. Alpha is subtracted too, so opaque
		// minus opaque is fully transparent.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor operator -(IntColor c1, IntColor c2) => new IntColor((byte)(c1.R - c2.R), (byte)(c1.G - c2.G), (byte)(c1.B - c2.B), (byte)(c1.A - c2.A));
		
		// Per-channel products wrap modulo 256, so 16 * 16 gives 0 and 2 * 200 gives 144. This is
		// byte multiplication, not the normalized 0 to 1 kind.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor operator *(IntColor c1, IntColor c2) => new IntColor((byte)(c1.R * c2.R), (byte)(c1.G * c2.G), (byte)(c1.B * c2.B), (byte)(c1.A * c2.A));
		
		// This is integer division per channel, truncating, so 255 / 2 gives 127. A zero channel
		// in the denominator throws DivideByZeroException.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor operator /(IntColor numerator, IntColor denominator) => new IntColor((byte)(numerator.R / denominator.R), (byte)(numerator.G / denominator.G), (byte)(numerator.B / denominator.B), (byte)(numerator.A / denominator.A));
		
		// A zero channel in the denominator throws DivideByZeroException, as with division.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor operator %(IntColor numerator, IntColor denominator) => new IntColor((byte)(numerator.R % denominator.R), (byte)(numerator.G % denominator.G), (byte)(numerator.B % denominator.B), (byte)(numerator.A % denominator.A));
		
		// Every channel, alpha included, is scaled and wraps past 255. For example, 200 * 2 gives
		// 144.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor operator *(IntColor c, byte factor) => new IntColor((byte)(c.R * factor), (byte)(c.G * factor), (byte)(c.B * factor), (byte)(c.A * factor));
		
		// This mirrors the operator above, so the factor may stand on either side.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor operator *(byte factor, IntColor c) => new IntColor((byte)(factor * c.R), (byte)(factor * c.G), (byte)(factor * c.B), (byte)(factor * c.A));
		
		// A zero denominator throws DivideByZeroException. Alpha is divided along with the color
		// channels.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor operator /(IntColor numerator, byte denominator) => new IntColor((byte)(numerator.R / denominator), (byte)(numerator.G / denominator), (byte)(numerator.B / denominator), (byte)(numerator.A / denominator));
		
		// The scalar is divided by each channel, so any zero channel throws DivideByZeroException.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor operator /(byte numerator, IntColor denominator) => new IntColor((byte)(numerator / denominator.R), (byte)(numerator / denominator.G), (byte)(numerator / denominator.B), (byte)(numerator / denominator.A));
		
		// A zero denominator throws DivideByZeroException.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor operator %(IntColor numerator, byte denominator) => new IntColor((byte)(numerator.R % denominator), (byte)(numerator.G % denominator), (byte)(numerator.B % denominator), (byte)(numerator.A % denominator));

		// Any zero channel in the denominator throws DivideByZeroException.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntColor operator %(byte numerator, IntColor denominator) => new IntColor((byte)(numerator % denominator.R), (byte)(numerator % denominator.G), (byte)(numerator % denominator.B), (byte)(numerator % denominator.A));
		
		// This is implicit because it loses nothing: all four channels map to tuple slots in R, G,
		// B, A order.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator (byte, byte, byte, byte)(IntColor c) => (c.R, c.G, c.B, c.A);
		
		// This is explicit because alpha is dropped.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static explicit operator (byte, byte, byte)(IntColor c) => (c.R, c.G, c.B);
		
		// The tuple element names are only labels; conversion is positional, first slot to R.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator IntColor((byte R, byte G, byte B, byte A) tuple) => new IntColor(tuple.R, tuple.G, tuple.B, tuple.A);
		
		// A three-byte tuple becomes an opaque color with alpha 255.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator IntColor((byte R, byte G, byte B) tuple) => new IntColor(tuple.R, tuple.G, tuple.B, 255);

		/// <summary>
		/// Converts a color to a 32-bit integer
		/// </summary>
		/// <param name="c">the color to convert</param>
		/// <returns>The packed 32-bit integer</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static explicit operator int(IntColor c) => c.IntValue;

		// This constructs through IntValue, with no shifting here. ToHex does not read IntValue;
		// it shifts the channels itself, R highest.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static explicit operator IntColor(int intValue) => new IntColor(intValue);

		/// <inheritdoc/>
		readonly EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
		{
			// The editor is drawn inline on the member's own row rather than in a separate panel.
			return EditorFormFactor.Inline;
		}

		/// <inheritdoc/>
		object IEditable.OnEditorGui(Gui.Quick.QuickGui gui, EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
		{
			// The two mode flags are keyed by the member path, so each edited color keeps its own
			// text-or-sliders and RGBA-or-HSVA choice.
			var useSliders = gui.GetVariable<bool>($"{curPath}.useSliders");
			var useHsva = gui.GetVariable<bool>($"{curPath}.useHsva");
			// The menu built here is also attached to the layout region below, so the mode toggles
			// stay reachable from the whole panel.
			var contextMenu = gui.ContextMenu(out var menu);
			using (contextMenu)
			{
				// Both radio pairs test the state read at the start of the call. A click changes
				// the flag for the next draw, not partway through this one.
				bool wasOn = (bool)useSliders;
				if (gui.MenuToggleItem(style: ToggleButton.Style.Radio, text: "Text", pressed: !wasOn) & wasOn)
				{
					useSliders.Value = false;
				}
				if (gui.MenuToggleItem(style: ToggleButton.Style.Radio, text: "Sliders", pressed: wasOn) && !wasOn)
				{
					useSliders.Value = true;
				}
				gui.MenuSeparator();
				wasOn = (bool)useHsva;
				if (gui.MenuToggleItem(style: ToggleButton.Style.Radio, text: "RGBA", pressed: !wasOn) & wasOn)
				{
					useHsva.Value = false;
				}
				if (gui.MenuToggleItem(style: ToggleButton.Style.Radio, text: "HSVA", pressed: wasOn) && !wasOn)
				{
					useHsva.Value = true;
				}
			}

			// The read-only state from the editor flags covers every widget inside this region.
			using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
				EditorHelpers.ReadOnly(flags),
				menu,
				EditorHelpers.ContextMenuTooltip))
			{
				// This is a preview swatch filled with this color, docked right at 20 units wide
				// beside the channel widgets.
				gui.Image(new Sprite(default(Texture), this, Vector2.Zero, Rect.Zero),
					Gui.Quick.QuickWidgetModifiers.Dock(Gui.DockMode.Right),
					Gui.Quick.QuickWidgetModifiers.Width(20f));
				if ((bool)useHsva)
				{
					// H, S and V are recomputed from the current bytes each call; only the local
					// copies are handed to the widgets below.
					ToColor().ToHSV(out float h, out float s, out float v);
					if ((bool)useSliders)
					{
						using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
							Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
							Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							gui.Label("H:",
								Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
								Gui.Quick.QuickWidgetModifiers.Width(24f));
							// Hue spans 0 to 360, while saturation and value below span 0 to 1.
							// These ranges must match what Color.FromHSV receives at the end of
							// this branch.
							gui.HorizontalScrollBar(ref h,
								Gui.Quick.QuickWidgetModifiers.MinValue(0f),
								Gui.Quick.QuickWidgetModifiers.MaxValue(360f),
								Gui.Quick.QuickWidgetModifiers.IncrementAmount(10f),
								Gui.Quick.QuickWidgetModifiers.PageSize(10f),
								Gui.Quick.QuickWidgetModifiers.ShowValueText,
								Gui.Quick.QuickWidgetModifiers.ValueTextFormat("0.00"));
						}
						using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
							Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
							Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							gui.Label("S:",
								Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
								Gui.Quick.QuickWidgetModifiers.Width(24f));
							gui.HorizontalScrollBar(ref s,
								Gui.Quick.QuickWidgetModifiers.MinValue(0f),
								Gui.Quick.QuickWidgetModifiers.MaxValue(1f),
								Gui.Quick.QuickWidgetModifiers.IncrementAmount(0.1f),
								Gui.Quick.QuickWidgetModifiers.PageSize(0.1f),
								Gui.Quick.QuickWidgetModifiers.ShowValueText,
								Gui.Quick.QuickWidgetModifiers.ValueTextFormat("0.00"));
						}
						using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
							Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
							Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							gui.Label("V:",
								Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
								Gui.Quick.QuickWidgetModifiers.Width(24f));
							gui.HorizontalScrollBar(ref v,
								Gui.Quick.QuickWidgetModifiers.MinValue(0f),
								Gui.Quick.QuickWidgetModifiers.MaxValue(1f),
								Gui.Quick.QuickWidgetModifiers.IncrementAmount(0.1f),
								Gui.Quick.QuickWidgetModifiers.PageSize(0.1f),
								Gui.Quick.QuickWidgetModifiers.ShowValueText,
								Gui.Quick.QuickWidgetModifiers.ValueTextFormat("0.00"));
						}
						using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
							Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
							Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							gui.Label("A:",
								Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
								Gui.Quick.QuickWidgetModifiers.Width(24f));
							// The scrollbar works in floats over 0 to 255, and the cast back to
							// byte truncates. A thumb at 200.7 stores 200.
							A = (byte)gui.HorizontalScrollBar(A,
								Gui.Quick.QuickWidgetModifiers.MinValue(0f),
								Gui.Quick.QuickWidgetModifiers.MaxValue(255f),
								Gui.Quick.QuickWidgetModifiers.ScrollInterval(1f),
								Gui.Quick.QuickWidgetModifiers.ShowValueText);
						}
					}
					else
					{
						using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight,
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
								Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
								Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
								Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
							{
								gui.Label("H:",
									Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
									Gui.Quick.QuickWidgetModifiers.Width(24f));
								gui.SingleEditField(ref h);
							}
							using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
								Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
								Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
								Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
							{
								gui.Label("S:",
									Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
									Gui.Quick.QuickWidgetModifiers.Width(24f));
								gui.SingleEditField(ref s);
							}
						}
						using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight,
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
								Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
								Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
								Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
							{
								gui.Label("V:",
									Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
									Gui.Quick.QuickWidgetModifiers.Width(24f));
								gui.SingleEditField(ref v);
							}
							using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
								Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
								Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
								Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
							{
								gui.Label("A:",
									Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
									Gui.Quick.QuickWidgetModifiers.Width(24f));
								// A is edited in place through the ref, while H, S and V are
								// edited on locals and written back afterwards.
								gui.ByteEditField(ref A);
							}
						}
					}
					// R, G and B are rebuilt from H, S and V on every call, not only after an
					// edit. Rounding keeps a result such as 127.99 at 128, so an untouched color
					// does not lose a step each frame as truncation would. Alpha is edited
					// directly and never passes through HSV.
					Color c = Color.FromHSV(h, s, v);
					R = (byte)Mathx.Round(c.R * 255f);
					G = (byte)Mathx.Round(c.G * 255f);
					B = (byte)Mathx.Round(c.B * 255f);
				}
				else
				{
					if ((bool)useSliders)
					{
						using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
							Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
							Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							gui.Label("R:",
								Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
								Gui.Quick.QuickWidgetModifiers.Width(24f));
							// Each channel slider casts to byte, truncating, and writes straight
							// into the channel, so no conversion step follows in RGBA mode.
							R = (byte)gui.HorizontalScrollBar(R,
								Gui.Quick.QuickWidgetModifiers.MinValue(0f),
								Gui.Quick.QuickWidgetModifiers.MaxValue(255f),
								Gui.Quick.QuickWidgetModifiers.ScrollInterval(1f),
								Gui.Quick.QuickWidgetModifiers.ShowValueText);
						}
						using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
							Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
							Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							gui.Label("G:",
								Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
								Gui.Quick.QuickWidgetModifiers.Width(24f));
							G = (byte)gui.HorizontalScrollBar(G,
								Gui.Quick.QuickWidgetModifiers.MinValue(0f),
								Gui.Quick.QuickWidgetModifiers.MaxValue(255f),
								Gui.Quick.QuickWidgetModifiers.ScrollInterval(1f),
								Gui.Quick.QuickWidgetModifiers.ShowValueText);
						}
						using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
							Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
							Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							gui.Label("B:",
								Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
								Gui.Quick.QuickWidgetModifiers.Width(24f));
							B = (byte)gui.HorizontalScrollBar(B,
								Gui.Quick.QuickWidgetModifiers.MinValue(0f),
								Gui.Quick.QuickWidgetModifiers.MaxValue(255f),
								Gui.Quick.QuickWidgetModifiers.ScrollInterval(1f),
								Gui.Quick.QuickWidgetModifiers.ShowValueText);
						}
						using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
							Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
							Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							gui.Label("A:",
								Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
								Gui.Quick.QuickWidgetModifiers.Width(24f));
							A = (byte)gui.HorizontalScrollBar(A,
								Gui.Quick.QuickWidgetModifiers.MinValue(0f),
								Gui.Quick.QuickWidgetModifiers.MaxValue(255f),
								Gui.Quick.QuickWidgetModifiers.ScrollInterval(1f),
								Gui.Quick.QuickWidgetModifiers.ShowValueText);
						}
					}
					else
					{
						using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight,
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
								Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
								Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
								Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
							{
								gui.Label("R:",
									Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
									Gui.Quick.QuickWidgetModifiers.Width(24f));
								// In text mode each channel field edits the byte in place. Two
								// rows of two half-width fields give R, G over B, A.
								gui.ByteEditField(ref R);
							}
							using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
								Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
								Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
								Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
							{
								gui.Label("G:",
									Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
									Gui.Quick.QuickWidgetModifiers.Width(24f));
								gui.ByteEditField(ref G);
							}
						}
						using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight,
							Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
						{
							using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
								Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
								Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
								Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
							{
								gui.Label("B:",
									Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
									Gui.Quick.QuickWidgetModifiers.Width(24f));
								gui.ByteEditField(ref B);
							}
							using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
								Gui.Quick.QuickWidgetModifiers.DisableAutoWidth,
								Gui.Quick.QuickWidgetModifiers.PercentileWidth(50.0f),
								Gui.Quick.QuickWidgetModifiers.WidgetPadding(0)))
							{
								gui.Label("A:",
									Gui.Quick.QuickWidgetModifiers.Dock(DockMode.Left),
									Gui.Quick.QuickWidgetModifiers.Width(24f));
								gui.ByteEditField(ref A);
							}
						}
					}
				}
			}


			// This method runs on the struct through the interface, so the edits land on that
			// copy. The caller has to take the returned value to keep them.
			return this;
		}

		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public readonly (byte, byte) RR
		{
			// This is read-only because a setter would have to store two values into R.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (R, R);
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) RG
		{
			// Tuple slots follow the letters of the name: Item1 goes to R and Item2 to G. Channels
			// not named are left untouched.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (R, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.Item1;
				G = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) RB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (R, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.Item1;
				B = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) RA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (R, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.Item1;
				A = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) GR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (G, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.Item1;
				R = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public readonly (byte, byte) GG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (G, G);
		}

		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) GB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (G, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.Item1;
				B = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) GA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (G, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.Item1;
				A = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) BR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (B, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.Item1;
				R = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) BG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (B, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.Item1;
				G = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public readonly (byte, byte) BB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (B, B);
		}

		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) BA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (B, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.Item1;
				A = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) AR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (A, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.Item1;
				R = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) AG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (A, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.Item1;
				G = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public (byte, byte) AB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (A, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.Item1;
				B = value.Item2;
			}
		}
		/// <summary>
		/// Gets the horizontal values as a tuple pair
		/// </summary>
		public readonly (byte, byte) AA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (A, A);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) RRR
		{
			// Three-letter swizzles with a repeated letter have no setter, since one channel would
			// be written twice.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (R, R, R);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) RRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (R, R, G);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) RRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (R, R, B);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) RRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (R, R, A);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) RGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (R, G, R);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) RGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (R, G, G);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) RGB
		{
			// The setter replaces R, G and B and leaves alpha unchanged.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (R, G, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.Item1;
				G = value.Item2;
				B = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) RGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (R, G, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.Item1;
				G = value.Item2;
				A = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) RBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (R, B, R);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) RBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (R, B, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.Item1;
				B = value.Item2;
				G = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) RBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (R, B, B);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) RBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (R, B, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.Item1;
				B = value.Item2;
				A = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) RAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (R, A, R);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) RAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (R, A, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.Item1;
				A = value.Item2;
				G = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) RAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (R, A, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.Item1;
				A = value.Item2;
				B = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) RAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (R, A, A);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) GRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (G, R, R);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) GRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (G, R, G);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) GRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (G, R, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.Item1;
				R = value.Item2;
				B = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) GRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (G, R, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.Item1;
				R = value.Item2;
				A = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) GGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (G, G, R);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) GGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (G, G, G);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) GGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (G, G, B);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) GGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (G, G, A);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) GBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (G, B, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.Item1;
				B = value.Item2;
				R = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) GBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (G, B, G);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) GBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (G, B, B);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) GBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (G, B, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.Item1;
				B = value.Item2;
				A = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) GAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (G, A, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.Item1;
				A = value.Item2;
				R = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) GAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (G, A, G);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) GAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (G, A, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.Item1;
				A = value.Item2;
				B = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) GAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (G, A, A);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) BRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (B, R, R);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) BRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (B, R, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.Item1;
				R = value.Item2;
				G = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) BRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (B, R, B);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) BRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (B, R, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.Item1;
				R = value.Item2;
				A = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) BGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (B, G, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.Item1;
				G = value.Item2;
				R = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) BGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (B, G, G);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) BGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (B, G, B);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) BGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (B, G, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.Item1;
				G = value.Item2;
				A = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) BBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (B, B, R);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) BBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (B, B, G);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) BBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (B, B, B);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) BBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (B, B, A);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) BAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (B, A, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.Item1;
				A = value.Item2;
				R = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) BAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (B, A, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.Item1;
				A = value.Item2;
				G = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) BAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (B, A, B);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) BAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (B, A, A);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) ARR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (A, R, R);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) ARG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (A, R, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.Item1;
				R = value.Item2;
				G = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) ARB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (A, R, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.Item1;
				R = value.Item2;
				B = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) ARA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (A, R, A);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) AGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (A, G, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.Item1;
				G = value.Item2;
				R = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) AGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (A, G, G);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) AGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (A, G, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.Item1;
				G = value.Item2;
				B = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) AGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (A, G, A);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) ABR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (A, B, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.Item1;
				B = value.Item2;
				R = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public (byte, byte, byte) ABG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => (A, B, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.Item1;
				B = value.Item2;
				G = value.Item3;
			}
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) ABB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (A, B, B);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) ABA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (A, B, A);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) AAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (A, A, R);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) AAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (A, A, G);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) AAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (A, A, B);
		}

		/// <summary>
		/// Gets the values as a tuple triple
		/// </summary>
		public readonly (byte, byte, byte) AAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (A, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRRR
		{
			// Four-letter swizzles build a new IntColor whose R, G, B, A slots get the named
			// channels in order. Names that repeat a letter have no setter.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RRAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, R, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor RGBA
		{
			// The setter copies all four channels in place, the same as assigning the whole color.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(R, G, B, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.R;
				G = value.G;
				B = value.B;
				A = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor RGAB
		{
			// The setter is positional. The value's third slot (value.B) goes to A and its fourth
			// (value.A) to B, mirroring the getter. Setting (1, 2, 3, 4) gives R = 1, G = 2, A =
			// 3, B = 4.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(R, G, A, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.R;
				G = value.G;
				A = value.B;
				B = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RGAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, G, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor RBGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(R, B, G, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.R;
				// This setter exchanges G and B positionally: the value's G slot goes to B and its
				// B slot to G.
				B = value.G;
				G = value.B;
				A = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor RBAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(R, B, A, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.R;
				B = value.G;
				A = value.B;
				G = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RBAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, B, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RARR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RARG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RARB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RARA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RAGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RAGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor RAGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(R, A, G, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.R;
				A = value.G;
				G = value.B;
				B = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RAGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RABR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor RABG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(R, A, B, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				R = value.R;
				A = value.G;
				B = value.B;
				G = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RABB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RABA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RAAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RAAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RAAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor RAAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(R, A, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor GRBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(G, R, B, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.R;
				R = value.G;
				B = value.B;
				A = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor GRAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(G, R, A, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.R;
				R = value.G;
				A = value.B;
				B = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GRAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, R, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GGAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, G, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor GBRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(G, B, R, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.R;
				B = value.G;
				R = value.B;
				A = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor GBAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(G, B, A, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.R;
				B = value.G;
				A = value.B;
				R = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GBAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, B, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GARR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GARG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor GARB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(G, A, R, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.R;
				A = value.G;
				R = value.B;
				B = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GARA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GAGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GAGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GAGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GAGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor GABR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(G, A, B, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				G = value.R;
				A = value.G;
				B = value.B;
				R = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GABG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GABB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GABA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GAAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GAAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GAAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor GAAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(G, A, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor BRGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(B, R, G, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.R;
				R = value.G;
				G = value.B;
				A = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor BRAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(B, R, A, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.R;
				R = value.G;
				A = value.B;
				G = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BRAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, R, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor BGRA
		{
			// Both the getter and the setter exchange R and B. With R = 10 and B = 200, BGRA holds
			// 200 in its R slot, and assigning it back leaves the color unchanged.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(B, G, R, A);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.R;
				G = value.G;
				R = value.B;
				A = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor BGAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(B, G, A, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.R;
				G = value.G;
				A = value.B;
				R = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BGAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, G, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BBAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, B, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BARR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor BARG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(B, A, R, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.R;
				A = value.G;
				R = value.B;
				G = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BARB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BARA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor BAGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(B, A, G, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				B = value.R;
				A = value.G;
				G = value.B;
				R = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BAGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BAGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BAGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BABR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BABG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BABB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BABA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BAAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BAAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BAAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor BAAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(B, A, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor ARGB
		{
			// Alpha moves to the first slot. For example, R = 1, G = 2, B = 3, A = 4 reads as (4,
			// 1, 2, 3). The setter applies the inverse, so a read followed by a write changes
			// nothing.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(A, R, G, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.R;
				R = value.G;
				G = value.B;
				B = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor ARBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(A, R, B, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.R;
				R = value.G;
				B = value.B;
				G = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ARAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, R, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor AGRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(A, G, R, B);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.R;
				G = value.G;
				R = value.B;
				B = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor AGBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(A, G, B, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.R;
				G = value.G;
				B = value.B;
				R = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AGAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, G, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABRR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor ABRG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(A, B, R, G);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				A = value.R;
				B = value.G;
				R = value.B;
				G = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABRB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABRA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public IntColor ABGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => new IntColor(A, B, G, R);
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				// The setter fully reverses the channels: value.R to A, value.G to B, value.B to
				// G, value.A to R.
				A = value.R;
				B = value.G;
				G = value.B;
				R = value.A;
			}
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABBR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABBG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABBB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABBA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor ABAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, B, A, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AARR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, R, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AARG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, R, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AARB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, R, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AARA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, R, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AAGR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, G, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AAGG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, G, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AAGB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, G, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AAGA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, G, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AABR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, B, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AABG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, B, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AABB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, B, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AABA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, B, A);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AAAR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, A, R);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AAAG
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, A, G);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AAAB
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, A, B);
		}

		/// <summary>
		/// Gets the values as a color
		/// </summary>
		public readonly IntColor AAAA
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new IntColor(A, A, A, A);
		}
	}

}
