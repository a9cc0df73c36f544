/*
 * Describes how a circle's outline is dashed and capped: a relative size weight, a U range for the
 * dash, and a length, a per-thickness length and a U range for each of the begin and end caps.
 * Values come from the optional-parameter constructor, from the reader constructor marked
 * GenericConstructor, or from Default, and all three use the same defaults.
 */
using Halfling.Input;
using System.Drawing;
using System.Numerics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Halfling.Graphics {
    public partial struct CircleDashInfo {
        public CircleDashInfo(float sizeWeight = 1, Range<float>? dashURange = null, float beginCapLength = 0, float beginCapLengthPerThickness = 0, Range<float>? beginCapURange = null, float endCapLength = 0, float endCapLengthPerThickness = 0, Range<float>? endCapURange = null) {
            SizeWeight = sizeWeight;
            // A null range selects 0 to 1 for the dash.
            DashURange = dashURange ?? new Range<float>(0f, 1f);
            BeginCapLength = beginCapLength;
            BeginCapLengthPerThickness = beginCapLengthPerThickness;
            BeginCapURange = beginCapURange ?? new Range<float>(0);
            EndCapLength = endCapLength;
            EndCapLengthPerThickness = endCapLengthPerThickness;
            EndCapURange = endCapURange ?? new Range<float>(0);
        }
        [GenericConstructor]
        private CircleDashInfo(GenericSerialReader reader) {
            // Each key is read by its field name, so a key missing from the serialized data takes
            // the same default as the public constructor.
            SizeWeight = reader.ReadOptionalFromPath("SizeWeight", 1f);
            DashURange = reader.ReadOptionalFromPath("DashURange", new Range<float>(0, 1));
            BeginCapLength = reader.ReadOptionalFromPath("BeginCapLength", 0f);
            BeginCapLengthPerThickness = reader.ReadOptionalFromPath("BeginCapLengthPerThickness", 0f);
            BeginCapURange = reader.ReadOptionalFromPath("BeginCapURange", new Range<float>(0));
            EndCapLength = reader.ReadOptionalFromPath("EndCapLength", 0f);
            EndCapLengthPerThickness = reader.ReadOptionalFromPath("EndCapLengthPerThickness", 0f);
            EndCapURange = reader.ReadOptionalFromPath("EndCapURange", new Range<float>(0));
        }
        /// <summary>
        /// For a struct, new CircleDashInfo() zero-initializes instead of calling the
        /// optional-parameter constructor, so every field is set here explicitly; otherwise
        /// SizeWeight would be 0.
        /// </summary>
        public readonly static CircleDashInfo Default = new CircleDashInfo() {
            SizeWeight = 1,
            DashURange = new Range<float>(0, 1),
            BeginCapLength = 0,
            BeginCapLengthPerThickness = 0,
            BeginCapURange = new Range<float>(0),
            EndCapLength = 0,
            EndCapLengthPerThickness = 0,
            EndCapURange = new Range<float>(0),
        };
    }
}
