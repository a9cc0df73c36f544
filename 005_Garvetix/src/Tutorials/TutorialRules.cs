/*
 * Holds the full list of tutorial pages read from rules data.
 */
using Halfling.Serialization;

namespace Garvetix.Tutorials
{
    [ReflectiveSerialization(Explicit = true)]
    class TutorialRules
    {
        [Serialize]
        public TutorialPageRules[] TutorialPages;
    }
}
