/*
 * Builds, on first use, the read-only list and ID lookup of single-player modes from
 * SPModeConfigGui types carrying an SPGameModeConfigAttribute, ordered by SortOrder; no prototype
 * GUIs are made.
 */
using Halfling;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Garvetix.Modes
{
	internal static class SPModes
	{
		public static ReadOnlyCollection<ModeInfo> ModesInOrder { get; }
		public static ReadOnlyDictionary<string, ModeInfo> ModesByID { get; }

		static SPModes()
		{
			var tmpModesInOrder = new List<ModeInfo>();
			var tmpModesByID = new Dictionary<string, ModeInfo>();

			var gameModes = Util.GetTypesWithAttribute<SPGameModeConfigAttribute>(typeof(SPModeConfigGui));

			foreach (var (type, attr) in gameModes.OrderBy(m => m.Metadata.SortOrder))
			{
				var modeInfo = new ModeInfo()
				{
					Metadata = attr,
					ConfigGuiType = type,
				};
				tmpModesInOrder.Add(modeInfo);
				// A repeated ID makes Add throw, failing the whole static constructor.
				tmpModesByID.Add(attr.ID, modeInfo);
			}

			ModesInOrder = tmpModesInOrder.AsReadOnly();
			ModesByID = new ReadOnlyDictionary<string, ModeInfo>(tmpModesByID);
		}

		public struct ModeInfo
		{
			public SPGameModeConfigAttribute Metadata;
			public Type ConfigGuiType;
		}
	}
}
