/*
 * Converts materials and sprites to and from object text nodes. Read turns a group node into a new
 * Sprite or Material, or turns a bare node into a texture. Write fills a group, adding a value
 * only where it differs from what Read would produce without it, or where the group already holds
 * that key so the old entry is replaced. Both sides share the same defaults: AlphaBlend, white
 * vertex color, the texture's full UV rect and size, and a color that depends on whether the group
 * is empty.
 */
using Halfling.Geometry;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using System;
using System.Reflection;

namespace Halfling.Graphics
{
    /// <summary>
    /// Writes and reads materials and sprites in object text as a group of their values:
    /// <c>Shader</c>, the shader's constants by name, <c>Texture</c>, <c>TargetBlendMode</c> and
    /// <c>Color</c>, as in <c>Icon { Texture = "images/icon.png" }</c>. A value declared as the
    /// interface is read as a <see cref="Material"/> or a <see cref="Sprite"/>; a sprite shows the
    /// whole of its texture at its size.
    /// </summary>
    [DefaultSerializer]
    public class MaterialInterfaceSerializer : IObjectTextSerializer, IObjectTextDeserializer
    {
        public virtual bool CanWrite(Type type)
        {
            return type == typeof(IMaterial) || type == typeof(ISprite) || type == typeof(Material) || type == typeof(Sprite);
        }

        public virtual bool CanRead(Type type)
        {
            return type == typeof(IMaterial) || type == typeof(ISprite) || type == typeof(Material) || type == typeof(Sprite);
        }

        /// <summary>
        /// A texture given alone (its path) for a material or sprite is read as the texture itself,
        /// which is both.
        /// </summary>
        public virtual object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker progressTracker, MemberInfo member)
        {
            if (node is not OTGroupNode group)
            {
                var texture = s.Read<Texture>(node);
                // A Material built from a bare texture has no shader and a white color.
                return type == typeof(Material) ? new Material(null, texture, Color.White)
                    : type == typeof(Sprite) ? new Sprite(texture)
                    : texture;
            }

            // ISprite and Sprite become a Sprite. IMaterial and Material become a plain Material.
            var material = type == typeof(ISprite) || type == typeof(Sprite) ? new Sprite() : new Material();
            if (group.Contains("Shader"))
            {
                material.Shader = s.Read<Shader>(group["Shader"]);
                // Stays null unless the group names at least one of the shader's constants, so a
                // material without constant values keeps ShaderConstants null.
                ShaderConstantCollection constants = null;
                foreach (var constant in material.Shader.Constants)
                {
                    // Each constant's key is derived from its ID and type. Its value is read as
                    // the constant's SystemType.
                    var name = constant.ID.GetConstantName(constant.Type);
                    if (group.Contains(name))
                        (constants ??= new ShaderConstantCollection()).Add(constant.ID, constant.Type, s.Read(group[name], constant.SystemType));
                }
                material.ShaderConstants = constants;
            }

            if (group.Contains("Texture"))
            {
                var texture = s.Read<Texture>(group["Texture"]);
                // Sprite values are copied from the texture first, so any UVRect, VertexColor or
                // Size read below replaces them.
                if (material is Sprite sprite)
                    sprite.CopySpriteFrom(texture);
                else
                    material.Texture = texture;
            }

            if (material is Sprite readSprite)
            {
                if (group.Contains("UVRect")) readSprite.UVRect = s.Read<Rect>(group["UVRect"]);
                if (group.Contains("VertexColor")) readSprite.VertexColor = s.Read<Color>(group["VertexColor"]);
                if (group.Contains("Size")) readSprite.Size = s.Read<Vector2>(group["Size"]);
            }

            // AlphaBlend is also the value that Write leaves out.
            material.TargetBlendMode = group.Contains("TargetBlendMode") ? s.Read<TargetBlendMode>(group["TargetBlendMode"]) : TargetBlendMode.AlphaBlend;
            // The default is decided by the group as read. For example, Icon { Texture = ... } has
            // one entry and gets white, while an empty group gets Color.Zero.
            material.Color = group.Contains("Color") ? s.Read<Color>(group["Color"]) : GetDefaultColor(group);
            return material;
        }
        public virtual void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
        {
            // A non-group node is replaced by a group so that values can be written under it.
            if (node is not OTGroupNode group)
                group = OTGroupNode.Replace(node);

            var material = (IMaterial)obj;

            if(material.Shader != null)
            {
                s.WriteToPath(group, "Shader", material.Shader);

                if(material.ShaderConstants != null)
                {
                    foreach(var ((constantID, constantType), value) in material.ShaderConstants)
                    {
                        // Only constants the current shader defines are written. Other entries in
                        // the collection are skipped.
                        if(material.Shader.DefinesConstant(constantID, constantType))
                            s.WriteToPath(group, constantID.GetConstantName(constantType), value);
                    }
                }
            }
            else if(group.Contains("Shader"))
            {
                // The Shader key is removed when the material has no shader. Keys for its
                // constants are left as they are.
                group["Shader"].Parent.LocalChildren.Remove("Shader");
            }

            // An existing Texture key is rewritten even when the texture is null, so the old path
            // does not remain.
            if (material.Texture != null || group.Contains("Texture"))
                s.WriteToPath(group, "Texture", material.Texture, typeof(Texture), WriteFlags.None);

            if (material.TargetBlendMode != TargetBlendMode.AlphaBlend || group.Contains("TargetBlendMode"))
                s.WriteToPath(group, "TargetBlendMode", material.TargetBlendMode);

            // A sprite's values are written where they differ from the whole texture at its size,
            // which is what reading gives without them.
            if (material is ISprite sprite)
            {
                var texture = material.Texture;
                // Without a texture, Read would leave the default UV rect and a zero size, so
                // these are the values compared against.
                var uvRect = texture?.SourceUVRect ?? Quad.DefaultUVRect;
                var size = texture != null ? new Vector2(texture.SourceSize.X, texture.SourceSize.Y) : Vector2.Zero;
                if (sprite.UVRect != uvRect || group.Contains("UVRect"))
                    s.WriteToPath(group, "UVRect", sprite.UVRect);
                if (sprite.VertexColor != Color.White || group.Contains("VertexColor"))
                    s.WriteToPath(group, "VertexColor", sprite.VertexColor);
                if (sprite.Size != size || group.Contains("Size"))
                    s.WriteToPath(group, "Size", sprite.Size);
            }

            // Checked last, against the group as filled by the writes above. A material with a
            // texture has a non-empty group, so white is the default and is skipped. A material
            // with nothing written leaves the group empty, so Color.Zero is skipped, just as Read
            // would give.
            if(!material.Color.Equals(GetDefaultColor(group)) || group.Contains("Color"))
                s.WriteToPath(group, "Color", material.Color);
        }

        private static Color GetDefaultColor(OTGroupNode group)
        {
            // An empty group means Color.Zero. Any entry means white.
            return group.Count != 0 ? Color.White : Color.Zero;
        }
    }
}
