using System;
using System.Collections;
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Ships.Crew.Pathing
{
	/// <summary>
	/// A path around a ship for a crewman.
	/// </summary>
	partial class CrewPath : IEnumerator<Vector2>, PathManager.ICrewPathMembers
	{
		public ShipCrew Crew { get; set; }

		object IEnumerator.Current => this.Current;
		public Vector2 Current { get; private set; }
		public float TotalLength { get; private set; }
		public float RemainingLength { get; private set; }
		private readonly List<IntVector2> _gridPath = new();
		private Vector2? _finalPoint;
		private int _nextIndex;

		static CrewPath()
		{
			ObjectPool<CrewPath>.Allocator = new Allocator<CrewPath>(() => new CrewPath());
		}

		private CrewPath()
		{
		}

		public static CrewPath Alloc() => ObjectPool<CrewPath>.Alloc();

		#region IDisposable

		void IDisposable.Dispose()
		{
			// In case the caller didn't enumerate our path, we don't actually clear and dispose our pooled resources
			// right away obviously, but later in our Release method.
		}

		#endregion // IDisposable

		public void Reset()
		{
			this.Current = default;
			// Rewinds to the start without losing the computed length, so the same path can be
			// walked again.
			this.RemainingLength = this.TotalLength;
			this._nextIndex = 0;
		}

		#region Member Management

		List<IntVector2> PathManager.ICrewPathMembers.GetGridPathList() => this._gridPath;

		/// <summary>
		/// Must be called before SetFinalPoint, which adds to the total set here rather than
		/// replacing it.
		/// </summary>
		void PathManager.ICrewPathMembers.SetLength(float length)
		{
			this.TotalLength = length;
			this.RemainingLength = length;
		}

		void PathManager.ICrewPathMembers.SetFinalPoint(Vector2? finalPoint)
		{
			this._finalPoint = finalPoint;
			if (finalPoint.HasValue)
			{
				// Needs at least one grid cell, since it measures from the middle of the last grid
				// cell to the final point. For example, a grid length of 5 with the final point 0.5
				// beyond that middle gives 5.5.
				this.TotalLength += finalPoint.Value.DistanceTo(CellCenter(this._gridPath[^1]));
				this.RemainingLength = this.TotalLength;
			}
		}

		/// <summary>
		/// Resets state before returning to the pool so the next Alloc gets an empty path;
		/// RemainingLength is set again by SetLength.
		/// </summary>
		void PathManager.ICrewPathMembers.OnReleased()
		{
			this._gridPath.Clear();
			this._finalPoint = null;
			this._nextIndex = 0;
			this.Crew = null;
			this.TotalLength = 0f;

			ObjectPool<CrewPath>.Recycle(this);
		}

		#endregion // Member Management
	}
}
