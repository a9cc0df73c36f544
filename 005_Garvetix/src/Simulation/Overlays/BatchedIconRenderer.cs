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


		/// <summary>
		/// Queues the icon of <paramref name="obj"/> at <paramref name="location"/> for the next
		/// <see cref="Draw"/>, its alpha and size times <paramref name="alpha"/> and
		/// <paramref name="scale"/>. An object queued twice before a draw keeps its first icon; an
		/// object queued in the same order as last frame keeps its slot, and its quad is rebuilt
		/// only when something changed.
		/// </summary>
		public void QueueIcon(TObject obj, Vector2 location, float alpha, float scale)
		{
			int index = _curCount++;

			if (TryGetIconInfo(obj, index, out IconInfo? info))
			{
				bool updated = !location.Equals(info.Location) || !alpha.Equals(info.Alpha) || !scale.Equals(info.Scale);

				int curIndex = info.Index;
				if (curIndex < index)
				{
					_curCount--;
					return;
				}
				else if (curIndex != index)
				{
					IconInfo oldInfo = _infosByIndex[index];
					info.Index = index;
					oldInfo.Index = curIndex;
					_infosByIndex[index] = info;
					_infosByIndex[curIndex] = oldInfo;
					(_quads[index], _quads[curIndex]) = (_quads[curIndex], _quads[index]);
				}

				if (!updated)
					return;

				info.Location = location;
				info.Alpha = alpha;
				info.Scale = scale;
			}
			else
			{
				info = new IconInfo(obj, location, alpha, scale, index);
				_infosByObj.Add(obj, info);

				if (index >= _infosByIndex.Count)
				{
					_infosByIndex.Add(info);
					_quads.Add();
				}
				else
				{
					// Last frame's occupant of this slot moves to the tail.
					IconInfo oldInfo = _infosByIndex[index];
					oldInfo.Index = _infosByIndex.Count;
					_infosByIndex.Add(oldInfo);
					_infosByIndex[index] = info;
					_quads.Add(_quads[index]);
				}
			}

			Color color = _icon.VertexColor;
			color.A *= alpha;
			_quads[index] = new PivotQuad(Rect.CenteredOn(location, _icon.Size * scale), location, color, _icon.UVRect);
		}

		/// <summary>
		/// Draws the icons queued since the last draw, upright on screen and scaled about their
		/// locations by <paramref name="overlayScale"/>.
		/// </summary>
		public void Draw(SimRoot sim, float overlayScale = 1f)
		{
			RemoveExcess();

			if (_curCount > 0)
			{
				App.Graphics.SetToMaterial(_icon);
				// Pivot quads are counter-rotated by the camera rotation.
				App.Graphics.SetFloat(ShaderConstantIDs.PivotRotate, (float)sim.Camera.Rotation);
				App.Graphics.SetFloat(ShaderConstantIDs.PivotScale, overlayScale);
				_quads.Draw(App.Graphics);
			}

			_curCount = 0;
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
