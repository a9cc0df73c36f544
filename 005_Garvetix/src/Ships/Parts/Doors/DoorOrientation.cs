using Garvetix.Simulation;
using Garvetix.Ships.Parts.Graphics;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using Halfling.Geometry;
using Halfling.Serialization;
using Garvetix.Simulation.MediaEffects;
using FarseerPhysics.Dynamics.Contacts;
using Garvetix.Resources;
using HalflingCore.Utility;
using Halfling.Resources;
using Halfling.Input;
using HalflingCore;

namespace Garvetix.Ships.Parts.Doors
{
    /////////////// ENUM CODE ///////////////

    enum DoorOrientation { Horizontal, Vertical }
}
