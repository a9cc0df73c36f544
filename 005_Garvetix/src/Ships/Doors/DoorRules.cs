/*
 * Describes one kind of ship door as loaded from serialized data: its ID and alternate IDs, cost
 * and build resources, render layers, and open, closed, stencil and blueprint sprites plus a size
 * for each of the two orientations. The private serializer constructor reads the fields and then
 * checks the ID format. Render code asks for the sprites that belong to a layer, or for one sprite
 * by orientation and state. DrawBlueprint draws through the ShipRules field, and the tooltip
 * provider is built once and cached. DoorRulesReferenceSerializer stores a reference to a
 * DoorRules as IDs and resolves it back through ship rules rather than saving the rules' content.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Doors;

/// <summary>
/// Only the members marked PortableHash (ID, OtherIDs, Cost, IsHole, IsBuildable, Resources) enter
/// the portable hash; names, sprites, sizes and effects do not.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class DoorRules
{
    [Serialize]
    public KeyString NameKey;
    [Serialize(Optional = true)]
    public KeyString IconNameKey;

    [Serialize, PortableHash]
    public ID<DoorRules> ID;
    /// <summary>
    /// Optional; GetAllIDs copes with it being null.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public ID<DoorRules>[] OtherIDs;

    [Serialize, PortableHash]
    public int Cost;
    [Serialize(Optional = true), PortableHash]
    public bool IsHole;
    [Serialize]
    public ID<ShipRenderLayerRules> Layer, StencilLayer;
    [Serialize(Optional = true)]
    public KeyString DescriptionKey;
    /// <summary>
    /// Not marked Serialize: the constructor fills it by hand from either of two keys.
    /// </summary>
    public ID<EditorGroupRules>[] EditorGroups;
    [Serialize(Optional = true)]
    public ViKey[] DefaultEditorHotkey;

    [Serialize]
    public ISprite EditorIcon;

    [Serialize]
    public AtlasSprite HorizontalOpenSprite, VerticalOpenSprite, HorizontalClosedSprite, VerticalClosedSprite, HorizontalStencilSprite, VerticalStencilSprite, HorizontalBlueprintSprite, VerticalBlueprintSprite;

    [Serialize]
    public Vector2 HorizontalDoorSize, VerticalDoorSize;
    [Serialize(Optional = true), PortableHash]
    public bool IsBuildable = true;
    /// <summary>The resources building the door takes (and deconstructing it gives back), by type.</summary>
    [Serialize(Optional = true), PortableHash]
    public (ID<ResourceRules> Resource, int Number)[] Resources = Array.Empty<(ID<ResourceRules>, int)>();
    [Serialize(Optional = true)]
    public MultiMediaEffectRules ConstructionFinishedMediaEffects;
    [Serialize(Optional = true)]
    public MultiMediaEffectRules DeconstructionFinishedMediaEffects;

    /// <summary>
    /// Not serialized, so it has to be assigned before DrawBlueprint is called, since that method
    /// reads the blueprint material and textures through it.
    /// </summary>
    public ShipRules ShipRules;

    /// <summary>
    /// Null until the first GetTooltipText call.
    /// </summary>
    private ITextProvider _toolTipText;

    [GenericConstructor]
    private DoorRules(GenericSerialReader reader)
    {
        reader.ReflectiveRead(this, false);
        // The first dot must have at least one character before and after it: "a.b" passes (index
        // 1, length 3), while "ab", ".b" and "ab." all throw.
        var reverseDot = ID.ToString().IndexOf('.');
        if (reverseDot < 1 || reverseDot >= ID.ToString().Length - 1)
            throw new Exception($"Door ID '{ID}' must be in the form of 'author_name.part_name'.");

        // A list under "EditorGroups" wins; otherwise a single "EditorGroup" becomes a one-element
        // array; with neither key the field stays null.
        if (reader.HasValueAt("EditorGroups"))
            EditorGroups = reader.ReadFromPath<ID<EditorGroupRules>[]>("EditorGroups");
        else if (reader.HasValueAt("EditorGroup"))
            EditorGroups = new ID<EditorGroupRules>[] { reader.ReadFromPath<ID<EditorGroupRules>>("EditorGroup") };
    }

    /// <summary>
    /// The main ID comes first, then any alternates in their stored order.
    /// </summary>
    public IEnumerable<ID<DoorRules>> GetAllIDs()
    {
        yield return ID;
        if (OtherIDs != null)
            foreach (var id in OtherIDs)
                yield return id;
    }

    /// <summary>
    /// A layer that is both Layer and StencilLayer gets all six sprites; a layer that is neither
    /// gets none.
    /// </summary>
    public IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
    {
        if (Layer == layerID)
        {
            yield return HorizontalOpenSprite;
            yield return VerticalOpenSprite;
            yield return HorizontalClosedSprite;
            yield return VerticalClosedSprite;
        }
        if (StencilLayer == layerID)
        {
            yield return HorizontalStencilSprite;
            yield return VerticalStencilSprite;
        }
    }

    public IEnumerable<AtlasSprite> GetBlueprintsAtlasSprites()
    {
        yield return HorizontalBlueprintSprite;
        yield return VerticalBlueprintSprite;
    }

    /// <summary>
    /// Only the two known orientations are handled; any other value throws NotSupportedException,
    /// as in the three lookups that follow.
    /// </summary>
    public AtlasSprite GetAtlasSprite(DoorOrientation orientation, bool open)
    {
        return orientation switch
        {
            DoorOrientation.Horizontal => open ? HorizontalOpenSprite : HorizontalClosedSprite,
            DoorOrientation.Vertical => open ? VerticalOpenSprite : VerticalClosedSprite,
            _ => throw new NotSupportedException($"Unknown DoorOrientation '{orientation}'.")
        };
    }

    public AtlasSprite GetBlueprintAtlasSprite(DoorOrientation orientation)
    {
        return orientation switch
        {
            DoorOrientation.Horizontal => HorizontalBlueprintSprite,
            DoorOrientation.Vertical => VerticalBlueprintSprite,
            _ => throw new NotSupportedException($"Unknown DoorOrientation '{orientation}'.")
        };
    }

    public AtlasSprite GetStencilAtlasSprite(DoorOrientation orientation)
    {
        return orientation switch
        {
            DoorOrientation.Horizontal => HorizontalStencilSprite,
            DoorOrientation.Vertical => VerticalStencilSprite,
            _ => throw new NotSupportedException($"Unknown DoorOrientation '{orientation}'.")
        };
    }

    public Vector2 GetDoorSize(DoorOrientation orientation)
    {
        return orientation switch
        {
            DoorOrientation.Horizontal => HorizontalDoorSize,
            DoorOrientation.Vertical => VerticalDoorSize,
            _ => throw new NotSupportedException($"Unknown DoorOrientation '{orientation}'.")
        };
    }

    /// <summary>
    /// Draws the door's blueprint sprite centered on <paramref name="center"/> (moved by the
    /// sprite's offset), turned <paramref name="radians"/> and tinted <paramref name="color"/>,
    /// with the ship's normal blueprint material, or the invalid one when
    /// <paramref name="valid"/> is false.
    /// </summary>
    public void DrawBlueprint(Vector2 center, float radians, DoorOrientation orientation, Color color, bool valid)
    {
        // Reads ShipRules.Blueprints, so ShipRules has to be set first.
        var atlasSprite = GetBlueprintAtlasSprite(orientation);
        Rect rect = Rect.CenteredOn(center + atlasSprite.Offset, atlasSprite.Size);
        var quad = new AtlasQuad(rect, radians, 1f, (float)atlasSprite.GetAnimationStartTime(null), atlasSprite, 0);
        quad.MultiplyColor(color);
        App.Graphics.SetToMaterial(valid ? ShipRules.Blueprints.Material : ShipRules.Blueprints.InvalidMaterial);
        // The texture is the atlas page of the sprite's sub-layer.
        App.Graphics.Texture = ShipRules.Blueprints.AtlasTextures[atlasSprite.SubLayerIndex];
        App.Graphics.Draw(ref quad);
    }

    /// <summary>
    /// The provider is created on the first call and the same instance is returned afterwards.
    /// </summary>
    public ITextProvider GetTooltipText()
    {
        return _toolTipText ??= new ReloadableFuncString(() =>
        {
            // The pooled builder goes back to the pool at the end of the using block, so ToString
            // is taken inside it.
            using (TempStringBuilder.Alloc(out var tempStringBuilder))
            {
                // Only the name is escaped for XML; the description is appended as it stands.
                tempStringBuilder.AppendLine($"<b>{StringTools.EscapeForXml(NameKey.Text)}</b>");
                tempStringBuilder.Append($"{Cost.ToXmlMoneyString()}");

                // A missing description key and an empty description text both leave the section
                // out.
                if (!string.IsNullOrEmpty(DescriptionKey?.Text))
                    tempStringBuilder.Append($"\n\n{DescriptionKey.Text}");

                var hotkey = Input.Inputs.GetDoorHotkey(this);
                // The primary binding is preferred; with neither binding set, no hotkey line is
                // added.
                var hotkeyInfo = hotkey.Primary ?? hotkey.Secondary;
                if (hotkeyInfo != null)
                    tempStringBuilder.Append("\n\n").Append(Strings.FormatText("BuildBox/PartHotkeyFmt", hotkeyInfo));

                return tempStringBuilder.ToString();
            }
        });
    }
}

/// <summary>
/// Writes a DoorRules as a reference to it and on reading looks the same rules up again, so both
/// ends have to be built with the same _shipRules (null or not) to agree on the layout.
/// </summary>
internal class DoorRulesReferenceSerializer : IGenericSerializer, IGenericDeserializer
{
    private readonly ShipRules _shipRules;

    public DoorRulesReferenceSerializer(ShipRules shipRules)
    {
        _shipRules = shipRules;
    }

    /// <summary>
    /// An exact type match, so subclasses are not handled here.
    /// </summary>
    public bool CanWrite(Type type) => type == typeof(DoorRules);

    public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
    {
        var rules = (DoorRules)obj;

        // With no ship rules in hand, the owning ship rules' ID is written as well so that Read
        // can find them; with ship rules in hand, only the door ID is written.
        if (_shipRules == null)
        {
            writer.WriteToPath("ShipRules", rules.ShipRules.ID);
            writer.WriteToPath("DoorRules", rules.ID);
        }
        else
            writer.Write(rules.ID);
    }

    public bool CanRead(Type type) => type == typeof(DoorRules);

    public object Read(GenericSerialReader reader, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
    {
        // Looks the ship rules up by ID in the game's rules and then the door in that ship's
        // DoorsByID.
        if (_shipRules == null)
        {
            var shipRulesID = reader.ReadFromPath<ID<ShipRules>>("ShipRules");
            var doorRulesID = reader.ReadFromPath<ID<DoorRules>>("DoorRules");
            var shipRules = GameApp.Rules.GetShipRules(shipRulesID);
            return shipRules.DoorsByID[doorRulesID];
        }

        // Resolves the ID in the ship rules given to the constructor.
        var ID = reader.Read<ID<DoorRules>>();
        return _shipRules.DoorsByID[ID];
    }
}
