/*
 * Draws one quad with its own Material. Every setter that really changes the quad or the material
 * raises BatchingInvalidated. The node also subscribes to its shader constant collection, so edits
 * inside that collection invalidate batching too. GetBounds maps the quad's corners through the
 * accumulated transform to an axis-aligned rect. CreateRenderBatch starts a RenderBatch, and later
 * QuadNodes join it through TryAddToBatch when their material is equal and their clippers are
 * compatible.
 */
using System;
using System.Collections.Generic;
using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// An <see cref="IRenderTreeLeafNode"/> that represents a single <see cref="Quad"/> with an associated <see cref="IMaterial"/>.
/// </summary>
public partial class QuadNode : BaseRenderTreeLeafNode<QuadNode>
{
    /// <summary>
    /// The <see cref="Graphics.Quad" /> to render.
    /// </summary>
    public Quad Quad
    {
        get => _quad;

        set
        {
            // The quad is compared by value, so assigning an identical quad raises nothing.
            if (value != _quad)
            {
                _quad = value;
                InvokeBatchingInvalidated();
            }
        }
    }

    /// <inheritdoc cref="Material.Shader" />
    public Shader Shader
    {
        get => _mat.Shader;
        set
        {
            // This is a reference comparison, so a different but equivalent shader object still
            // invalidates batching.
            if (!ReferenceEquals(value, _mat.Shader))
            {
                _mat.Shader = value;
                InvokeBatchingInvalidated();
            }
        }
    }

    /// <inheritdoc cref="Material.ShaderConstants" />
    public ShaderConstantCollection ShaderConstants
    {
        get => _mat.ShaderConstants;
        set
        {
            if (!ReferenceEquals(value, _mat.ShaderConstants))
            {
                // The handlers are unhooked from the old collection first, so edits to it no
                // longer invalidate this node.
                if (_mat.ShaderConstants != null)
                {
                    _mat.ShaderConstants.ConstantAdded -= OnShaderConstantsChanged;
                    _mat.ShaderConstants.ConstantRemoved -= OnShaderConstantsChanged;
                    _mat.ShaderConstants.ConstantModified -= OnShaderConstantsChanged;
                }
                _mat.ShaderConstants = value;
                // A null collection is accepted and simply leaves nothing subscribed.
                if (_mat.ShaderConstants != null)
                {
                    _mat.ShaderConstants.ConstantAdded += OnShaderConstantsChanged;
                    _mat.ShaderConstants.ConstantRemoved += OnShaderConstantsChanged;
                    _mat.ShaderConstants.ConstantModified += OnShaderConstantsChanged;
                }
                // Raises one invalidation for the swap itself, even if the new collection holds
                // the same entries.
                OnShaderConstantsChanged(null, null);
            }
        }
    }

    /// <inheritdoc cref="Material.Texture" />
    public Texture? Texture
    {
        get => _mat.Texture;
        set
        {
            if (!ReferenceEquals(value, _mat.Texture))
            {
                _mat.Texture = value;
                InvokeBatchingInvalidated();
            }
        }
    }

    /// <inheritdoc cref="Material.Color" />
    public Color Color
    {
        get => _mat.Color;
        set
        {
            if (!value.Equals(_mat.Color))
            {
                _mat.Color = value;
                InvokeBatchingInvalidated();
            }
        }
    }

    /// <inheritdoc cref="Material.TargetBlendMode" />
    public TargetBlendMode TargetBlendMode
    {
        get => _mat.TargetBlendMode;
        set
        {
            if (value != _mat.TargetBlendMode)
            {
                _mat.TargetBlendMode = value;
                InvokeBatchingInvalidated();
            }
        }
    }

    /// <summary>
    /// Default constructor.
    /// </summary>
    public QuadNode()
    {
        // The material starts with no shader and a white color.
        _mat = new Material(null, Color.White);
    }

    /// <summary>
    /// Constructor that takes the quad and material to render the quad with.
    /// </summary>
    /// <param name="quad">The <see cref="Quad"/> object to use.</param>
    /// <param name="material">The material to use to render the texture with.</param>
    /// <exception cref="ArgumentNullException"><paramref name="material" /> is <see langword="null" />.</exception>
    public QuadNode(Quad quad, IMaterial material)
    {
        _mat = new Material(null, Color.White);
        Quad = quad;
        SetTo(material);
    }

