/*
 * Base for a door on a ship: holds the door's rules and its location in ship space, and maps that
 * location to world space through the owning ship. The constructor rejects null rules. Tooltips
 * report valid only while the component has a Game.
 */
using System;
using Garvetix.Game.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Geometry;

namespace Garvetix.Ships.Doors
{
    abstract class CommonBaseDoor : ShipComponent, IGameObjectToolTip
    {
        public DoorLocation Location { get; }
        public Vector2 LocalCenter => Location.Center;
        public Vector2 WorldCenter => Ship.TransformPointToWorld(LocalCenter);
        public DoorRules Rules { get; }

        protected CommonBaseDoor(DoorRules rules, DoorLocation loc)
        {
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));

            Location = loc;
            Rules = rules;
        }

        ITextProvider IGameObjectToolTip.ToolTipText => Rules.GetTooltipText();
        /// <summary>
        /// The hover area is a one-by-one square centred on the door, built in ship space and then
        /// transformed to world space.
        /// </summary>
        RotRect IGameObjectToolTip.WorldRect =>
            Ship.TransformShapeToWorld(RotRect.CenteredOn(
                Location.Center, Vector2.One, Direction.Zero));
        bool IGameObjectToolTip.IsValid => Game != null;

        public override string ToString()
        {
            return $"{{{Rules.ID}; Location={Location}}}";
        }
    }
}
