using System.Collections.Generic;
using Halfling.Geometry;

namespace Garvetix.Ships.Crew.Pathing
{
	/// <summary>
	/// Turns a crew path of grid cells into the straight segments that draw it, in ship space:
	/// each run of steps in one direction becomes one segment between the middles of its end
	/// cells. Begin a path, then Plot until IsFinished.
	/// </summary>
	class CrewPathPlotter
	{
		private List<IntVector2>? _path;
		private int _index;

		/// <summary>
		/// Whether every step of the path has been plotted.
		/// </summary>
		public bool IsFinished => _path == null || _index >= _path.Count - 1;

		/// <summary>
		/// Starts plotting <paramref name="path"/>, which is read as it is plotted.
		/// </summary>
		public void Begin(List<IntVector2> path)
		{
			_path = path;
			_index = 0;
		}

		/// <summary>
		/// The next straight segment; a path with fewer than two cells (or a finished one) gives a
		/// segment of no length, which is not valid.
		/// </summary>
		public Segment Plot()
		{
			if (_path == null || _path.Count == 0)
				return default;
			if (IsFinished)
			{
				var last = CellCenter(_path[^1]);
				return new Segment(last, last);
			}

			int start = _index;
			var step = _path[_index + 1] - _path[_index];
			_index++;
			while (_index < _path.Count - 1 && _path[_index + 1] - _path[_index] == step)
				_index++;
			return new Segment(CellCenter(_path[start]), CellCenter(_path[_index]));
		}

		private static Vector2 CellCenter(IntVector2 cell) => new Vector2(cell.X + 0.5f, cell.Y + 0.5f);
	}
}
