/*
 * Serialized description of one tutorial page entry; both the image and the text key are optional.
 */
using Halfling.Graphics;
using Halfling.Serialization;
using Garvetix.Localization;

namespace Garvetix.Tutorials
{
    [ReflectiveSerialization(Explicit = true)]
    class TutorialPageEntryRules
    {
        [Serialize(Optional = true)]
        public ISprite Image;

        [Serialize(Optional = true)]
        public KeyString TextKey;
    }
}
