using System;
using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships.Blueprints
{
	partial struct PartSaveData
	{
		/// <summary>
		/// The save data of a placed part: its kind's ID, location and rotation.
		/// </summary>
		public PartSaveData(CommonBasePart part)
			: this((part ?? throw new ArgumentNullException(nameof(part))).Rules.ID, part.Location, part.Rotation)
		{
		}

		public PartSaveData(PartInfo info)
			: this(info.Rules.ID, info.Location, info.Rotation)
		{
		}

		/// <summary>
		/// The ship cells the part covers; its kind is looked up in <paramref name="shipRules"/>.
		/// </summary>
		public static IntRect GetPartRect(ShipRules shipRules, PartSaveData psd)
		{
			if (shipRules is null)
				throw new ArgumentNullException(nameof(shipRules));
			return shipRules.PartsByID[psd.ID].GetRect(psd.Location, psd.Rotation);
		}
	}
}
