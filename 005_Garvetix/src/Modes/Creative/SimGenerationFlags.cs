using Garvetix.Game;
using Garvetix.Generators.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using System;
using Garvetix.Simulation;
using Garvetix.Generators.Textures;
using Garvetix.Graphics;
using Halfling.Scene2D;
using Halfling.PortableHashing;
using Halfling.Graphics;
using System.Diagnostics.CodeAnalysis;
using Halfling.Collections;

namespace Garvetix.Modes.Creative
{
    /// <summary>
    /// Values are ORed together; None means no extra features are generated.
    /// </summary>
    [Flags]
    internal enum SimGenerationFlags
    {
        /// <summary>
        /// No flags are set.
        /// </summary>
        None = 0,

        /// <summary>
        /// Planets are generated.
        /// </summary>
        Planets = 1 << 0,

        /// <summary>
        /// FTL Gates are generated.
        /// </summary>
        FtlGates = 1 << 1,

        /// <summary>
        /// Nebulas are generated.
        /// </summary>
        Nebulas = 1 << 2
    }
}
