/*
 * Uses reflection to build the Direct3D 11 drawing description of a custom primitive struct marked
 * with [CustomPrimitive]. The constructor reads the attribute and makes one per-vertex input
 * element in slot 0 for each [VertexField] field of the vertex type. It then works out the
 * topology, byte sizes, vertex and index counts, and index pattern from the attribute and from
 * marshalled sizes. A missing attribute, an unsupported field type, semantic or topology, or an
 * index pattern of the wrong length throws during construction.
 */
using Halfling.Geometry;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

#nullable enable

namespace Halfling.Graphics.D3D11
{
    internal class PrimitiveInfo
    {
        public readonly InputElement[] InputElements;
        public readonly PrimitiveTopology UnderlyingTopology;
        public readonly int UnderlyingCount;
        public readonly int VertexByteSize;
        public readonly int PrimitiveByteSize;
        public readonly int TotalIndexCount;
        public readonly int TotalVertexCount;
        public readonly int IndexBufferPrimitives;
        public readonly ushort[] IndexPattern;

        public PrimitiveInfo(System.Type type)
        {
            var attr = (CustomPrimitiveAttribute?)Attribute.GetCustomAttribute(type, typeof(CustomPrimitiveAttribute));
            if (attr == null)
                throw new InvalidOperationException($"Custom primitive type {type} does not have a [CustomPrimitive] attribute.");

            var inputElements = new List<InputElement>();
            // The order of GetFields results is not guaranteed. Each element's offset comes from
            // Marshal.OffsetOf, so the layout does not depend on that order.
            var fields = attr.VertexType.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            foreach (var field in fields)
            {
                var vfield = (VertexFieldAttribute?)Attribute.GetCustomAttribute(field, typeof(VertexFieldAttribute));
                if (vfield != null)
                {
                    InputElement elem = new InputElement
                    {
                        AlignedByteOffset = (int)Marshal.OffsetOf(attr.VertexType, field.Name),
                        Classification = InputClassification.PerVertexData,
                        Format = GetInputFormat(field.FieldType),
                        InstanceDataStepRate = 0,
                        SemanticName = GetSemanticName(vfield.Semantic),
                        SemanticIndex = vfield.SemanticIndex,
                        Slot = 0
                    };
                    inputElements.Add(elem);
                }
            }
            InputElements = inputElements.ToArray();

            UnderlyingTopology = GetUnderlyingPrimitiveTopology(attr.UnderlyingType);
            UnderlyingCount = attr.UnderlyingCount;

            // The number of vertices in one dot, line or triangle. It is used only to size the
            // index pattern.
            int underlyingVertexCount = GetUnderlyingVertexCount(attr.UnderlyingType);

            VertexByteSize = Marshal.SizeOf(attr.VertexType);
            PrimitiveByteSize = Marshal.SizeOf(type);

            // For example, a quad drawn as 2 triangles needs 2·3 = 6 indices.
            TotalIndexCount = UnderlyingCount * underlyingVertexCount;
            // This treats the primitive struct as made only of vertices. For example, a 128-byte
            // quad of 32-byte vertices gives 4, and any leftover bytes are dropped by integer
            // division.
            TotalVertexCount = PrimitiveByteSize / VertexByteSize;
            // The number of whole primitives whose indices fit in 65535 16-bit slots. For example,
            // 65535/6 = 10922 quads, using 65532 indices.
            IndexBufferPrimitives = 65535 / TotalIndexCount;

            IndexPattern = attr.IndexPattern;
            // The pattern must hold exactly one index per underlying vertex, such as 6 entries for
            // the two-triangle quad.
            if (IndexPattern.Length != TotalIndexCount)
                throw new InvalidOperationException($"Custom primitive type {type} provided {IndexPattern.Length} indexes but we expected {TotalIndexCount}.");
        }

        private static Format GetInputFormat(System.Type fieldType)
        {
            // Color is laid out like Vector4, as four 32-bit floats.
            if (fieldType == typeof(float))
                return Format.R32_Float;
            else if (fieldType == typeof(Geometry.Vector2))
                return Format.R32G32_Float;
            else if (fieldType == typeof(Geometry.Vector3))
                return Format.R32G32B32_Float;
            else if (fieldType == typeof(Geometry.Vector4) || fieldType == typeof(Halfling.Graphics.Color))
                return Format.R32G32B32A32_Float;
            else
                throw new InvalidOperationException("Field type '" + fieldType.Name + "' is not supported in vertex structures.");
        }

        /// <summary>
        /// These strings become the input layout's semantic names, so shader inputs must use the
        /// same names.
        /// </summary>
        private static string GetSemanticName(Semantic semantic)
        {
            switch (semantic)
            {
                case Semantic.Position: return "POSITION";
                case Semantic.Normal: return "NORMAL";
                case Semantic.TexCoord: return "TEXCOORD";
                case Semantic.Tangent: return "TANGENT";
                case Semantic.PositionT: return "POSITIONT";
                case Semantic.Color: return "COLOR";
                case Semantic.Fog: return "FOG";
                default: throw new NotSupportedException($"Unknown SemanticClass '{semantic}'.");
            }
        }

        private static PrimitiveTopology GetUnderlyingPrimitiveTopology(UnderlyingPrimitiveType underlyingType)
        {
            switch (underlyingType)
            {
                case UnderlyingPrimitiveType.Dot: return PrimitiveTopology.PointList;
                case UnderlyingPrimitiveType.Line: return PrimitiveTopology.LineList;
                case UnderlyingPrimitiveType.Triangle: return PrimitiveTopology.TriangleList;
                default: throw new NotSupportedException($"Unknown UnderlyingPrimitiveType '{underlyingType}'.");
            }
        }

        /// <summary>
        /// Must cover the same cases as GetUnderlyingPrimitiveTopology, because the constructor
        /// calls both with the same value.
        /// </summary>
        private static int GetUnderlyingVertexCount(UnderlyingPrimitiveType underlyingType)
        {
            switch (underlyingType)
            {
                case UnderlyingPrimitiveType.Dot: return 1;
                case UnderlyingPrimitiveType.Line: return 2;
                case UnderlyingPrimitiveType.Triangle: return 3;
                default: throw new NotSupportedException($"Unknown UnderlyingPrimitiveType '{underlyingType}'.");
            }
        }
    }
}
