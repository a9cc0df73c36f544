using Garvetix.Data;
using Garvetix.Localization;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Missions
{
    [ReflectiveSerialization(Explicit = true)]
    internal class MissionCategory
    {
        [Serialize]
        public ID<MissionCategory> ID;
        [Serialize]
        public KeyString NameKey;

        /// <summary>
        /// The position of this category among the career mode's mission categories.
        /// </summary>
        public float Sort => GameApp.Rules.CareerMode.MissionCategories.IndexOf(this);
    }
}
