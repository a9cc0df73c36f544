using System;
using System.Globalization;
using System.IO;
using System.Reflection;

using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Timing
{
	/// <summary>
	/// A Time is stored as its number of seconds: a double in the binary forms, plain text in
	/// ObjectText ("0.5").
	/// </summary>
	public readonly partial struct Time : IBinarySerializable, IObjectBitsSerializable, IObjectTextSerializable
	{
		/// <summary>
		/// Reads seconds from an ObjectText field: a plain number, or an expression the evaluator
		/// understands ("1/60").
		/// </summary>
		[ObjectTextConstructor]
		private Time(IOTNode node)
		{
			if (node is OTFieldNode fieldNode)
			{
				if (!double.TryParse(fieldNode.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out this._seconds))
				{
					this._seconds = ExpressionEvaluator.Evaluate<double>(fieldNode);
				}
			}
			else
			{
				throw new DeserializeException($"Cannot read Time from non-Field node at path \"{node.PathWithFile}\".");
			}
		}

		/// <summary>
		/// Binary and ObjectBits both hold the one double the WriteTo methods write.
		/// </summary>
		[BinaryConstructor]
		[ObjectBitsConstructor]
		private Time(BinaryReader reader)
		{
			this._seconds = reader.ReadDouble();
		}

		void IBaseSerializable<BinarySerializer, BinaryWriter>.WriteTo(BinarySerializer s, BinaryWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
		{
			writer.Write(this._seconds);
		}

		void IBaseSerializable<ObjectBitsSerializer, OBNode>.WriteTo(ObjectBitsSerializer s, OBNode node, ProgressTracker? progressTracker, MemberInfo? member)
		{
			using (var writer = node.GetDataWriter())
			{
				writer.Write(this._seconds);
			}
		}

		void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode node, ProgressTracker? progressTracker, MemberInfo? member)
		{
			if (s is null)
			{
				throw new ArgumentNullException(nameof(s));
			}
			// "R" keeps every digit, so reading the text back gives the same double.
			s.Write(node, this._seconds.ToString("R", CultureInfo.InvariantCulture), WriteFlags.None, null, member);
		}
	}
}
