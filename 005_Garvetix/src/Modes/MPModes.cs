/*
 * Builds, on first use, the read-only list and ID lookup of multiplayer modes from the
 * MPModeConfigGui types that Util.GetTypesWithAttribute reports with an MPGameModeConfigAttribute,
 * each with a prototype config GUI.
 */
using Halfling;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Garvetix.Modes
{
	internal static class MPModes
	{
		public static ReadOnlyCollection<ModeInfo> ModesInOrder { get; }
		public static ReadOnlyDictionary<string, ModeInfo> ModesByID { get; }

		static MPModes()
		{
			var tmpModesInOrder = new List<ModeInfo>();
			var tmpModesByID = new Dictionary<string, ModeInfo>();

			var gameModes = Util.GetTypesWithAttribute<MPGameModeConfigAttribute>(typeof(MPModeConfigGui));

			// OrderBy is stable, so modes with equal SortOrder (default 0) keep the order the scan
			// returned.
			foreach (var (type, attr) in gameModes.OrderBy(m => m.Metadata.SortOrder))
			{
				// Needs a public constructor taking an IGameInfo; without one this throws, failing
				// the static constructor.
				var modeInfo = new ModeInfo()
				{
					Metadata = attr,
					ConfigGuiType = type,
					ConfigGuiPrototype = (MPModeConfigGui)Activator.CreateInstance(type, PrototypeGameInfo.Instance)
				};
				tmpModesInOrder.Add(modeInfo);
				// Add throws on a repeated ID, so two modes sharing one stop MPModes from
				// initializing.
				tmpModesByID.Add(attr.ID, modeInfo);
			}

			ModesInOrder = tmpModesInOrder.AsReadOnly();
			ModesByID = new ReadOnlyDictionary<string, ModeInfo>(tmpModesByID);
		}

		/// <summary>
		/// The game a prototype is built against: it is not the host and is a prototype, and the
		/// RPC and player members throw NotSupportedException, so config GUI constructors must not
		/// read them.
		/// </summary>
		private class PrototypeGameInfo : MPModeConfigGui.IGameInfo
		{
			public static readonly PrototypeGameInfo Instance = new PrototypeGameInfo();

			private PrototypeGameInfo() { }

			public bool IsHost => false;
			public bool IsPrototype => true;
			public Halfling.Network.Rpc.RpcManager RpcManager => throw new NotSupportedException();
			public MPModeConfigGui.IPlayerInfo LocalPlayer => throw new NotSupportedException();
			public IEnumerable<MPModeConfigGui.IPlayerInfo> Players => throw new NotSupportedException();
			// A prototype has no players, so none ever join or leave.
			public event EventHandler<MPModeConfigGui.PlayerEventArgs> PlayerAdded { add { } remove { } }
			public event EventHandler<MPModeConfigGui.PlayerEventArgs> PlayerRemoved { add { } remove { } }
		}

		/// <summary>
		/// Its fields are references, so every copy shares one attribute and prototype GUI.
		/// </summary>
		public struct ModeInfo
		{
			public MPGameModeConfigAttribute Metadata;
			public Type ConfigGuiType;
			public MPModeConfigGui ConfigGuiPrototype;
		}
	}
}
