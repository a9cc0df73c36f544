/*
 * Draws a ring or arc as a strip of quads whose vertices are cached in a graphics array and
 * rebuilt only when needed. Setters that change vertex data set _needsRecomputeQuads only when the
 * new value differs, and DrawQuads calls RecomputeQuads before drawing whenever that flag is set.
 * Vertices sit at radius 1 (inner) and 2 (outer), while the real InnerRadius and Thickness are
 * sent as shader floats on every draw, so changing them never triggers a rebuild. The CopyFrom
 * overloads chain from CircleRenderer to ISprite to IMaterial. The object-text writer emits only
 * non-default or already-present keys, and the reader applies keys in a fixed order so that later
 * keys override earlier ones.
 */
using System;
using Halfling.Geometry;

namespace Halfling.Graphics
{
    /// <summary>
    /// Renders a circle or ring as a set of quads.
    /// Supports polar color gradients and arcs.
    /// </summary>
    [Serialization.SerializeContent(Explicit = true)]
    public partial class CircleRenderer : IDisposable, ISprite,
        Serialization.Base.IBaseSerializable<Serialization.ObjectText.ObjectTextSerializer, ObjectText.IOTNode>,
        Serialization.Base.IBaseContentDeserializable<Serialization.ObjectText.ObjectTextSerializer, ObjectText.IOTNode>
    {
        /// <summary>
        /// The shader to use when rendering.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public Shader Shader { get; set; }

        /// <summary>
        /// The shader constants to use when rendering.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public ShaderConstantCollection ShaderConstants { get; set; }
        
        /// <summary>
        /// The texture to use when rendering.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public Texture Texture { get; set; }

        /// <summary>
        /// The color to multiply with this <see cref="CircleRenderer"/>.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public Color Color { get; set; }

        /// <summary>
        /// Rendering blend state to use when rendering <see cref="CircleRenderer"/>s.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public TargetBlendMode TargetBlendMode { get; set; }

        /// <summary>
        /// The color multiplied in with the fragment color of every vertex.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public Color VertexColor
        {
            // Reading this on a gradient throws, so callers have to compare InnerVertexColor and
            // OuterVertexColor first, as WriteTo does before it falls back to VertexColor.
            get
            {
                Color ret = InnerVertexColor;
                if (!OuterVertexColor.Equals(ret))
                    throw new InvalidOperationException("InnerVertexColor is not the same as OuterVertexColor.");
                return ret;
            }

            // Assigns both colours through their own setters, and each of them flags a rebuild
            // only if its value actually changed.
            set
            {
                InnerVertexColor = value;
                OuterVertexColor = value;
            }
        }

        /// <summary>
        /// The color multiplied in with the fragment color of each inner vertex.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public Color InnerVertexColor
        {
            get => p_innerVertexColor;
            set
            {
                // The equality check keeps the cached quads when the same colour is assigned
                // again, for example by CopyFrom or deserialization writing an unchanged value.
                if (!value.Equals(p_innerVertexColor))
                {
                    p_innerVertexColor = value;
                    _needsRecomputeQuads = true;
                }
            }
        }

        /// <summary>
        /// The color multiplied in with the fragment color of each outer vertex.
        /// </summary>
        public Color OuterVertexColor
        {
            get => p_outerVertexColor;
            set
            {
                if (!value.Equals(p_outerVertexColor))
                {
                    p_outerVertexColor = value;
                    _needsRecomputeQuads = true;
                }
            }
        }

        /// <summary>
        /// Explicitly unsupported.
        /// </summary>
        Vector2 ISprite.Size => new Vector2();
        
        /// <summary>
        /// UV Rect to use when rendering, if no texture is specified, this
        /// is used as-is, otherwise this will be scaled up by the Texture's
        /// source UV rect.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public Rect UVRect
        {
            get => p_uvRect;
            set
            {
                // The UV rect is baked into every vertex's texture coordinate, so a change needs a
                // rebuild.
                if (!value.Equals(p_uvRect))
                {
                    p_uvRect = value;
                    _needsRecomputeQuads = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the inner radius of the <see cref="CircleRenderer"/>.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public float InnerRadius { get; set; }

        /// <summary>
        /// Gets or sets the thickness of the <see cref="CircleRenderer"/>,
        /// from its <see cref="InnerRadius"/> to its <see cref="OuterRadius"/>.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public float Thickness { get; set; }

        /// <summary>
        /// Gets the outer radius of the <see cref="CircleRenderer"/>.
        /// </summary>
        public float OuterRadius => InnerRadius + Thickness; 

        /// <summary>
        /// The amount of quad's to break the arc into.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public int QuadCount
        {
            get => p_quadCount;
            set
            {
                // A new count also makes RecomputeQuads resize the array. With zero, the build
                // loop runs no times.
                if (value != p_quadCount)
                {
                    p_quadCount = value;
                    _needsRecomputeQuads = true;
                }
            }
        }

        /// <summary>
        /// The visible arc range of the <see cref="CircleRenderer"/>.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public Arc Arc
        {
            get => p_arc;
            set
            {
                // The arc sets both the start angle and the angular step of every quad, so any
                // change flags a rebuild.
                if (value != p_arc)
                {
                    p_arc = value;
                    _needsRecomputeQuads = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the depth value of the <see cref="CircleRenderer"/>.
        /// </summary>
        [Serialization.Serialize(Optional = true)]
        public float Z
        {
            get => p_z;
            set
            {
                // Z is written into each vertex position, unlike the radii, which is why it flags
                // a rebuild.
                if (!value.Equals(p_z))
                {
                    p_z = value;
                    _needsRecomputeQuads = true;
                }
            }
        }

        /// <summary>
        /// Static Ctor.
        /// </summary>
        static CircleRenderer()
        {
            // Runs once, the first time the type is used, and reads App.Graphics.Shaders, so the
            // graphics system has to exist by then. The embedded shader source is compiled with
            // entry points "vert" and "pix".
            DefaultCircleShader = App.Graphics.Shaders.Create(HalflingCore.Properties.Resources.DefaultCircleShader, "vert", "pix");
        }

        /// <summary>
        /// Releases resources used by this <see cref="CircleRenderer"/>, if it had
        /// any to begin with.
        /// </summary>
        public void Dispose()
        {
            // _quads is only created by the first DrawQuads call, so disposing a renderer that was
            // never drawn does nothing.
            _quads?.Dispose();
        }

        /// <summary>
        /// Copies all values from an <see cref="IMaterial"/> into
        /// this <see cref="CircleRenderer"/>.
        /// </summary>
        public void CopyFrom(IMaterial material)
        {
            if (material != null)
            {
                // A material without a shader falls back to the default circle shader, never to
                // null.
                Shader = material.Shader ?? DefaultCircleShader;
                // Old constants are cleared first so none from a previous material survive. A new
                // collection is allocated only when the material has at least one constant.
                ShaderConstants?.Clear();
                if (material.ShaderConstants != null && material.ShaderConstants.Count > 0)
                {
                    if (ShaderConstants == null)
                    {
                        ShaderConstants = new ShaderConstantCollection();
                    }
                    ShaderConstants.AddRange(material.ShaderConstants); 
                }
                Texture = material.Texture;
                Color = material.Color;
                TargetBlendMode = material.TargetBlendMode;
            }
            else
            {
                // A null material resets to defaults: the default shader, no texture, White and
                // AlphaBlend. Vertex colours and UVRect are left alone here.
                Shader = DefaultCircleShader;
                ShaderConstants?.Clear();
                Texture = null;
                Color = Color.White;
                TargetBlendMode = TargetBlendMode.AlphaBlend;
            }
        }

        /// <summary>
        /// Copies all values from an <see cref="ISprite"/> into this
        /// <see cref="CircleRenderer"/>.
        /// </summary>
        public void CopyFrom(ISprite sprite)
        {
            // The cast selects the IMaterial overload. A null sprite passes through it and gets
            // the material defaults, and the else branch below then zeroes the sprite fields.
            CopyFrom((IMaterial)sprite);
            if (sprite != null)
            {
                // A CircleRenderer's inner and outer colours are copied separately, since they may
                // differ.
                if (sprite is CircleRenderer circle)
                {
                    InnerVertexColor = circle.InnerVertexColor;
                    OuterVertexColor = circle.OuterVertexColor;
                }
                else
                {
                    // A sprite other than a CircleRenderer has only one vertex colour, which the
                    // setter puts on both rings.
                    VertexColor = sprite.VertexColor;
                }
                UVRect = sprite.UVRect; 
            }
            else
            {
                // With a null sprite the vertex colour becomes Zero, not White as in the material
                // defaults.
                VertexColor = Color.Zero;
                UVRect = Rect.Zero;
            }
        }

        /// <summary>
        /// Copies all values from another <see cref="CircleRenderer"/> into this
        /// <see cref="CircleRenderer"/>.
        /// </summary>
        public void CopyFrom(CircleRenderer other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            // Material and sprite state are copied first, then geometry. QuadCount, Arc and Z go
            // through setters that flag a rebuild, while Thickness and InnerRadius are plain
            // values.
            CopyFrom((ISprite)other);
            Thickness = other.Thickness;
            InnerRadius = other.InnerRadius;
            QuadCount = other.QuadCount;
            Arc = other.Arc;
            Z = other.Z;
        }

        /// <summary>
        /// Draws this <see cref="CircleRenderer"/> with the given <see cref="GraphicsManager"/>.
        /// </summary>
        /// <param name="gfx">Manager used for drawing.</param>
        public void Draw(GraphicsManager gfx)
        {
            if (gfx == null)
            {
                throw new ArgumentNullException(nameof(gfx));
            }

            // This renderer is passed as the material itself before its quads are drawn.
            gfx.SetToMaterial(this);
            DrawQuads(gfx);
        }

        /// <summary>
        /// Draws this <see cref="CircleRenderer"/> with the given <see cref="GraphicsManager"/>.
        /// </summary>
        /// <param name="gfx">Manager used for drawing.</param>
        public void Draw(GraphicsManager gfx, Vector2 loc, Color colorFactor)
        {
            if (gfx == null)
            {
                throw new ArgumentNullException(nameof(gfx));
            }

            // The translation is pushed only for this block. Disposing the returned value when
            // leaving the block ends the push, even if drawing throws.
            using (gfx.PushTransformMultiply(Matrix.Translation(loc)))
            {
                gfx.SetToMaterial(this);
                // Applied after SetToMaterial, so it scales whatever colour that call leaves on
                // gfx instead of being replaced by it.
                gfx.Color *= colorFactor;
                DrawQuads(gfx);
            }
        }

        /// <summary>
        /// Draws the quad's of this <see cref="CircleRenderer"/> with the given <see cref="GraphicsManager"/>.
        /// </summary>
        /// <param name="gfx">Manager used for drawing.</param>
        public void DrawQuads(GraphicsManager gfx)
        {
            if (gfx == null)
            {
                throw new ArgumentNullException(nameof(gfx));
            }

            // The rebuild happens here because creating the graphics array needs the
            // GraphicsManager.
            if (_needsRecomputeQuads)
            {
                RecomputeQuads(gfx);
            }
            
            // The vertices lie at radii 1 and 2, and the actual radii come from these two per-draw
            // constants.
            gfx.SetFloat(BuiltinShaderConstantIDs.InnerRadius, InnerRadius);
            gfx.SetFloat(BuiltinShaderConstantIDs.Thickness, Thickness);
            gfx.Draw<Quad>(_quads);
        }

        void Serialization.Base.IBaseSerializable<Serialization.ObjectText.ObjectTextSerializer, ObjectText.IOTNode>.WriteTo(Serialization.ObjectText.ObjectTextSerializer s,
                                                                       ObjectText.IOTNode node,
                                                                       Serialization.ProgressTracker progressTracker,
                                                                       System.Reflection.MemberInfo member)
        {
            // A non-group node is replaced by a group node so that named keys can be written under
            // it.
            var thisGroup = node as ObjectText.OTGroupNode;
            if (thisGroup == null)
            {
                thisGroup = ObjectText.OTGroupNode.Replace(node);
            }

            // The shader and its constants are written only when they are not the default shader.
            // Only constants the shader defines for that id and type are written, under the name
            // GetConstantName gives them. With the default shader, a leftover Shader key is
            // removed through its parent's children.
            if (Shader != DefaultCircleShader)
            {
                s.WriteToPath(thisGroup, "Shader", Shader);
                if (ShaderConstants != null)
                {
                    foreach (var ((id, type), value) in ShaderConstants)
                    {
                        if (Shader.DefinesConstant(id, type))
                        {
                            s.WriteToPath(thisGroup, id.GetConstantName(type), value);
                        }
                    } 
                }
            }
            else if (thisGroup.Contains("Shader"))
            {
                thisGroup["Shader"].Parent.LocalChildren.Remove("Shader");
            }

            // This pattern repeats below: a key is written when its value is not the default or
            // when the node already has that key, so existing keys are updated instead of going
            // stale.
            if (Texture != null || thisGroup.Contains("Texture"))
            {
                s.WriteToPath(thisGroup, "Texture", Texture);
            }

            if (TargetBlendMode != TargetBlendMode.AlphaBlend || thisGroup.Contains("TargetBlendMode"))
            {
                s.WriteToPath(thisGroup, "TargetBlendMode", TargetBlendMode);
            }

            // The default is judged on the group as it stands after the earlier writes. For
            // example, an otherwise empty group holding White counts as non-default, because an
            // empty group's default is Zero, so Color is written.
            if (!Color.Equals(GetDefaultColor(thisGroup)) || thisGroup.Contains("Color"))
            {
                s.WriteToPath(thisGroup, "Color", Color);
            }

            // VertexColor holds only matching inner and outer colours, so a gradient writes each
            // colour under its own key.
            if (!InnerVertexColor.Equals(OuterVertexColor) || thisGroup.Contains("InnerVertexColor") || thisGroup.Contains("OuterVertexColor"))
            {
                s.WriteToPath(thisGroup, "InnerVertexColor", InnerVertexColor);
                s.WriteToPath(thisGroup, "OuterVertexColor", OuterVertexColor);
            }
            else if (VertexColor != Color.White || thisGroup.Contains("VertexColor"))
            {
                s.WriteToPath(thisGroup, "VertexColor", VertexColor);
            }

            // An existing UVRect key keeps that form. With a texture, the rect is written in pixel
            // units as Source when it differs from the texture's full source rect. Without a
            // texture, it is written only when it is non-zero.
            if (thisGroup.Contains("UVRect"))
            {
                s.WriteToPath(thisGroup, "UVRect", UVRect);
            }
            else if (Texture != null)
            {
                if (!UVRect.Equals(Texture.SourceUVRect) || thisGroup.Contains("Source"))
                {
                    s.WriteToPath(thisGroup, "Source", Texture.GetPixelSourceRect(UVRect));
                }
            }
            else if (UVRect != Rect.Zero)
            {
                s.WriteToPath(thisGroup, "UVRect", UVRect);
            }

            // Thickness is skipped when both InnerRadius and OuterRadius keys exist, since it
            // follows from them. For example, with those keys and Thickness 0.5 it is left out,
            // and OuterRadius is rewritten below as InnerRadius + Thickness.
            if ((!Thickness.Equals(1.0f) && (!thisGroup.Contains("InnerRadius") || !thisGroup.Contains("OuterRadius"))) || thisGroup.Contains("Thickness"))
            {
                s.WriteToPath(thisGroup, "Thickness", Thickness);
            }

            // This mirrors the Thickness rule: InnerRadius is left out when Thickness and
            // OuterRadius keys could reproduce it.
            if ((!InnerRadius.Equals(0.0f) && (!thisGroup.Contains("Thickness") || !thisGroup.Contains("OuterRadius"))) || thisGroup.Contains("InnerRadius"))
            {
                s.WriteToPath(thisGroup, "InnerRadius", InnerRadius);
            }

            // OuterRadius is only refreshed when the node already uses it. It is never introduced.
            if (thisGroup.Contains("OuterRadius"))
            {
                s.WriteToPath(thisGroup, "OuterRadius", OuterRadius);
            }

            // 32 quads, Arc.ThreeSixty and Z 0 are the values treated as defaults for omission.
            if (QuadCount != 32 || thisGroup.Contains("QuadCount"))
            {
                s.WriteToPath(thisGroup, "QuadCount", QuadCount);
            }

            if (Arc != Arc.ThreeSixty || thisGroup.Contains("Arc"))
            {
                s.WriteToPath(thisGroup, "Arc", Arc);
            }

            if (!Z.Equals(0.0f) || thisGroup.Contains("Z"))
            {
                s.WriteToPath(thisGroup, "Z", Z);
            }
        }

        void Serialization.Base.IBaseContentDeserializable<Serialization.ObjectText.ObjectTextSerializer, ObjectText.IOTNode>.ReadContentFrom(Serialization.ObjectText.ObjectTextSerializer s,
                                                                                                  ObjectText.IOTNode source,
                                                                                                  Serialization.ProgressTracker progressTracker,
                                                                       System.Reflection.MemberInfo member)
        {
            // Only a group node can hold the named keys, and the exception names the node's path.
            var thisGroup = source as ObjectText.OTGroupNode;
            if (thisGroup == null)
            {
                throw new Serialization.DeserializeException($"Unable to deserialize a {nameof(CircleRenderer)} " +
                                                             $"from non-Group node at path '{source.PathWithFile}'.");
            }

            // Constants are read only for those declared by the shader, each looked up by its name
            // and read as its SystemType. ShaderConstants is not cleared first.
            if (thisGroup.Contains("Shader"))
            {
                Shader = s.Read<Shader>(thisGroup["Shader"]);
                foreach (var constant in Shader.Constants)
                {
                    if (thisGroup.Contains(constant.Name))
                    {
                        var value = s.Read(thisGroup[constant.Name], constant.SystemType);
                        if (ShaderConstants == null)
                        {
                            ShaderConstants = new ShaderConstantCollection();
                        }
                        ShaderConstants.Add(constant.ID, constant.Type, value);
                    }
                }
            }
            

            // Absent keys leave the current property value unchanged, except for Color and UVRect,
            // which get defaults.
            if (thisGroup.Contains("Texture"))
            {
                Texture = s.Read<Texture>(thisGroup["Texture"]);
            }

            if (thisGroup.Contains("TargetBlendMode"))
            {
                TargetBlendMode = s.Read<TargetBlendMode>(thisGroup["TargetBlendMode"]);
            }

            if (thisGroup.Contains("Color"))
            {
                Color = s.Read<Color>(thisGroup["Color"]);
            }
            else
            {
                // With no Color key, an empty group gives Zero and any other group gives White,
                // matching what WriteTo assumed.
                Color = GetDefaultColor(thisGroup);
            }

            // This has to run after Texture is read, since both the Source conversion and the
            // default rect depend on it.
            if (thisGroup.Contains("UVRect"))
            {
                UVRect = s.Read<Rect>(thisGroup["UVRect"]);
            }
            else if (Texture != null)
            {
                if (thisGroup.Contains("Source"))
                {
                    UVRect = Texture.GetUVRect(s.Read<Rect>(thisGroup["Source"]));
                }
                else
                {
                    UVRect = Texture.SourceUVRect;
                }
            }
            else
            {
                UVRect = Rect.Zero;
            }

            // Sets both rings. The separate inner and outer keys below then override it.
            if (thisGroup.Contains("VertexColor"))
            {
                VertexColor = s.Read<Color>(thisGroup["VertexColor"]);
            }

            // A gradient's own inner and outer colours are read after VertexColor, so they win.
            if (thisGroup.Contains("InnerVertexColor"))
            {
                InnerVertexColor = s.Read<Color>(thisGroup["InnerVertexColor"]);
            }

            if (thisGroup.Contains("OuterVertexColor"))
            {
                OuterVertexColor = s.Read<Color>(thisGroup["OuterVertexColor"]);
            }

            // Thickness and InnerRadius are read before OuterRadius, which then derives the other
            // value. InnerRadius 3 with OuterRadius 5 gives Thickness 2. Only OuterRadius 5 with
            // Thickness 1 gives InnerRadius 4.
            if (thisGroup.Contains("Thickness"))
            {
                Thickness = s.Read<float>(thisGroup["Thickness"]);
            }

            if (thisGroup.Contains("InnerRadius"))
            {
                InnerRadius = s.Read<float>(thisGroup["InnerRadius"]);
            }

            if (thisGroup.Contains("OuterRadius"))
            {
                float outerRadius = s.Read<float>(thisGroup["OuterRadius"]);
                if (thisGroup.Contains("InnerRadius"))
                {
                    // When all three keys exist, the Thickness read above is replaced by this
                    // difference.
                    Thickness = outerRadius - InnerRadius;
                }
                else
                {
                    InnerRadius = outerRadius - Thickness;
                }
            }

            if (thisGroup.Contains("QuadCount"))
            {
                QuadCount = s.Read<int>(thisGroup["QuadCount"]);
            }

            if (thisGroup.Contains("Arc"))
            {
                Arc = s.Read<Arc>(thisGroup["Arc"]);
            }

            if (thisGroup.Contains("Z"))
            {
                Z = s.Read<float>(thisGroup["Z"]);
            }
        }

        private void RecomputeQuads(GraphicsManager gfx)
        {
            if (_quads == null)
            {
                // The array is created only on the first build. Later builds reuse it and resize
                // it only when QuadCount changed.
                _quads = gfx.CreateGraphicsArray<Quad>(QuadCount, PerformanceMode.Dynamic);
            }
            else if (_quads.Size != QuadCount)
            {
                _quads.Resize(QuadCount, true);
            }

            // The quads form a strip. V3 and V1 start at the arc's near edge, each step builds V4
            // and V2 at the next angle, and those then become the trailing edge of the next quad,
            // so neighbours share edges. With QuadCount 4 and arc width W, quad i spans NearEdge +
            // i·W/4 to NearEdge + (i+1)·W/4.
            Quad quad = new Quad();
            float angle = (float)Arc.NearEdge;
            MakeVerts(out quad.V3, out quad.V1, angle);
            float qarc = (float)(Arc).Width / QuadCount;
            for (int i = 0; i < QuadCount; i++)
            {
                angle += qarc;
                MakeVerts(out quad.V4, out quad.V2, angle);
                _quads[i] = quad;
                quad.V1 = quad.V2;
                quad.V3 = quad.V4;
            }

            // The flag is cleared only after every quad has been written.
            _needsRecomputeQuads = false;
        }

        private void MakeVerts(out Vert innerVert, out Vert outerVert, float angle)
        {
            // The inner vertex lies on the unit circle and the outer one at radius 2. The shader
            // receives the real radii separately.
            Vector2 unit = Vector2.FromAngle(angle);
            Vector2 outer = unit * 2.0f;
            // t is the fraction of the way across the arc, from 0 to 1. It picks U between
            // UVRect.Left and Right: with Left 0 and Right 1, the arc midpoint gets U 0.5. Inner
            // vertices take the Bottom V and outer vertices the Top V.
            float t = (angle - (float)Arc.NearEdge) / (float)Arc.Width;
            float sx = Mathx.Lerp(UVRect.Left, UVRect.Right, t);
            innerVert = new Vert(new Vector3(unit, Z), InnerVertexColor, new Vector2(sx, UVRect.Bottom));
            outerVert = new Vert(new Vector3(outer, Z), OuterVertexColor, new Vector2(sx, UVRect.Top));
        }

        private static Color GetDefaultColor(ObjectText.OTGroupNode group)
        {
            // An empty group defaults to Zero and any other group to White. Both reading and
            // writing use this rule.
            return group.Count == 0 ? Color.Zero : Color.White;
        }
    }
}
