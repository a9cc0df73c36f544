/*
 * Batches nine-slice frames keyed by object, each with an optional icon at its centre, so that the
 * frames queued in a frame are drawn with one call for the sprite quads and one for the icons.
 * QueueNineSlice gives each call the next slot and reuses an object's record and quads when its
 * inputs are unchanged. Draw and Clear trim every slot not queued since the last draw, then reset
 * the count. Each slot owns a block of SpriteCount consecutive quads in _spriteQuads and one icon
 * quad.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Simulation.Overlays
{
	internal class BatchedNineSliceRenderer<TObject> : IDisposable
	{
		private readonly NineSlice _nineSlice;
		private readonly ISprite? _icon;

		/// <summary>
		/// Slot i owns quads i*SpriteCount through (i+1)*SpriteCount-1; with 9 sprites, slot 2 owns
		/// quads 18 to 26.
		/// </summary>
		private readonly GraphicsList<Quad> _spriteQuads;
		private readonly GraphicsList<PivotQuad>? _iconQuads;

		private int _curCount;

		private readonly Dictionary<TObject, NineSliceInfo> _infosByObj = new Dictionary<TObject, NineSliceInfo>();
		private readonly List<NineSliceInfo> _infosByIndex = new List<NineSliceInfo>();


		public BatchedNineSliceRenderer(NineSlice nineSlice, ISprite? icon = null)
		{
			if (nineSlice == null)
				throw new ArgumentNullException(nameof(nineSlice));
			// Draw sets a single material for all sprite quads, so a nine-slice built from several
			// materials cannot be batched here.
			if (nineSlice.SingleMaterial == null)
				throw new InvalidOperationException("The specified nine-slice must use a single material.");

			_nineSlice = nineSlice;
			_icon = icon;

			_spriteQuads = new GraphicsList<Quad>(App.Graphics, nineSlice.SpriteCount * 32);

			if (icon != null)
				_iconQuads = new GraphicsList<PivotQuad>(App.Graphics, 32);
		}


		public void Dispose()
		{
			_spriteQuads.Dispose();
			_iconQuads?.Dispose();
		}


		public void QueueNineSlice(TObject obj, Rect rect, Direction rot = default, float alpha = 1f, float iconAlpha = 1f)
		{
			if (obj == null)
				throw new ArgumentNullException(nameof(obj));

			int index = _curCount++;
			int spriteCount = _nineSlice.SpriteCount;

			GraphicsList<Quad> spriteQuads = _spriteQuads;
			GraphicsList<PivotQuad>? iconQuads = _iconQuads;

			if (TryGetNineSliceInfo(obj, index, out NineSliceInfo? info))
			{
				bool updated = !rect.Equals(info.Rect) || !rot.Equals(info.Rot) || !alpha.Equals(info.Alpha) || !iconAlpha.Equals(info.IconAlpha);

				int curIndex = info.Index;
				// An earlier slot means the object was already queued this frame, so its first
				// rect is kept and the slot is handed back.
				if (curIndex < index)
				{
					_curCount--;
					return;
				}
				else if (curIndex != index)
				{
					NineSliceInfo oldInfo = _infosByIndex[index];
					info.Index = index;
					oldInfo.Index = curIndex;
					_infosByIndex[index] = info;
					_infosByIndex[curIndex] = oldInfo;

					// A changed object gets new quads at index, so only the displaced block is
					// copied to curIndex; an unchanged one swaps blocks quad by quad so its built
					// quads move with it.
					if (updated)
					{
						spriteQuads.CopyTo(index * spriteCount, spriteQuads.InternalArray, curIndex * spriteCount, spriteCount);
						if (iconQuads != null)
							iconQuads[curIndex] = iconQuads[index];
					}
					else
					{
						int curIndexI = curIndex * spriteCount;
						int indexI = index * spriteCount;
						for (int s = 0; s < spriteCount; s++)
						{
							int curSpriteIndex = curIndexI + s;
							int spriteIndex = indexI + s;
							(spriteQuads[curSpriteIndex], spriteQuads[spriteIndex]) = (spriteQuads[spriteIndex], spriteQuads[curSpriteIndex]);
						}
						if (iconQuads != null)
							(iconQuads[index], iconQuads[curIndex]) = (iconQuads[curIndex], iconQuads[index]);
					}
				}

				if (!updated)
					return;

				info.Rect = rect;
				info.Rot = rot;
				info.Alpha = alpha;
				info.IconAlpha = iconAlpha;
			}
			else
			{
				info = new NineSliceInfo(obj, rect, rot, alpha, iconAlpha, index);
				_infosByObj.Add(obj, info);

				// Past the end of last frame's objects, a new block of spriteCount quads is
				// appended.
				if (index >= _infosByIndex.Count)
				{
					_infosByIndex.Add(info);
					spriteQuads.AddRange(spriteCount);
					iconQuads?.Add();
				}
				else
				{
					// Otherwise last frame's occupant moves to the tail: the list grows by one
					// block and the occupant's block is copied there before this slot is
					// rewritten.
					NineSliceInfo oldInfo = _infosByIndex[index];
					oldInfo.Index = _infosByIndex.Count;
					_infosByIndex.Add(oldInfo);

					_infosByIndex[index] = info;

					int tailIndex = spriteQuads.Count;
					spriteQuads.AddRange(spriteCount);
					spriteQuads.CopyTo(index * spriteCount, spriteQuads.InternalArray, tailIndex, spriteCount);
					iconQuads?.Add(iconQuads![index]);
				}
			}

			Color color = new Color(1f, 1f, 1f, alpha);
			// Only new or changed objects reach this point, and the nine-slice block starts at
			// index*spriteCount.
			_nineSlice.SetQuads(spriteQuads, index * spriteCount, rect, rot, color);

			if (iconQuads != null)
			{
				// The icon is centred on the rect at its own size, with its pivot at that centre.
				Vector2 iconPos = rect.Center;
				Rect iconRect = Rect.CenteredOn(iconPos, _icon!.Size);

				Color iconColor = _icon.VertexColor;
				iconColor.A *= iconAlpha;
				iconQuads![index] = new PivotQuad(iconRect, iconPos, iconColor, _icon.UVRect);
			}
		}


		public void Draw(SimRoot sim, Color? color = null)
		{
			RemoveExcess();

			if (_curCount > 0)
			{
				App.Graphics.SetToMaterial(_nineSlice.SingleMaterial!);
				if (color.HasValue)
					App.Graphics.SetColor(color.Value);

				_spriteQuads.Draw(App.Graphics);

				// Icons are drawn after the sprite quads with their own material, their pivot
				// rotation set from the camera and the pivot scale fixed at 1.
				if (_iconQuads != null)
				{
					App.Graphics.SetToMaterial(_icon!);
					if (color.HasValue)
						App.Graphics.SetColor(color.Value);

					App.Graphics.SetFloat(ShaderConstantIDs.PivotRotate, (float)sim.Camera.Rotation);
					App.Graphics.SetFloat(ShaderConstantIDs.PivotScale, 1f);

					_iconQuads.Draw(App.Graphics);
				}
			}

			// Resetting the count makes the next frame start matching at slot 0.
			_curCount = 0;
		}

		public void Clear()
		{
			_curCount = 0;
			RemoveExcess();
		}

		private void RemoveExcess()
		{
			if (_curCount < _infosByIndex.Count)
			{
				for (int i = _curCount; i < _infosByIndex.Count; i++)
					_infosByObj.Remove(_infosByIndex[i].Obj);

				int index = _curCount;
				int removeCount = _infosByIndex.Count - index;
				_infosByIndex.RemoveRange(index, removeCount);
				// Sprite quads are trimmed in whole blocks, so the slot counts are scaled by
				// SpriteCount.
				_spriteQuads.RemoveRange(index * _nineSlice.SpriteCount, removeCount * _nineSlice.SpriteCount);
				_iconQuads?.RemoveRange(index, removeCount);
			}
		}

		/// <summary>
		/// Tries the expected slot first and falls back to the dictionary.
		/// </summary>
		private bool TryGetNineSliceInfo(TObject obj, int possibleIndex, [MaybeNullWhen(false)] out NineSliceInfo info)
		{
			if (possibleIndex < _infosByIndex.Count)
			{
				NineSliceInfo possibleInfo = _infosByIndex[possibleIndex];
				if (EqualityComparer<TObject>.Default.Equals(possibleInfo.Obj, obj))
				{
					info = possibleInfo;
					return true;
				}
			}

			return _infosByObj.TryGetValue(obj, out info);
		}


		/// <summary>
		/// Holds the inputs last used to build a slot's quads, plus the slot's current index.
		/// </summary>
		private class NineSliceInfo
		{
			public readonly TObject Obj;

			public Rect Rect;
			public Direction Rot;
			public float Alpha;
			public float IconAlpha;

			public int Index;


			public NineSliceInfo(TObject obj, Rect rect, Direction rot, float alpha, float iconAlpha, int index)
			{
				Obj = obj;

				Rect = rect;
				Rot = rot;
				Alpha = alpha;
				IconAlpha = iconAlpha;

				Index = index;
			}
		}
	}
}
