/*
 * At type initialization, builds a registry of multiplayer game modes by scanning for config GUI
 * types that carry MPGameModeConfigAttribute. Each type found is instantiated as a prototype
 * against a shared placeholder game info. The results are exposed both as a list sorted by
 * SortOrder and as a lookup keyed by the attribute's ID.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Graphics;
using JetBrains.Annotations;

namespace Garvetix.Modes.MultiPlayer
{
    internal static class MPGameModes
    {
        public static ReadOnlyCollection<ModeInfo> ModesInOrder { get; }
        public static ReadOnlyDictionary<string, ModeInfo> ModesByID { get; }


        public struct ModeInfo
        {
            public MPGameModeConfigAttribute Metadata;
            public Type ConfigGuiType;
            public MPGameModeConfigGui ConfigGuiPrototype;
        }


        static MPGameModes()
        {
            var list = new List<ModeInfo>();
            var dict = new Dictionary<string, ModeInfo>();

            // OrderBy is a stable sort, so types with equal SortOrder keep the order in which the
            // scan returned them.
            foreach (var (type, attributes) in Halfling.Util.GetTypesWithAttribute<MPGameModeConfigAttribute>(
                typeof(MPGameModeConfigGui)).OrderBy(t => t.Item2.SortOrder))
            {
                var info = new ModeInfo
                {
                    Metadata = attributes,
                    ConfigGuiType = type,
                    ConfigGuiPrototype = (MPGameModeConfigGui)Activator.CreateInstance(type, PrototypeGameInfo.Instance)
                };
                list.Add(info);
                // Dictionary.Add throws on a repeated ID, so two modes that share an ID also abort
                // initialization.
                dict.Add(attributes.ID, info);
            }

            ModesInOrder = list.AsReadOnly();
            ModesByID = new ReadOnlyDictionary<string, ModeInfo>(dict);
        }


        /// <summary>
        /// Placeholder game info for prototypes. It reports that it is not the host and is a
        /// prototype, and it throws on every member that would need a real session: the RPC
        /// manager, the local player and the player list.
        /// </summary>
        private class PrototypeGameInfo : MPGameModeConfigGui.IGameInfo
        {
            private PrototypeGameInfo()
            {}

            public static readonly PrototypeGameInfo Instance = new PrototypeGameInfo();

            public bool IsHost => false;
            public bool IsPrototype => true;
            public Halfling.Network.Rpc.RpcManager RpcManager =>
                throw new NotSupportedException();
            public MPGameModeConfigGui.IPlayerInfo LocalPlayer =>
                throw new NotSupportedException();

            public IEnumerable<MPGameModeConfigGui.IPlayerInfo> Players =>
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Attribute to be applied to <see cref="MPGameModeConfigGui"/> implementations.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    [MeansImplicitUse]
    internal class MPGameModeConfigAttribute : Attribute
    {
        public string ID { get; }
        public KeyString NameKey { get; }
        public KeyString DescriptionKey { get; }

        /// <summary>
        /// Lower values indicate earlier in the list.
        /// </summary>
        public int SortOrder { get; set; }


        public MPGameModeConfigAttribute(string id, string nameKey, string descriptionKey)
        {
            ID = id;
            NameKey = new KeyString(nameKey);
            DescriptionKey = new KeyString(descriptionKey);
        }
    }
}