    /// <inheritdoc cref="Material.SetTo(IMaterial)" />
    public void SetTo(IMaterial material)
    {
        if (material != null)
        {
            Shader = material.Shader;
            ShaderConstants?.Clear();
            if(material.ShaderConstants != null && material.ShaderConstants.Count > 0)
            {
                if(ShaderConstants == null)
                {
                    // A collection is created only when the source has constants and this node has
                    // none. It is assigned through the property, so the change handlers get
                    // attached.
                    ShaderConstants = new ShaderConstantCollection();
                }
                // The source's entries are added into this node's own collection object, so the
                // two nodes do not share a collection.
                ShaderConstants.AddRange(material.ShaderConstants);
            }
            Texture = material.Texture;
            Color = material.Color;
            TargetBlendMode = material.TargetBlendMode;
        }
        else
        {
            Shader = null;
            ShaderConstants?.Clear();
            Texture = null;
            Color = Color.White;
            // A null material resets the node to its defaults: no shader or texture, white color,
            // and AlphaBlend.
            TargetBlendMode = TargetBlendMode.AlphaBlend;
        }
    }

    /// <summary>
    /// _mat is passed as an IMaterial, so SetTo fills the clone's separate Material, including a
    /// fresh constant collection.
    /// </summary>
    public override QuadNode Clone()
        => new QuadNode(_quad, _mat);

    protected override Rect? GetBounds(RenderTreeRoot.InternalRenderSettings renderSettings)
    {
        // The bounds are an axis-aligned box around all four transformed corners. For example, a
        // unit square rotated 45° yields a box about 1.414 wide.
        var topLeft = renderSettings.Transform.TransformPoint(_quad.V1.Location);
        var topRight = renderSettings.Transform.TransformPoint(_quad.V2.Location);
        var bottomRight = renderSettings.Transform.TransformPoint(_quad.V3.Location);
        var bottomLeft = renderSettings.Transform.TransformPoint(_quad.V4.Location);

        var a = (Vector2)topLeft;
        var b = (Vector2)topRight;
        var c = (Vector2)bottomRight;
        var d = (Vector2)bottomLeft;
        return Rect.BoundPoints(a, b, c, d);
    }

    protected override IRenderBatch CreateRenderBatch(GraphicsManager gfx, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds)
        => new RenderBatch(gfx, this, renderSettings, preComputedBounds);

    private void OnShaderConstantsChanged(object? sender, ShaderConstantEventArgs? e)
        => InvokeBatchingInvalidated();

    private partial class RenderBatch : IRenderBatch, IDisposable
    {
        public RenderBatch(GraphicsManager gfx, QuadNode firstNode, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds)
        {
            _bounds = new List<Rect>();
            _quads = new GraphicsList<Quad>(gfx, PerformanceMode.Static);
            // The batch holds its own Material built from the first node's. It is used both for
            // drawing and for the equality test in TryAddToBatch.
            _mat = new Material(firstNode._mat);
            var quad = firstNode._quad;
            // The quad is moved into final coordinates here, which is why Draw resets
            // gfx.Transform to BaseTransform.
            RenderBatchUtil.TransformQuad(ref quad, ref renderSettings);
            _quads.Add(quad);
            // preComputedBounds must have a value, because reading .Value on null throws
            // InvalidOperationException.
            _bounds.Add(preComputedBounds!.Value);
            // The clipper is kept only when the bounds are not fully inside it. With a clipper of
            // (0,0,100,100) and bounds of (10,10,20,20), NeedsClip is false, so _clipper is null.
            _clipper = RenderBatchUtil.NeedsClip(preComputedBounds, renderSettings.Clipper)
                ? renderSettings.Clipper
                : null;
        }

        public void Dispose()
        {
            // Releases the GraphicsList that holds the batched quads.
            _quads.Dispose();
        }

        public void Draw(GraphicsManager gfx)
        {
            gfx.Transform = gfx.BaseTransform;
            gfx.Clipper = (IntRect?)_clipper;
            gfx.SetToMaterial(_mat);
            _quads.Draw(gfx);
        }

        public bool TryAddToBatch(IRenderTreeLeafNode leafNode, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds)
        {
            // Joining requires a QuadNode with an equal material and compatible clipping. If
            // neither side needs clipping, any clippers are accepted. If both need clipping, the
            // clippers must be equal. If only one side needs clipping, the node is rejected.
            if (leafNode is QuadNode qn && qn._mat.Equals(_mat) &&
                RenderBatchUtil.AreClippersCompatible(_clipper, preComputedBounds, renderSettings.Clipper))
            {
                var quad = qn._quad;
                RenderBatchUtil.TransformQuad(ref quad, ref renderSettings);
                _quads.Add(quad);
                _bounds.Add(preComputedBounds!.Value);
                return true;
            }
            return false;
        }

        public bool CanRenderAfter(Rect rect)
        {
            var c = _bounds.Count;
            // Every member's bounds is checked, and the loop returns false at the first one that
            // overlaps rect.
            for (var i = 0; i < c; i++)
            {
                if (_bounds[i].IntersectsWith(rect))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
