/*
 * Audio filter settings that vary with an effect's distance from the view and with the camera
 * zoom. ComputeLookupTables turns each falloff into a table, and ToFilterParams turns a factor
 * into concrete filter parameters.
 */
using Halfling;
using Halfling.Audio;
using Halfling.Performance;
using Halfling.Serialization;

namespace Garvetix.Simulation.MediaEffects;

[ReflectiveSerialization(Explicit = true)]
class DynamicFilterRules
{
	/// <summary>
	/// The tables span Min..Max and give (1 - t)^falloff. That is 1 at Min and 0 at Max. Falloff 2
	/// at mid-span gives 0.25.
	/// </summary>
	[Serialize(Optional = true)]
	public float MaxDistance = float.MaxValue;

	[Serialize(Optional = true)]
	public float MinDistance = float.MaxValue;

	[Serialize(Optional = true)]
	public float DistanceFalloff = 1;

	[Serialize(Optional = true)]
	public float MaxZoom = float.MaxValue;

	[Serialize(Optional = true)]
	public float MinZoom = float.MaxValue;

	[Serialize(Optional = true)]
	public float ZoomFalloff = 2;

	[Serialize(Optional = true)]
	public bool UseCustomShapeForDistance;

	[Serialize(Optional = true)]
	public DynamicFilterParams Filter;

	/// <summary>
	/// Must run before the tables are read, since they stay null until then.
	/// </summary>
	public void ComputeLookupTables()
	{
		DistanceLookupTable = new FloatLookupTable(
			MinDistance, MaxDistance, 100,
			t => Mathx.Pow(1 - t, DistanceFalloff)
		);

		ZoomLookupTable = new FloatLookupTable(
			MinZoom, MaxZoom, 100,
			t => Mathx.Pow(1 - t, ZoomFalloff)
		);
	}

	public FloatLookupTable DistanceLookupTable;
	public FloatLookupTable ZoomLookupTable;
}

[ReflectiveSerialization(Explicit = true)]
class DynamicFilterParams
{
	[Serialize]
	public FilterType FilterType;

	[Serialize]
	public int FromFrequency;

	[Serialize]
	public int ToFrequency;

	[Serialize(Optional = true)]
	public float FrequencyFactorExponent;

	[Serialize(Optional = true)]
	public float QFactor;

	/// <summary>
	/// Example: from 200 to 2000 with factor 0.5 and exponent 1 gives 1100 after truncation.
	/// QFactor scales linearly with the factor.
	/// </summary>
	public FilterParams ToFilterParams(float factor)
	{
		return new FilterParams
		{
			FilterType = FilterType,
			Frequency = FromFrequency + (int)((ToFrequency - FromFrequency) * Mathx.Pow(factor, FrequencyFactorExponent)),
			QFactor = QFactor * factor,
		};
	}
}
