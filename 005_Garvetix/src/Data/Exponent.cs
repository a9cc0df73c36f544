/*
 * Holds an exponent and a mode that decides how the Pow result replaces the input value. It can be
 * built from a float directly, by implicit conversion, or from object text. Apply computes the Pow
 * result once, then either uses it, or keeps the smaller or larger of the input and that result.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Halfling.ObjectText;
using Halfling;
using System;

namespace Garvetix.Data;

[ReflectivePortableHashing(Explicit=true)]
struct Exponent
{
	[PortableHash]
	public float ExponentValue;
	[PortableHash]
	public ExponentMode Mode;

	public enum ExponentMode : int
	{
		Default = 0,
		Min     = 1,
		Max     = 2,
	}

	public Exponent(float exponentValue, ExponentMode mode=ExponentMode.Default)
	{
		ExponentValue = exponentValue;
		Mode = mode;
	}

	[ObjectTextConstructor]
	Exponent(IOTNode node, ObjectTextSerializer s)
	{
		// A group node must hold "Exponent" and may omit "Mode", which then falls back to Default;
		// any other node is read whole as the exponent value.
		if (node is OTGroupNode group)
		{
			ExponentValue = s.ReadFromPath<float>(group, "Exponent");
			Mode = s.ReadOptionalFromPath(group, "Mode", ExponentMode.Default);
		}
		else
		{
			ExponentValue = s.Read<float>(node);
			Mode = ExponentMode.Default;
		}
	}

	public static float Apply(float value, in Exponent exp)
	{
		Apply(ref value, exp);
		return value;
	}

	public static void Apply(ref float value, in Exponent exp)
	{
		switch (exp.Mode)
		{
		// Min and Max keep the input whenever it is below or above the Pow result.
		case ExponentMode.Default: value = Mathx.Pow(value, exp.ExponentValue); return;
		case ExponentMode.Min: value = Mathx.Min(value, Mathx.Pow(value, exp.ExponentValue)); return;
		case ExponentMode.Max: value = Mathx.Max(value, Mathx.Pow(value, exp.ExponentValue)); return;
		// An out-of-range mode, such as an integer cast to ExponentMode, throws here.
		default: throw new ArgumentOutOfRangeException();
		}
	}
	public static implicit operator Exponent(float exponentValue) => new Exponent(exponentValue);

}
