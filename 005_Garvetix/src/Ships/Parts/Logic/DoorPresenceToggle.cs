/*
 * Reports whether a door exists at the ship location beside this part, as a toggle. On attach it
 * checks the door registry once, then registers only the handler for the opposite event: a remove
 * handler if a door is present, an add handler if not. Each handler flips the toggle and swaps
 * itself for the opposite handler. As a result, IsToggleOn always shows which of the two is
 * registered, and detach uses it to unregister the right one. The door location is recomputed on
 * every call from the part's current transform.
 */
using System.Runtime.CompilerServices;
using Garvetix.Ships.Doors;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Logic
{
    internal class DoorPresenceToggle : PartComponent, IPartComponentToggle
    {
        /// <summary>
        /// Also records which door handler is registered: true means the remove handler, false
        /// means the add handler.
        /// </summary>
        private bool p_isToggleOn = false;

        public event EventHandler<EventArgs> ToggleChanged;
        public bool IsToggleOn
        {
            get
            {
                return this.p_isToggleOn;
            }
            // ToggleChanged fires only on a real change, so re-asserting the same state on attach
            // raises no event.
            private set
            {
                if (value != this.p_isToggleOn)
                {
                    this.p_isToggleOn = value;
                    this.ToggleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        bool IPartComponentToggle.IsToggleOnAnticipated
        {
            get
            {
                return this.IsToggleOn;
            }
        }


        public DoorPresenceToggleRules Rules
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Unsafe.As does no type check. The cast holds because the constructor only
                // accepts DoorPresenceToggleRules.
                return Unsafe.As<DoorPresenceToggleRules>(base.Rules);
            }
        }

        public DoorPresenceToggle(DoorPresenceToggleRules rules)
            : base(rules)
        {
        }

        protected sealed override void OnPartAttached()
        {
            DoorLocation doorLocation = this.GetDoorLocation();
            if (this.Ship.Doors.HasDoorAt(doorLocation))
            {
                this.IsToggleOn = true;
                this.Ship.Doors.RegisterDoorRemoveHandler(doorLocation, new Action<Door>(this.OnDoorRemoved));
            }
            else
            {
                this.IsToggleOn = false;
                this.Ship.Doors.RegisterDoorAddHandler(doorLocation, new Action<Door>(this.OnDoorAdded));
            }
        }

        /// <summary>
        /// IsToggleOn is read before it is cleared, to pick which handler to unregister. Clearing
        /// it first would always unregister the add handler.
        /// </summary>
        protected sealed override void OnPartDetaching()
        {
            DoorLocation doorLocation = this.GetDoorLocation();
            if (this.IsToggleOn)
            {
                this.IsToggleOn = false;
                this.Ship.Doors.UnregisterDoorRemoveHandler(doorLocation, new Action<Door>(this.OnDoorRemoved));
            }
            else
            {
                this.Ship.Doors.UnregisterDoorAddHandler(doorLocation, new Action<Door>(this.OnDoorAdded));
            }
        }

        /// <summary>
        /// A door has appeared, so the part stops listening for additions and starts listening for
        /// the removal of that door.
        /// </summary>
        private void OnDoorAdded(Door obj)
        {
            this.IsToggleOn = true;
            DoorLocation doorLocation = this.GetDoorLocation();
            this.Ship.Doors.UnregisterDoorAddHandler(doorLocation, new Action<Door>(this.OnDoorAdded));
            this.Ship.Doors.RegisterDoorRemoveHandler(doorLocation, new Action<Door>(this.OnDoorRemoved));
        }

        private void OnDoorRemoved(Door obj)
        {
            this.IsToggleOn = false;
            DoorLocation doorLocation = this.GetDoorLocation();
            this.Ship.Doors.UnregisterDoorRemoveHandler(doorLocation, new Action<Door>(this.OnDoorRemoved));
            this.Ship.Doors.RegisterDoorAddHandler(doorLocation, new Action<Door>(this.OnDoorAdded));
        }

        /// <summary>
        /// Maps the rules' part-relative AdjacentCell to a ship cell using the part's location,
        /// rotation and flip. It then builds the location between that cell and the part's rect.
        /// Attach and detach must see the same transform for unregistration to match registration.
        /// </summary>
        private DoorLocation GetDoorLocation()
        {
            IntVector2 shipRelativeCell = base.Part.Rules.GetShipRelativeCell(Rules.AdjacentCell, base.Part.Location, base.Part.Rotation, base.Part.FlipX);
            return DoorLocation.BetweenRectAndCell(base.Part.Rect, shipRelativeCell);
        }
    }
}
