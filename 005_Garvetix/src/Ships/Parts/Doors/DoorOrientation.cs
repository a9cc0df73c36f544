using Garvetix.NetworkProtocol;
using Garvetix.Simulation;
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Simulation.Graphics.Animation;
using Garvetix.Simulation.Particles;
using Garvetix.Tools;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using Halfling.Geometry;
using Halfling.Serialization;
using Garvetix.Simulation.MediaEffects;
using Halfling.Physics;
using Halfling.Networks;
using Garvetix.Ships.Customization;
using Garvetix.Simulation.Ships;
using FarseerPhysics.Dynamics.Contacts;
using Halfling.Simulation;
using Garvetix.Simulation.Numeral;
using Garvetix.Resources;
using HalflingCore.Utility;
using Halfling.Resources;
using Halfling.Input;
using HalflingCore;
using Garvetix.Simulation.Physics;
using Garvetix.Simulation.PartContext;

namespace Garvetix.Ships.Parts.Doors
{
    /////////////// ENUM CODE ///////////////

    enum DoorOrientation { Horizontal, Vertical }
}
