//Represents a sprite on a blueprint part, to be used for adding graphical design info like extra details or directional wedges to angled parts.

using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Repairs;
using Garvetix.Ships.Repairs.Graphics;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.PortableHashing;
using System.Collections.Generic;

namespace Garvetix.Ships.Blueprints.Graphics
{
    [SerialDerivedType(TypeName = "BlueprintSprite")]
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class BlueprintPartSpriteRules : PartComponentRules
    {
        //The sprite under this rules object.
        [Serialize(Alias = "")]
        public AtlasSprite AtlasSprite;
        /// <summary>
        /// When set, the sprite is shown only while the part's UI toggle with this ID is in this
        /// mode; when null it always shows.
        /// </summary>
        [Serialize(Optional = true)]
        public UIToggleModePair? ShowOnlyInToggleMode;

        public override BlueprintPartComponent CreateBlueprintComponent()
        {
            return new BlueprintPartSprite(this);
        }

        public override DestroyedPartComponent CreateDestroyedComponent()
        {
            return new RedprintPartSprite(this);
        }

        public override IEnumerable<AtlasSprite> GetBlueprintAtlasSprites()
        {
            yield return AtlasSprite;
        }
    }
}
