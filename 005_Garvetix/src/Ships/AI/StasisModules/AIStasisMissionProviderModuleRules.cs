/*
 * Rules for the mission-provider stasis module, serialized under "MissionProvider"; they have no
 * settings.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StasisModules
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("MissionProvider")]
    [ReflectivePortableHashing(Explicit = true)]
    class AIStasisMissionProviderModuleRules : AIStasisModuleRules
    {
        public override AIStasisModule CreateModule(AIParameters parameters)
        {
            // The module takes no rules, so every instance made from here is the same.
            return new AIStasisMissionProviderModule();
        }
    }
}
