/*
 * Enumerates the kinds of destination: none, a part, a nugget, a fixed point in space, or a point
 * relative to a ship.
 */
using Garvetix.Graphics;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships.Commands;
using Halfling.Physics2D.Collision;
using Halfling.Scene2D;
using static System.Collections.Specialized.BitVector32;
using Microsoft.Win32;
using Garvetix.Localization;
using Garvetix.Data;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Garvetix.Gui;

namespace Garvetix.Crew
{
    internal enum DestinationType
    {
        /// <summary>
        /// As the first member, None has the value zero, which is the default of an unset field.
        /// </summary>
        None,
        Part,
        Nugget,
        SpacePoint,
        ShipRelativeSpacePoint
    }
}
