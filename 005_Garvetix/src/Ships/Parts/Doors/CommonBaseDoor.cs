/*
 * Base for ship doors that fixes a door's rules and its location in ship space, and gives its
 * center both locally and in world space through the owning ship's transform. It also serves as a
 * tooltip source: the text comes from the rules, and the tooltip stays valid only while the
 * component belongs to a game.
 */
using Garvetix.Game.Gui;
using Garvetix.Ships.Parts.Graphics;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Doors;

abstract class CommonBaseDoor : ShipComponent, Game.Gui.IGameObjectToolTip {
    public DoorLocation Location { get; }
    public Vector2D LocalCenter { get { return Location.Center; }}
    public Vector2D WorldCenter { get { return Ship.TransformPointToWorld(LocalCenter); }}
    public DoorRules Rules { get; }
    string IGameObjectToolTip.ToolTipText { get { return Rules.GetTooltipText().Text; } }
    /// <summary>
    /// The hover area is a 1×1 unrotated rectangle centered on the door, moved into world space.
    /// </summary>
    RotRect IGameObjectToolTip.WorldRect { get { return Ship.TransformShapeToWorld(RotRect.CenteredOn(Location.Center, Vector2D.One, Direction.Zero)); } }
    bool IGameObjectToolTip.IsValid { get { return Game != null; } }

    protected CommonBaseDoor(DoorRules rules, DoorLocation loc) {
        if(rules is null) {
            throw new ArgumentNullException(nameof(rules));
        }
        Location = loc;
        Rules = rules;
    }
    public override string ToString() {
        return $"{{{Rules.IDString}; Location={Location}}}";
    }
}
