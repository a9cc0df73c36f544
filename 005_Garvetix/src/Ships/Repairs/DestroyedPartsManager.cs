/*
 * Holds the ship's destroyed parts and saves or loads them as an array under the "DestroyedParts"
 * path. Loading calls LoadSaveData with a zero offset. LoadSaveData looks up each part's rules by
 * ID, shifts its location and adds it, keeping any parts already present.
 */
#nullable enable
using System;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Repairs;

internal class DestroyedPartsManager : CommonBasePartsManager<DestroyedPart>
{
	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}
		writer.WriteToPath("DestroyedParts", GetSaveData(), WriteFlags.None);
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		PartSaveData[] saveData = reader.ReadFromPath<PartSaveData[]>("DestroyedParts");
		LoadSaveData(saveData, default(IntVector2));
	}

	/// <summary>
	/// Marks the parts of <paramref name="saveData"/> destroyed, each moved by
	/// <paramref name="offset"/>. A part ID the ship's rules do not know throws.
	/// </summary>
	public void LoadSaveData(PartSaveData[] saveData, IntVector2 offset)
	{
		if (saveData == null)
		{
			throw new ArgumentNullException("saveData");
		}
		foreach (PartSaveData psd in saveData)
		{
			// For example, a saved location of (3,4) with an offset of (1,-2) places the part at
			// (4,2). The saved rotation is used unchanged.
			CreateDestroyedPart(base.Ship.Rules.PartsByID[psd.ID], psd.Location + offset, psd.Rotation);
		}
	}

	public DestroyedPart CreateDestroyedPart(PartRules rules, IntVector2 loc, int rot)
	{
		DestroyedPart destroyedPart = new DestroyedPart(rules, loc, rot);
		AddDestroyedPart(destroyedPart);
		return destroyedPart;
	}

	public void AddDestroyedPart(DestroyedPart part)
	{
		AddPart(part);
	}

	public void RemoveDestroyedPart(DestroyedPart part)
	{
		RemovePart(part);
	}

	public void Clear()
	{
		while (base.Count > 0)
		{
			// Index 0 is read again on each pass because every removal shifts the rest down. The
			// loop ends once the count reaches zero.
			RemoveDestroyedPart(this[0]);
		}
	}
}
