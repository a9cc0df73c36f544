/*
 * Holds the serialized settings of one buff type: how BuffManager combines and shapes provider
 * values, and how the buff's icon and rectangle are drawn. BuffID comes from the current
 * serialization operation's "Key" object, not from the read fields. Every other field is optional
 * and keeps its initializer when it is absent.
 */
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Buffs
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class BuffType
	{
		[GenericConstructor]
		public BuffType(Halfling.Serialization.Generic.GenericSerialReader reader)
		{
		   BuffID = Halfling.Serialization.SerialState.CurrentOperation.GetCustomObject<string>("Key");
		   reader.ReflectiveRead(this);
		}

		public readonly string BuffID;

		/// <summary>
		/// BuffManager combines values with this mode, then computes value^Exponent * Multiplier +
		/// BaseValue and clamps the result to MinValue..MaxValue. For example, Add with values 2
		/// and 3, Exponent 1, Multiplier 2 and BaseValue 1 gives 11.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffCombineMode CombineMode;

		[Serialize(Optional = true)]
		[PortableHash]
		public float BaseValue;

		/// <summary>
		/// The infinite defaults leave the result unclamped.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float MinValue = float.NegativeInfinity;

		[Serialize(Optional = true)]
		[PortableHash]
		public float MaxValue = float.PositiveInfinity;

		[Serialize(Optional = true)]
		[PortableHash]
		public float Exponent = 1;

		[Serialize(Optional = true)]
		[PortableHash]
		public float Multiplier = 1;

		/// <summary>
		/// These display fields are serialized but not portably hashed.
		/// </summary>
		[Serialize(Optional = true)]
		public Halfling.Graphics.ISprite Icon;

		[Serialize(Optional = true)]
		public string IconTextFormatKey;
		[Serialize(Optional = true)]
		public float IconTextAdd;
		[Serialize(Optional = true)]
		public float IconTextMultiply = 1;
		[Serialize(Optional = true)]
		public bool ShowIconTextForZeroValue = true;
		[Serialize(Optional = true)]
		public Halfling.Graphics.Color RectBorderColor;
		[Serialize(Optional = true)]
		public Halfling.Graphics.Color RectFillColor;
	}
}
