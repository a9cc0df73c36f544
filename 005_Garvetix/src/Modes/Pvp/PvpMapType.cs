/*
 * Describes a PvP map choice; only Generator is marked for portable hashing, so the name key and
 * default flag can differ without changing the hash.
 */
using Garvetix.Game;
using Garvetix.Generators.Simulation;
using Halfling;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Garvetix.Localization;
using Halfling.Gui.Components.Text;
using Garvetix.Multiplayer;

namespace Garvetix.Modes.Pvp
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal struct PvpMapType
    {
        [Serialize]
        [PortableHash]
        public SimulationGenerator Generator;
        [Serialize]
        public KeyString NameKey;
        [Serialize(Optional = true)]
        public bool IsDefault;
    }
}
