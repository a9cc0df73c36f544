using System;
using System.Collections.Generic;
using System.Collections;
using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// An <see cref="IRenderTreeLeafNode"/> that represents a list of quads with an associated material.
/// </summary>
/// <remarks>
/// This node type maintains a list of quads. This type should be used when the list of quads is not frequently changing, and the entire <see cref="IRenderTreeNode"/> tree is being rendered.
/// </remarks>
public partial class QuadListNode : BaseRenderTreeLeafNode<QuadListNode>, IList<Quad>
{
    /// <inheritdoc />
    public int Count => _quads.Count;

    bool ICollection<Quad>.IsReadOnly { get => false; }

    /// <inheritdoc />
    public Quad this[int index]
    {
        get => _quads[index];
        set
        {
            // An unchanged quad raises no event.
            if (value != _quads[index])
            {
                _quads[index] = value;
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
            // Compared by reference, so assigning an equal but distinct shader still invalidates.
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
                // Handlers move from the old collection to the new one. Edits made inside the
                // collection then invalidate batching, and the old collection no longer reaches
                // this node.
                if (_mat.ShaderConstants != null)
                {
                    _mat.ShaderConstants.ConstantAdded -= OnShaderConstantsChanged;
                    _mat.ShaderConstants.ConstantRemoved -= OnShaderConstantsChanged;
                    _mat.ShaderConstants.ConstantModified -= OnShaderConstantsChanged;
                }
                _mat.ShaderConstants = value;
                if (_mat.ShaderConstants != null)
                {
                    _mat.ShaderConstants.ConstantAdded += OnShaderConstantsChanged;
                    _mat.ShaderConstants.ConstantRemoved += OnShaderConstantsChanged;
                    _mat.ShaderConstants.ConstantModified += OnShaderConstantsChanged;
                }
                // Swapping the collection itself counts as a change, so the event is raised once.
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
    public QuadListNode()
    {
        _quads = new List<Quad>();
        // Default material: no shader and a white color.
        _mat = new Material(null, Color.White);
    }

    /// <summary>
    /// Constructor that takes a list of quads to add.
    /// </summary>
    /// <param name="quads">A list of <see cref="Quad" /> instances to add to this node.</param>
    /// <exception cref="ArgumentNullException"><paramref name="quads" /> is <see langword="null" />.</exception>
    public QuadListNode(IEnumerable<Quad> quads)
    {
        _quads = new List<Quad>();
        _mat = new Material(null, Color.White);
        // Quads are added before any listener exists, so the event reaches no one.
        AddRange(quads);
    }

    /// <summary>
    /// Constructor that takes a material to use for quads.
    /// </summary>
    /// <param name="material">The material to use for all quads in this node.</param>
    /// <exception cref="ArgumentNullException"><paramref name="material" /> is <see langword="null" />.</exception>
    public QuadListNode(IMaterial material)
    {
        _quads = new List<Quad>();
        _mat = new Material(null, Color.White);
        SetTo(material);
    }

    /// <summary>
    /// Constructor that takes a list of quads to add, and a material to use for quads.
    /// </summary>
    /// <param name="quads">A list of <see cref="Quad" /> instances to add to this node.</param>
    /// <param name="material">The material to use for all quads in this node.</param>
    /// <exception cref="ArgumentNullException"><paramref name="quads" /> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="material" /> is <see langword="null" />.</exception>
    public QuadListNode(IEnumerable<Quad> quads, IMaterial material)
    {
        _quads = new List<Quad>();
        _mat = new Material(null, Color.White);
        // The material is set before the quads, matching the other constructors.
        SetTo(material);
        AddRange(quads);
    }

    /// <inheritdoc cref="Material.SetTo(IMaterial)" />
    public void SetTo(IMaterial material)
    {
        if (material != null)
        {
            Shader = material.Shader;
            // Constants are copied into this node's own collection instead of sharing the source
            // collection, so replacing the source collection later does not affect this node.
            ShaderConstants?.Clear();
            if (material.ShaderConstants != null && material.ShaderConstants.Count > 0)
            {
                // A collection is created only when there is something to copy.
                if(ShaderConstants == null)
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
            // A null material resets to the constructor defaults plus alpha blending.
            Shader = null;
            ShaderConstants?.Clear();
            Texture = null;
            Color = Color.White;
            TargetBlendMode = TargetBlendMode.AlphaBlend;
        }
    }

    /// <inheritdoc />
    public void Add(Quad quad)
    {
        _quads.Add(quad);
        InvokeBatchingInvalidated();
    }

    /// <summary>
    /// Adds a range of quads to the end of the <see cref="QuadListNode"/>.
    /// </summary>
    /// <param name="quads">The quads to be added to the end of the <see cref="QuadListNode"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="quads"/> is <see langword="null"/>.</exception>
    public void AddRange(IEnumerable<Quad> quads)
    {
        // List.AddRange throws ArgumentNullException for null, which matches the documented
        // exception.
        _quads.AddRange(quads);
        InvokeBatchingInvalidated();
    }

    /// <summary>
    /// Inserts a node into the <see cref="QuadListNode"/> at the given index.
    /// </summary>
    /// <param name="index">The zero-based index at which <paramref name="quad"/> should be inserted.</param>
    /// <param name="quad">The quad to insert.</param>
    public void Insert(int index, Quad quad)
    {
        _quads.Insert(index, quad);
        InvokeBatchingInvalidated();
    }

    /// <summary>
    /// Removes the node at the specified index of the <see cref="QuadListNode"/>. 
    /// </summary>
    /// <param name="index">The zero-based index of the node to remove.</param>
    public void RemoveAt(int index)
    {
        _quads.RemoveAt(index);
        InvokeBatchingInvalidated();
    }

    /// <inheritdoc />
    public bool Remove(Quad quad)
    {
        // Removes only the first equal quad, and raises the event only if one was removed.
        if (_quads.Remove(quad))
        {
            InvokeBatchingInvalidated();
            return true;
        }
        return false;
    }
        
    /// <summary>
    /// Removes all elements from the <see cref="QuadListNode"/>.
    /// </summary>
    public void Clear()
    {
        // Raises the event even when the list was already empty.
        _quads.Clear();
        InvokeBatchingInvalidated();
    }

    /// <summary>
    /// Determines the index of a specific <paramref name="quad"/> in the <see cref="QuadListNode"/>.
    /// </summary>
    /// <param name="quad">The quad to locate in the <see cref="QuadListNode"/>.</param>
    public int IndexOf(Quad quad)
        => _quads.IndexOf(quad);

    /// <summary>
    /// Determines whether a node is in the <see cref="QuadListNode"/>.
    /// </summary>
    /// <param name="quad">The quad to locate in the <see cref="QuadListNode"/>. </param>
    public bool Contains(Quad quad)
        => _quads.Contains(quad);

    /// <summary>
    /// Returns an enumerator that iterates through the <see cref="QuadListNode"/>.
    /// </summary>
    public IEnumerator<Quad> GetEnumerator()
        => _quads.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator()
        => GetEnumerator();

    public void CopyTo(Quad[] array, int arrayIndex)
        => _quads.CopyTo(array, arrayIndex);

    /// <summary>
    /// Passing this node as the material copies its settings through SetTo, and the quads are
    /// copied into a new list, so the clone's list is independent.
    /// </summary>
    public override QuadListNode Clone()
        => new QuadListNode(_quads, this);

    protected override Rect? GetBounds(RenderTreeRoot.InternalRenderSettings renderSettings)
    {
        // Starts as null. The first quad sets it and later quads grow it.
        Rect? bounds = default;
        var count = _quads.Count;
        for (var i = 0; i < count; i++)
        {
            var quad = _quads[i];
            // All four corners are transformed before bounding, so a rotated or skewed quad gets
            // an axis-aligned box that covers every corner.
            var topLeft = renderSettings.Transform.TransformPoint(quad.V1.Location);
            var topRight = renderSettings.Transform.TransformPoint(quad.V2.Location);
            var bottomRight = renderSettings.Transform.TransformPoint(quad.V3.Location);
            var bottomLeft = renderSettings.Transform.TransformPoint(quad.V4.Location);

            var a = (Vector2)topLeft;
            var b = (Vector2)topRight;
            var c = (Vector2)bottomRight;
            var d = (Vector2)bottomLeft;
            var rect = Rect.BoundPoints(a, b, c, d);
            bounds = bounds.HasValue ? Rect.BoundRects(bounds.Value, rect) : rect;
        }
        // An empty list still reports a value: a zero-size rectangle at the minimum float corner
        // rather than null.
        return bounds ?? new Rect(float.MinValue, float.MinValue, 0, 0);
    }

    protected override IRenderBatch CreateRenderBatch(GraphicsManager gfx, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds)
        => new RenderBatch(gfx, this, renderSettings, preComputedBounds);

    private void OnShaderConstantsChanged(object? sender, ShaderConstantEventArgs? e)
        => InvokeBatchingInvalidated();

    private partial class RenderBatch : IRenderBatch, IDisposable
    {
        public RenderBatch(GraphicsManager gfx, QuadListNode firstNode, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds)
        {
            _bounds = new List<Rect>();
            // Quads are stored already transformed, so the batch needs no transform of its own at
            // draw time.
            _quads = new GraphicsList<Quad>(gfx, PerformanceMode.Static);
            // The material is copied, so later edits to the node do not alter a batch that is
            // already built.
            _mat = new Material(firstNode._mat);
            var c = firstNode._quads.Count;
            for (var i = 0; i < c; i++)
            {
                var quad = firstNode._quads[i];
                RenderBatchUtil.TransformQuad(ref quad, ref renderSettings);
                _quads.Add(quad);
            }
            // The caller must pass bounds; a null value throws here.
            _bounds.Add(preComputedBounds!.Value);
            // A clipper is kept only when the bounds extend past it. Leaves fully inside need no
            // clip, which lets more leaves share the batch.
            _clipper = RenderBatchUtil.NeedsClip(preComputedBounds, renderSettings.Clipper)
                ? renderSettings.Clipper
                : null;
        }

        public void Dispose()
        {
            _quads.Dispose();
        }

        public void Draw(GraphicsManager gfx)
        {
            // The stored quads already include the tree transform, so only the base transform
            // applies.
            gfx.Transform = gfx.BaseTransform;
            gfx.Clipper = (IntRect?)_clipper;
            gfx.SetToMaterial(_mat);
            _quads.Draw(gfx);
        }

        public bool TryAddToBatch(IRenderTreeLeafNode leafNode, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds)
        {
            // Merging requires another QuadListNode with an equal material and compatible
            // clipping. Leaves of other types never join this batch.
            if (leafNode is QuadListNode ln && ln._mat.Equals(_mat) &&
                RenderBatchUtil.AreClippersCompatible(_clipper, preComputedBounds, renderSettings.Clipper))
            {
                var c = ln._quads.Count;
                for (var i = 0; i < c; i++)
                {
                    var quad = ln._quads[i];
                    RenderBatchUtil.TransformQuad(ref quad, ref renderSettings);
                    _quads.Add(quad);
                }
                // Each merged node's bounds are kept separately for the overlap test.
                _bounds.Add(preComputedBounds!.Value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A rectangle can be drawn after this batch only if it overlaps none of the merged bounds.
        /// Checking each one instead of their union lets rectangles in the gaps pass. Example:
        /// nodes spanning x 0–10 and 20–30, and a rectangle at x 12–17, passes even though the
        /// union would overlap it.
        /// </summary>
        public bool CanRenderAfter(Rect rect)
        {
            var c = _bounds.Count;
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
