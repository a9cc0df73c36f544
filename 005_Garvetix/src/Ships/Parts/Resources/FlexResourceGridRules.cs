/*
 * Defines the serialized rules for a part component that stores stackable resources over a
 * rectangle of grid cells. When the rules are read, the constructor builds one priority key per
 * stackable resource, using the part's own key or an override. If no override part is set, it
 * registers a priority entry on the part rules for each new key. It also merges the rectangle's
 * cells into the part's shared set of flex grid cells. CreateComponent builds the runtime grid
 * from these rules, and GetAtlasSprites yields stack sprites only for the configured layer.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Roles;
using Halfling.Collections;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Gui;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Resources
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("FlexResourceGrid")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class FlexResourceGridRules : OperationalPartComponentRules
    {
        [Serialize]
        [PortableHash]
        public IntRect GridRect;
        [Serialize(Optional = true)]
        [PortableHash]
        public bool IsDrainable = false;
        [Serialize]
        public ID<ShipRenderLayerRules> Layer;
        [Serialize(Optional = true)]
        [PortableHash]
        public Borders SpriteInset;
        [Serialize(Optional = true)]
        public bool RandomSpriteRotation;
        [Serialize(Optional = true)]
        [PortableHash]
        public ID<PartRules>? OverridePriorityPart;
        [Serialize(Optional = true)]
        [PortableHash]
        public ID<PartComponentRules>? OverridePriorityKey;
        [Serialize(Optional = true)]
        public KeyString? OverridePriorityName;
        [Serialize(Optional = true)]
        [PortableHash]
        public bool AllowExternalPickupAndDelivery;

        /// <summary>
        /// Filled only by the constructor, with one entry per stackable resource; Add throws if a
        /// resource ID appears twice.
        /// </summary>
        public readonly Dictionary<ID<ResourceRules>, PriorityKey> PriorityKeys = new();
        public override bool CanBeCrewSourceTarget => true;
        public override IEnumerable<ID<ResourceRules>> CanBeResourceSupplierForTypes
        {
            get
            {
                yield return ResourceRules.Stackable;
            }
        }

        public override IEnumerable<ID<ResourceRules>> CanBeResourceSupplierTargetForTypes
        {
            get
            {
                yield return ResourceRules.Stackable;
            }
        }

        [GenericConstructor]
        public FlexResourceGridRules(GenericSerialReader reader)
        {
            // This must run first, because the override fields it fills decide every priority key
            // built below.
            reader.ReflectiveRead(this);
            foreach (var resource in GameApp.Rules.Resources)
            {
                if (resource.IsStackable)
                {
                    // With no overrides, a resource gets the key (this part's ID, the resource's
                    // FlexGridPriorityKey).
                    var pk = new PriorityKey(OverridePriorityPart ?? PartRules.ID,
                        OverridePriorityKey ?? resource.FlexGridPriorityKey);
                    PriorityKeys.Add(resource.ID, pk);
                    // An entry is added only when the key belongs to this part and no entry has
                    // that key yet. Stackable resources that share a key, or all of them when
                    // OverridePriorityKey is set, therefore produce a single entry named after the
                    // first one.
                    if (!OverridePriorityPart.HasValue
                        && PartRules.PriorityInfos.All(pi => pi.Key != pk))
                    {
                        // The shown name is OverridePriorityName when set, otherwise a fetch-job
                        // name formatted from the resource's name key.
                        PartRules.PriorityInfos.Add(new PriorityInfo(pk,
                            (Halfling.Gui.Components.Text.ITextProvider)OverridePriorityName ?? 
                            Strings.KeyStringFmt("JobNames/ResourceFetchFmt", resource.NameKey),
                            resource.FlexGridDefaultPriority));
                    }
                }
            }

            // The cell set belongs to the part rules held by the current serial operation. It is
            // created on first use so that several grids on one part add to the same set, and the
            // HashSet stores overlapping cells once.
            var currentPartRules = SerialState.CurrentOperation.GetCustomObject<PartRules>();
            if (currentPartRules.FlexResourceGridCells == null)
            {
                currentPartRules.FlexResourceGridCells = new HashSet<IntVector2>();
            }
            currentPartRules.FlexResourceGridCells.AddRange(GridRect);
        }

        public override PartComponent CreateComponent() => new FlexResourceGrid(this);

        public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
        {
            // Any other layer ID yields nothing; on a match, only stackable resources that have
            // StackSprites contribute.
            if (layerID == this.Layer)
            {
                foreach (var resource in GameApp.Rules.Resources)
                {
                    if (resource.IsStackable && resource.StackSprites != null)
                    {
                        foreach (AtlasSprite sprite in resource.StackSprites)
                        {
                            yield return sprite;
                        }
                    }
                }
            }
        }
    }
}
