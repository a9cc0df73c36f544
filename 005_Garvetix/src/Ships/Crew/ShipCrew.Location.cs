using Garvetix.Ships.Doors;
using Halfling.Geometry;

namespace Garvetix.Ships.Crew {
	partial class ShipCrew {
		/// <summary>
		/// Moves the crew to a ship-relative location. Without lerping the previous location equals
		/// the new one, so interpolation snaps. A change of cell is reported to the ship's crew
		/// manager, which keeps its cell map in step, and the current part follows the new cell.
		/// <paramref name="forceUpdate"/> redoes the cell and part bookkeeping even when the
		/// location did not change.
		/// </summary>
		public void SetLocation(Vector2 value, bool lerpFromPrevious = false, bool queueGeometryRefresh = true, bool forceUpdate = false) {
			if(lerpFromPrevious) {
				_prevLoc = p_location;
			} else {
				_prevLoc = value;
			}
			if(value != p_location || forceUpdate) {
				IntVector2 oldCell = Ship.GetCellFromShipLoc(p_location);
				p_location = value;
				if(this.Ship != null) {
					IntVector2 newCell = CurrentCell;
					if(newCell != oldCell) {
						((IShipCrewManagerMembers)this.Ship.Crew).OnCrewCellChanged(this, oldCell, newCell);
					}
					UpdateCurrentPart();
				}
				SetNeedsUpdateQuads(false, queueGeometryRefresh && this.Ship != null);
			}
		}

		/// <summary>
		/// The door the crew holds open at <paramref name="loc"/>: the one on the edge of its cell
		/// ahead in <paramref name="dir"/> once within <paramref name="openDistance"/> of it, or else
		/// the one on the edge behind while still within <paramref name="closeDistance"/>. Cells are
		/// one unit wide; a horizontal door lies on the top edge of its cell, a vertical door on the
		/// left edge. Up is toward smaller Y.
		/// </summary>
		private DoorLocation? GetHeldDoor(TravelDirection dir, Vector2 loc, float openDistance, float closeDistance) {
			IntVector2 cell = Ship.GetCellFromShipLoc(loc);
			float fx = loc.X - cell.X;
			float fy = loc.Y - cell.Y;
			DoorLocation ahead, behind;
			float distAhead, distBehind;
			switch(dir) {
				case TravelDirection.Up:
					ahead = new DoorLocation(cell, DoorOrientation.Horizontal);
					distAhead = fy;
					behind = new DoorLocation(new IntVector2(cell.X, cell.Y + 1), DoorOrientation.Horizontal);
					distBehind = 1f - fy;
					break;
				case TravelDirection.Down:
					ahead = new DoorLocation(new IntVector2(cell.X, cell.Y + 1), DoorOrientation.Horizontal);
					distAhead = 1f - fy;
					behind = new DoorLocation(cell, DoorOrientation.Horizontal);
					distBehind = fy;
					break;
				case TravelDirection.Left:
					ahead = new DoorLocation(cell, DoorOrientation.Vertical);
					distAhead = fx;
					behind = new DoorLocation(new IntVector2(cell.X + 1, cell.Y), DoorOrientation.Vertical);
					distBehind = 1f - fx;
					break;
				case TravelDirection.Right:
					ahead = new DoorLocation(new IntVector2(cell.X + 1, cell.Y), DoorOrientation.Vertical);
					distAhead = 1f - fx;
					behind = new DoorLocation(cell, DoorOrientation.Vertical);
					distBehind = fx;
					break;
				default:
					return null;
			}
			if(distAhead <= openDistance && this.Ship.Doors[ahead] != null) {
				return ahead;
			}
			if(distBehind <= closeDistance && this.Ship.Doors[behind] != null) {
				return behind;
			}
			return null;
		}
	}
}
