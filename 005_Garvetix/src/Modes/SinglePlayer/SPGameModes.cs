namespace Garvetix.Modes.SinglePlayer {
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using JetBrains.Annotations;

	/// <summary>Metadata that exists in variables to make the game do things, but that don't really exist themselves.</summary>
	internal static class SPGameModes {
		/// <summary>A neat structure to hold all the information that a Gui needs to configure and create a game mode.</summary>
		public struct ModeInfo {
			public SPGameModeConfigAttribute Metadata;
			public Type ConfigGuiType;
		}

		/// <summary>A list, in order, of all game modes</summary>
		public static ReadOnlyCollection<ModeInfo> ModesInOrder { get; }
		/// <summary>A dictionary, indexed by the <see cref="SPGameModeConfigAttribute.ID"/>s, of all game modes</summary>
		public static ReadOnlyDictionary<string, ModeInfo> ModesByID { get; }
		/// <summary>Loads all modes up at startup to make sure they're all okay and our displays aren't buggy</summary>
		static SPGameModes() {
			var inOrder = new List<ModeInfo>();
			var byId = new Dictionary<string, ModeInfo>();
			//Get all configuration types and look out for them to contain certain attributes
			IEnumerable<(Type Type, SPGameModeConfigAttribute Metadata)> inUnsortedOrder = Halfling.Util.GetTypesWithAttribute<SPGameModeConfigAttribute>(typeof(SPGameModeConfigGui));
			//Sort them by their SortOrder attribute value
			foreach ((Type type, SPGameModeConfigAttribute meta) in inUnsortedOrder.OrderBy(m => m.Metadata.SortOrder)) {
				// The list and the dictionary hold copies of the same struct, so both views always
				// agree.
				var info = new ModeInfo {Metadata = meta, ConfigGuiType = type};
				inOrder.Add(info);
				// Dictionary.Add throws on a duplicate ID, so two modes sharing an ID fail the
				// static constructor and make the whole class unusable.
				byId.Add(meta.ID, info);
			}
			ModesInOrder = inOrder.AsReadOnly();
			ModesByID    = new ReadOnlyDictionary<string, ModeInfo>(byId);
		}
	}


	/// <summary>Metadata that explains how the Single Player menu should integrate your mode</summary>
	[AttributeUsage(AttributeTargets.Class)]
	[MeansImplicitUse]
	internal class SPGameModeConfigAttribute : Attribute {
		public string                ID          { get; }
		public Localization.KeyString NameKey     { get; }
		/// <summary>
		/// Settable so it can be given as a named argument in the attribute usage; it defaults to 0
		/// when left out.
		/// </summary>
		public int                   SortOrder   { get; set; }

		public SPGameModeConfigAttribute(string id, string nameKey) {
			ID       = id;
			NameKey  = new Localization.KeyString(nameKey);
		}
	}
}
