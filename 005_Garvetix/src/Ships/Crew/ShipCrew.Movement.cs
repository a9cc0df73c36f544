using Garvetix.Crew;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Ships.Crew {
	partial class ShipCrew {
		/// <summary>
		/// Finds a path to the soul's destination when the crew has none: a destination already
		/// reached counts as arrived, and one that cannot be walked to drops the job after the
		/// update. A destination off this ship (in space, or on another ship) is walked to by way
		/// of the airlock nearest to it that the crew can reach, where the crew leaves the ship on
		/// arriving. A new path is registered with the ship's paths after movement.
		/// </summary>
		void ShipCrewManager.IShipCrewMembers.UpdateDestinationAsync() {
			Destination dest = Soul.Destination;
			if(HasPath || (_updateFlags & UpdateFlags.Stunned) != 0) {
				return;
			}
			if(!dest.HasDestination || CurrentPart == null) {
				return;
			}
			CrewPath path;
			if(dest.SpacePointAnchorShip == this.Ship && dest.SpecificPoint is Vector2 shipPoint) {
				// A point of this ship with no part to walk on (a part still to be built) is
				// reached within the destination's distance, from the cells around it.
				if(Location.DistanceTo(shipPoint) <= dest.Distance) {
					_updateFlags |= UpdateFlags.Arrived;
					return;
				}
				int reach = Mathx.Max((int)Mathx.Ceiling(dest.Distance), 1);
				IntVector2 cell = Ship.GetCellFromShipLoc(shipPoint);
				path = this.Ship.Paths.FindPath(CurrentCell, new IntRect(cell.X - reach, cell.Y - reach, 2 * reach + 1, 2 * reach + 1), true);
			} else {
				if(dest.Part == null || dest.Part.Ship != this.Ship) {
					Vector2? worldPoint = dest.SpacePoint ?? dest.Part?.DetWorldCenter;
					Airlock airlock = worldPoint is Vector2 p ? Airlock.GetNearestOnShip(this.Ship, p, CurrentPart, CurrentCell) : null;
					if(airlock == null) {
						return;
					}
					dest = new Destination(airlock.Part, airlock.LocalEnterExitPoint);
				}
				bool atDestination = dest.SpecificPoint is Vector2 point ? Location == point : CurrentPart == dest.Part;
				if(atDestination) {
					_updateFlags |= UpdateFlags.Arrived;
					return;
				}
				path = this.Ship.Paths.FindPath(CurrentCell, dest, true);
			}
			if(path == null) {
				_updateFlags |= UpdateFlags.UnassignJob;
				return;
			}
			path.Crew = this;
			// The first point is the middle of the cell the crew stands in.
			path.MoveNext();
			_path = path;
			_updateFlags |= UpdateFlags.RegisterPath;
		}

		/// <summary>
		/// Walks along the path for one crew update at the crew's base speed, slowed or sped up
		/// by each part's speed factor (fire, and crew crossing the same cell in a congesting
		/// direction). A stunned crew stands still until its delay has run out. The result goes
		/// to <paramref name="updateData"/>; UpdatePostMovement applies it.
		/// </summary>
		void ShipCrewManager.IShipCrewMembers.UpdateMovementAsync(float dt, ref CrewUpdateData updateData) {
			updateData.NewLocation = Location;
			updateData.NewRotation = Rotation;
			updateData.TravelDirection = TravelDirection.None;
			updateData.AnimationSpeedFactor = 0f;

			if((_updateFlags & UpdateFlags.Stunned) != 0) {
				if(s_stunDelays.TryGetValue(this, out Wrapper<Time> delay)) {
					delay.Value -= dt;
					if(delay.Value > 0f) {
						return;
					}
					s_stunDelays.Remove(this);
				}
				_updateFlags &= ~UpdateFlags.Stunned;
				return;
			}
			if(!HasPath) {
				return;
			}

			float fullStep = Rules.BaseSpeed * dt;
			float timeLeft = 1f;
			Vector2 loc = Location;
			TravelDirection dir = TravelDirection.None;
			while(timeLeft > 0f) {
				Vector2 target = _path.Current;
				float dist = loc.DistanceTo(target);
				if(dist <= 0f) {
					if(!_path.MoveNext()) {
						_updateFlags |= UpdateFlags.Arrived;
						break;
					}
					continue;
				}

				dir = DirectionFromVector(target - loc);
				IntVector2 cell = Ship.GetCellFromShipLoc(loc);
				Part part = this.Ship.Parts[cell, PartRectType.Physical];
				float factor = part?.GetCrewSpeedFactor(GetCongestion(cell, dir), dir, this.Ship.Fires.HasFireAt(cell)) ?? 1f;
				if(factor <= 0f) {
					break;
				}
				float step = fullStep * factor * timeLeft;
				if(step >= dist) {
					timeLeft -= dist / (fullStep * factor);
					loc = target;
				} else {
					loc += (target - loc) * (step / dist);
					timeLeft = 0f;
				}
			}

			updateData.NewLocation = loc;
			updateData.TravelDirection = dir;
			if(loc != Location) {
				updateData.NewRotation = Location.DirectionTo(loc);
				updateData.AnimationSpeedFactor = Location.DistanceTo(loc) / fullStep;
			}
		}

		/// <summary>
		/// 1 when another crew in <paramref name="cell"/> travels in a direction that congests
		/// with <paramref name="dir"/>, else 0.
		/// </summary>
		private float GetCongestion(IntVector2 cell, TravelDirection dir) {
			var crewInCell = this.Ship.Crew.GetCrewAt(cell);
			for(int i = 0; i < crewInCell.Count; i++) {
				ShipCrew other = crewInCell[i];
				if(other != this && AreDirectionsCongesting(dir, other.TravelDirection)) {
					return 1f;
				}
			}
			return 0f;
		}

		/// <summary>
		/// Rebuilds this crew's quads in the ship renderer: where it stands and came from, stamped
		/// with <paramref name="crewTime"/>; the looks and animation too when they changed.
		/// </summary>
		private void UpdateQuads(float crewTime) {
			ShipRenderer renderer = this.Ship.Renderer;

			var dynamicVert = new CrewVertDynamic {
				Center = new Vector3(Location, (float)Rotation),
				FromOffset = new Vector3(_prevLoc - Location, (float)_prevRot - (float)Rotation),
				CrewTime = crewTime,
			};
			renderer.CrewQuadsDynamic.GetRef(_quadsStartIndex) = new CrewQuadDynamic {
				V1 = dynamicVert, V2 = dynamicVert, V3 = dynamicVert, V4 = dynamicVert,
			};

			if((_updateFlags & UpdateFlags.UpdateStaticQuads) != 0) {
				var body = Rules.BodyTypes[Soul.BodyTypeIndex];
				CrewQuadStatic quad = _curAnim switch {
					CrewAnimation.Walk => body.WalkQuadStatic,
					CrewAnimation.Carry => body.CarryQuadStatic,
					CrewAnimation.Operate => body.OperateQuadStatic,
					_ => body.IdleQuadStatic,
				};
				Color shirt = Soul.ShirtColor;
				Color skin = body.SkinColors[Soul.SkinColorIndex];
				Color hair = body.HairColors[Soul.HairColorIndex];
				SetLooks(ref quad.V1, shirt, skin, hair);
				SetLooks(ref quad.V2, shirt, skin, hair);
				SetLooks(ref quad.V3, shirt, skin, hair);
				SetLooks(ref quad.V4, shirt, skin, hair);
				renderer.CrewQuadsStatic.GetRef(_quadsStartIndex) = quad;
			}

			_updateFlags &= ~(UpdateFlags.UpdateQuads | UpdateFlags.UpdateStaticQuads);
		}

		private void SetLooks(ref CrewVertStatic vert, Color shirt, Color skin, Color hair) {
			vert.ShirtColor = shirt;
			vert.SkinColor = skin;
			vert.HairColor = hair;
			vert.AnimStartTime = _curAnimStartTime;
			// The sprite's frame interval, run _curAnimSpeed times as fast.
			vert.AnimInterval /= _curAnimSpeed;
		}
	}
}
