/*
 * Describes one kind of door as serialized data: its IDs, cost, refund fraction, layer names,
 * sprites, sizes and effects, with only the fields tagged PortableHash feeding the portable hash.
 * Paired horizontal and vertical values are picked by DoorOrientation, and any other orientation
 * value throws NotSupportedException. GetAtlasSprites hands sprites out by atlas layer name.
 * DrawBlueprint takes materials and textures from the ShipRules field, so that field must be
 * assigned first. GetTooltipText builds a single text provider on its first call and returns that
 * same provider afterwards.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation.MediaEffects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Halfling.Graphics;
using Garvetix.Input;
using Garvetix.Ships;
using static Halfling.App;
using Halfling.Input;
using Halfling.Pooling;
using Garvetix.Ships.Blueprints;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Doors
{
  [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
  class DoorRules
  {
    [Serialize]
    public KeyString NameKey;

    [Serialize(Optional = true)]
    public KeyString IconNameKey;

    /// <summary>
    /// Primary ID, yielded first by GetAllIDs. DoorsManager also uses it as the key when it saves
    /// discount counts and looks it up again in Ship.Rules.DoorsByID when it loads them.
    /// </summary>
    [Serialize]
    [PortableHash]
    public string IDString;

    /// <summary>
    /// Optional extra IDs for the same rules. This may be null, and GetAllIDs then yields only
    /// IDString.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public string[] OtherIDs;

    [Serialize]
    [PortableHash]
    public int Cost;

    [Serialize(Optional=true)]
    [PortableHash]
    public bool IsBuildable = true;

    /// <summary>
    /// When a door with these rules is destroyed, DoorsManager.RemoveDoor does not replace a hole
    /// door with a destroyed door.
    /// </summary>
    [Serialize(Optional=true)]
    [PortableHash]
    public bool IsHole = false;

    /// <summary>
    /// Share of Cost returned on sale, applied in SaleRefund.
    /// </summary>
    [Serialize]
    [PortableHash]
    public float FractionalSaleRefund;

    /// <summary>
    /// Atlas layer that holds the four open and closed sprites. If StencilLayer has the same name,
    /// GetAtlasSprites yields all six sprites for that layer.
    /// </summary>
    [Serialize]
    public string Layer;
    [Serialize]
    public string StencilLayer;

    [Serialize(Optional = true)]
    public KeyString DescriptionKey;

    [Serialize(Optional=true)]
    public string EditorGroup;

    [Serialize(Optional=true)]
    public ViKey[] DefaultEditorHotkey;

    [Serialize]
    public ISprite EditorIcon;

    [Serialize]
    public AtlasSprite HorizontalOpenSprite, VerticalOpenSprite,
      HorizontalClosedSprite, VerticalClosedSprite, HorizontalStencilSprite, VerticalStencilSprite,
      HorizontalBlueprintSprite, VerticalBlueprintSprite;

    [Serialize]
    public Vector2D HorizontalDoorSize, VerticalDoorSize;

    [Serialize(Optional = true)]
    public MultiMediaEffectRules OpenMediaEffects, CloseMediaEffects;

    public int SaleRefund
    {
      // The cast truncates toward zero. For example, Cost 150 with fraction 0.33 gives 49.5, which
      // becomes 49.
      get { return (int)(Cost * FractionalSaleRefund); }
    }

    /// <summary>
    /// This field is not serialized, so it is set elsewhere. DrawBlueprint dereferences it to reach
    /// the blueprint materials and atlas textures.
    /// </summary>
    public ShipRules ShipRules;

    /// <summary>
    /// Cache filled on the first GetTooltipText call.
    /// </summary>
    ITextProvider _toolTipText;

    /// <summary>
    /// Runs lazily. IDString is yielded even when it is null, and the OtherIDs follow in array
    /// order.
    /// </summary>
    public IEnumerable<string> GetAllIDs()
    {
      yield return IDString;
      if (this.OtherIDs != null)
      {
        foreach (var id in this.OtherIDs)
          yield return id;
      }
    }

    /// <summary>
    /// The two checks are independent. A layer name that matches neither check yields nothing.
    /// </summary>
    public IEnumerable<AtlasSprite> GetAtlasSprites(string layerName)
    {
      if (Layer == layerName)
      {
        yield return HorizontalOpenSprite;
        yield return VerticalOpenSprite;
        yield return HorizontalClosedSprite;
        yield return VerticalClosedSprite;
      }
      if (StencilLayer == layerName)
      {
        yield return HorizontalStencilSprite;
        yield return VerticalStencilSprite;
      }
    }

    /// <summary>
    /// Unlike GetAtlasSprites, the blueprint sprites are not filtered by layer.
    /// </summary>
    public IEnumerable<AtlasSprite> GetBlueprintsAtlasSprites()
    {
      yield return HorizontalBlueprintSprite;
      yield return VerticalBlueprintSprite;
    }

    public AtlasSprite GetAtlasSprite(DoorOrientation orientation, bool open)
    {
      switch (orientation)
      {
        case DoorOrientation.Horizontal:
          return open ? HorizontalOpenSprite : HorizontalClosedSprite;
        case DoorOrientation.Vertical:
          return open ? VerticalOpenSprite : VerticalClosedSprite;
        default:
          throw new NotSupportedException(string.Format("Unknown DoorOrientation '{0}'.", orientation));
      }
    }

    public AtlasSprite GetBlueprintAtlasSprite(DoorOrientation orientation)
    {
      switch (orientation)
      {
        case DoorOrientation.Horizontal:
          return HorizontalBlueprintSprite;
        case DoorOrientation.Vertical:
          return VerticalBlueprintSprite;
        default:
          throw new NotSupportedException(string.Format("Unknown DoorOrientation '{0}'.", orientation));
      }
    }

    public AtlasSprite GetStencilAtlasSprite(DoorOrientation orientation)
    {
      switch (orientation)
      {
        case DoorOrientation.Horizontal:
          return HorizontalStencilSprite;
        case DoorOrientation.Vertical:
          return VerticalStencilSprite;
        default:
          throw new NotSupportedException(string.Format("Unknown DoorOrientation '{0}'.", orientation));
      }
    }

    public Vector2D GetDoorSize(DoorOrientation orientation)
    {
      switch (orientation)
      {
        case DoorOrientation.Horizontal:
          return HorizontalDoorSize;
        case DoorOrientation.Vertical:
          return VerticalDoorSize;
        default:
          throw new NotSupportedException(string.Format("Unknown DoorOrientation '{0}'.", orientation));
      }
    }

    /// <summary>
    /// Draws one quad of the blueprint sprite's size, centred on center shifted by the sprite's own
    /// offset and rotated by radians. The quad is tinted by color and drawn with the valid or
    /// invalid blueprint material. The texture comes from the blueprint atlas page given by the
    /// sprite's SubLayerIndex.
    /// </summary>
    public void DrawBlueprint(Vector2D center, float radians, DoorOrientation orientation, Color color, bool valid)
    {
      var atlasSprite = GetBlueprintAtlasSprite(orientation);
      Rect rect = Rect.CenteredOn(center + atlasSprite.Offset, atlasSprite.Size);
      var query = new AtlasQuad(rect, radians, 1f, (float)atlasSprite.GetAnimationStartTime(null), atlasSprite, 0);
      query.MultiplyColor(color);
      App.Graphics.SetToMaterial(valid ? this.ShipRules.Blueprints.Material : this.ShipRules.Blueprints.InvalidMaterial);
      App.Graphics.Texture = this.ShipRules.Blueprints.AtlasTextures[atlasSprite.SubLayerIndex];
      App.Graphics.Draw<AtlasQuad>(ref query);
    }

    public ITextProvider GetTooltipText()
    {
      // The lambda captures this and reads the name, cost, description and hotkey each time it
      // runs, not at the moment it is cached.
      if (_toolTipText == null)
      {
        _toolTipText = new ReloadableFuncString(() =>
        {
          // The pooled builder is released when the using block ends, so the string is taken
          // before that point.
          using (var tempSb = TempStringBuilder.Alloc())
          {
            StringBuilder sb = (StringBuilder)tempSb;
            // The name is XML-escaped, but the description text further down is appended as it
            // stands.
            sb.AppendLine(string.Format("<b>{0}</b>", NameKey.Text.EscapeForXml()));
            sb.Append(string.Format("{0}", Cost.ToXmlMoneyString()));
            if (!string.IsNullOrEmpty(DescriptionKey?.Text))
              sb.Append(string.Format("\n\n{0}", DescriptionKey.Text));

            var customInput = Inputs.GetDoorHotkey(this);
            // The primary binding is preferred, with the secondary as fallback. If neither is set,
            // the hotkey line is omitted.
            var customInputInfo = customInput.Primary ?? customInput.Secondary;
            if (customInputInfo != null)
              sb.Append(string.Format("\n\n{0}", Strings.FormatText("BuildBox/PartHotkeyFmt", customInputInfo)));
            return sb.ToString();
          }
        });
      }
      return _toolTipText;
    }
  }
}
