/*
 * Batches capped lines keyed by an object pair, so that the lines queued in a frame are drawn with
 * one call per sprite, and a line queued again with the same inputs keeps the quads it already
 * has. QueueLine gives each call the next slot. A dictionary and an index-ordered list share the
 * same LineInfo records, and slot i of every quad list belongs to the record at list position i.
 * Draw and Clear trim every line not queued since the last draw and then reset the count, so
 * callers queue a whole frame and then draw it.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Simulation.Overlays
{
	internal class BatchedCappedLineRenderer<TObject1, TObject2> : IDisposable
	{
		private readonly CappedLine _line;

		/// <summary>
		/// Each list exists only when the line has that sprite, and it holds one quad per slot in
		/// the same order as _infosByIndex; every step below skips the null lists.
		/// </summary>
		private readonly GraphicsList<Quad>? _lineQuads;
		private readonly GraphicsList<Quad>? _beginCapQuads;
		private readonly GraphicsList<Quad>? _endCapQuads;

		/// <summary>
		/// Slots below this count were filled since the last Draw or Clear; slots at or above it
		/// still hold last frame's lines.
		/// </summary>
		private int _curCount;

		/// <summary>
		/// Both collections hold the same LineInfo objects, and each record's Index is its position
		/// in the list.
		/// </summary>
		private readonly Dictionary<SourceKey, LineInfo> _infosByObjs = new Dictionary<SourceKey, LineInfo>();
		private readonly List<LineInfo> _infosByIndex = new List<LineInfo>();


		public BatchedCappedLineRenderer(CappedLine line)
		{
			if (line == null)
				throw new ArgumentNullException(nameof(line));

			_line = line;
			if (_line.LineSprite != null)
				_lineQuads = new GraphicsList<Quad>(App.Graphics, 32);
			if (_line.BeginCapSprite != null)
				_beginCapQuads = new GraphicsList<Quad>(App.Graphics, 32);
			if (_line.EndCapSprite != null)
				_endCapQuads = new GraphicsList<Quad>(App.Graphics, 32);
		}


		public void Dispose()
		{
			_lineQuads?.Dispose();
			_beginCapQuads?.Dispose();
			_endCapQuads?.Dispose();
		}


		public void QueueLine(TObject1 obj1, TObject2 obj2, Vector2 loc1, Vector2 loc2, float alpha = 1f, float thicknessCapScale = 1f)
		{
			if (obj1 == null)
				throw new ArgumentNullException(nameof(obj1));
			if (obj2 == null)
				throw new ArgumentNullException(nameof(obj2));

			// Slot numbers follow call order, so a frame that queues the same pairs in the same
			// order finds each pair already in its own slot.
			int index = _curCount++;
			SourceKey key = new SourceKey(obj1, obj2);
			LineInfo info;
			if (TryGetLineInfo(key, index, out info))
			{
				bool updated = !loc1.Equals(info.Location1) || !loc2.Equals(info.Location2) || !alpha.Equals(info.Alpha) || !thicknessCapScale.Equals(info.Thickness);

				int curIndex = info.Index;
				// A record below index was already placed this frame, so a repeated pair keeps its
				// first line and the slot is handed back.
				if (curIndex < index)
				{
					_curCount--;
					return;
				}
				else if (curIndex != index)
				{
					// The pair sits at a later slot, so it swaps with this slot's occupant.
					// Example: last frame queued A then B, and this frame queues B first; at index
					// 0 B is found at slot 1, so B moves to slot 0 and A to slot 1.
					LineInfo oldInfo = _infosByIndex[index];
					info.Index = index;
					oldInfo.Index = curIndex;
					_infosByIndex[index] = info;
					_infosByIndex[curIndex] = oldInfo;

					// A changed line gets new quads at index anyway, so only the displaced
					// occupant's quads need copying to curIndex; an unchanged line swaps instead,
					// so its built quads move with it.
					if (updated)
					{
						if (_lineQuads != null)
							_lineQuads[curIndex] = _lineQuads[index];
						if (_beginCapQuads != null)
							_beginCapQuads[curIndex] = _beginCapQuads[index];
						if (_endCapQuads != null)
							_endCapQuads[curIndex] = _endCapQuads[index];
					}
					else
					{
						if (_lineQuads != null)
							(_lineQuads![curIndex], _lineQuads[index]) = (_lineQuads[index], _lineQuads[curIndex]);
						if (_beginCapQuads != null)
							(_beginCapQuads![curIndex], _beginCapQuads[index]) = (_beginCapQuads[index], _beginCapQuads[curIndex]);
						if (_endCapQuads != null)
							(_endCapQuads![curIndex], _endCapQuads[index]) = (_endCapQuads[index], _endCapQuads[curIndex]);
					}
				}

				if (!updated)
					return;

				info.Location1 = loc1;
				info.Location2 = loc2;
				info.Alpha = alpha;
				info.Thickness = thicknessCapScale;
			}
			else
			{
				info = new LineInfo(obj1, obj2, loc1, loc2, alpha, thicknessCapScale, index);
				_infosByObjs.Add(key, info);

				// Past the end of last frame's lines, the slot is appended with new quads.
				if (index >= _infosByIndex.Count)
				{
					_infosByIndex.Add(info);

					_lineQuads?.Add();
					_beginCapQuads?.Add();
					_endCapQuads?.Add();
				}
				else
				{
					// Otherwise last frame's occupant moves to the tail with a copy of its quads,
					// so it can still be matched later this frame or be trimmed by RemoveExcess.
					LineInfo oldInfo = _infosByIndex[index];
					oldInfo.Index = _infosByIndex.Count;
					_infosByIndex.Add(oldInfo);

					_infosByIndex[index] = info;

					_lineQuads?.Add(_lineQuads![index]);
					_beginCapQuads?.Add(_beginCapQuads![index]);
					_endCapQuads?.Add(_endCapQuads![index]);
				}
			}

			// Only new or changed lines reach this point, and alpha becomes the alpha of the
			// vertex colour.
			Color color = new Color(1f, 1f, 1f, alpha);
			_line.SetQuads(_lineQuads, _beginCapQuads, _endCapQuads, index, loc1, loc2, color, thicknessCapScale);
		}


		public void Draw(SimRoot sim, Color? color = null)
		{
			RemoveExcess();

			if (_curCount > 0)
			{
				if (_lineQuads != null)
					DrawLineSprite(_line.LineSprite!, _lineQuads, color);
				if (_beginCapQuads != null)
					DrawLineSprite(_line.BeginCapSprite!, _beginCapQuads, color);
				if (_endCapQuads != null)
					DrawLineSprite(_line.EndCapSprite!, _endCapQuads, color);
			}

			// Resetting the count makes the next frame's calls start matching from slot 0.
			_curCount = 0;

			void DrawLineSprite(IMaterial sprite, GraphicsList<Quad> quads, Color? color)
			{
				App.Graphics.SetToMaterial(sprite);
				if (color.HasValue)
					App.Graphics.SetColor(color.Value);

				quads.Draw(App.Graphics);
			}
		}


		public void Clear()
		{
			_curCount = 0;
			RemoveExcess();
		}

		/// <summary>
		/// Drops every slot at or above _curCount from the dictionary, the list and each quad list,
		/// which keeps them aligned.
		/// </summary>
		private void RemoveExcess()
		{
			if (_curCount < _infosByIndex.Count)
			{
				for (int i = _curCount; i < _infosByIndex.Count; i++)
				{
					LineInfo info = _infosByIndex[i];
					_infosByObjs.Remove(new SourceKey(info.Obj1, info.Obj2));
				}

				int index = _curCount;
				int removeCount = _infosByIndex.Count - index;
				_infosByIndex.RemoveRange(index, removeCount);
				_lineQuads?.RemoveRange(index, removeCount);
				_beginCapQuads?.RemoveRange(index, removeCount);
				_endCapQuads?.RemoveRange(index, removeCount);
			}
		}

		/// <summary>
		/// Checks the expected slot first, which matches whenever the order is the same as last
		/// frame, and falls back to the dictionary otherwise.
		/// </summary>
		private bool TryGetLineInfo(SourceKey key, int possibleIndex, [MaybeNullWhen(false)] out LineInfo info)
		{
			if (possibleIndex < _infosByIndex.Count)
			{
				LineInfo possibleInfo = _infosByIndex[possibleIndex];
				if (EqualityComparer<TObject1>.Default.Equals(possibleInfo.Obj1, key.Obj1) && EqualityComparer<TObject2>.Default.Equals(possibleInfo.Obj2, key.Obj2))
				{
					info = possibleInfo;
					return true;
				}
			}

			return _infosByObjs.TryGetValue(key, out info);
		}


		/// <summary>
		/// Holds the inputs last used to build a slot's quads, which new calls are compared
		/// against, plus the slot's current position.
		/// </summary>
		private class LineInfo
		{
			public readonly TObject1 Obj1;
			public readonly TObject2 Obj2;

			public Vector2 Location1;
			public Vector2 Location2;
			public float Alpha;
			public float Thickness;

			public int Index;


			public LineInfo(TObject1 obj1, TObject2 obj2, Vector2 loc1, Vector2 loc2, float alpha, float thickness, int index)
			{
				Obj1 = obj1;
				Obj2 = obj2;

				Location1 = loc1;
				Location2 = loc2;
				Alpha = alpha;
				Thickness = thickness;

				Index = index;
			}
		}

		/// <summary>
		/// The combined hash is computed once at construction, and equality uses the default
		/// comparer of each type.
		/// </summary>
		private readonly struct SourceKey : IEquatable<SourceKey>
		{
			public readonly TObject1 Obj1;
			public readonly TObject2 Obj2;
			private readonly int _hashCode;


			public SourceKey(TObject1 obj1, TObject2 obj2)
			{
				Obj1 = obj1;
				Obj2 = obj2;
				_hashCode = HashCode.Combine(obj1, obj2);
			}


			public bool Equals(SourceKey other)
			{
				return EqualityComparer<TObject1>.Default.Equals(Obj1, other.Obj1) && EqualityComparer<TObject2>.Default.Equals(Obj2, other.Obj2);
			}

			public override bool Equals(object? obj)
			{
				return obj is SourceKey other && Equals(other);
			}

			public override int GetHashCode()
			{
				return _hashCode;
			}
		}
	}
}
