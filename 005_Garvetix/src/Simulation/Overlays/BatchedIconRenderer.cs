using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Simulation.Overlays
{
	/// <summary>
	/// Icon batch sharing the same slot-reuse scheme as the line and nine-slice renderers, keyed by
	/// a single object.
	/// </summary>
	internal class BatchedIconRenderer<TObject> : IDisposable
	{
		private readonly ISprite _icon;
		private readonly GraphicsList<PivotQuad> _quads = new GraphicsList<PivotQuad>(App.Graphics, 32);

		private int _curCount;

		private readonly Dictionary<TObject, IconInfo> _infosByObj = new Dictionary<TObject, IconInfo>();
		private readonly List<IconInfo> _infosByIndex = new List<IconInfo>();


		public BatchedIconRenderer(ISprite icon)
		{
			if (icon == null)
				throw new ArgumentNullException(nameof(icon));

			_icon = icon;
		}


		public void Dispose()
		{
			_quads.Dispose();
		}


		public void Clear()
		{
			_curCount = 0;
			RemoveExcess();
		}

		/// <summary>
		/// Drops entries at or past _curCount along with their quads so slot i still matches
		/// _infosByIndex[i].
		/// </summary>
		private void RemoveExcess()
		{
			if (_curCount < _infosByIndex.Count)
			{
				for (int i = _curCount; i < _infosByIndex.Count; i++)
					_infosByObj.Remove(_infosByIndex[i].Obj);

				int index = _curCount;
				int removeCount = _infosByIndex.Count - index;
				_infosByIndex.RemoveRange(index, removeCount);
				_quads.RemoveRange(index, removeCount);
			}
		}

		/// <summary>
		/// Tries the slot the object held at this position first, then the dictionary.
		/// </summary>
		private bool TryGetIconInfo(TObject obj, int possibleIndex, [MaybeNullWhen(false)] out IconInfo info)
		{
			if (possibleIndex < _infosByIndex.Count)
			{
				IconInfo possibleInfo = _infosByIndex[possibleIndex];
				if (EqualityComparer<TObject>.Default.Equals(possibleInfo.Obj, obj))
				{
					info = possibleInfo;
					return true;
				}
			}

			return _infosByObj.TryGetValue(obj, out info);
		}


		private class IconInfo
		{
			public readonly TObject Obj;

			public Vector2 Location;
			public float Alpha;
			public float Scale;

			public int Index;


			public IconInfo(TObject obj, Vector2 location, float alpha, float scale, int index)
			{
				Obj = obj;

				Location = location;
				Alpha = alpha;
				Scale = scale;

				Index = index;
			}
		}
	}
}
