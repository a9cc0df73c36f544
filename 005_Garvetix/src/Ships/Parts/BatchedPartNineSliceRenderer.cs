using System;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Parts
{
	/// <summary>
	/// Draws one nine-slice box over each queued part, in world space and turned with the part's
	/// ship (the box the overlay renderer draws around a selected part), batched into one draw call.
	/// Queue the parts each frame, then <see cref="Draw"/>; parts not queued again are dropped.
	/// </summary>
	internal class BatchedPartNineSliceRenderer : IDisposable
	{
		private readonly BatchedNineSliceRenderer<Part> _renderer;


		public BatchedPartNineSliceRenderer(NineSlice nineSlice)
		{
			_renderer = new BatchedNineSliceRenderer<Part>(nineSlice);
		}


		public void Dispose()
		{
			_renderer.Dispose();
		}


		public void QueueNineSlice(Part part, float alpha = 1f)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			Rect bounds = Rect.CenteredOn(part.WorldCenter, part.Size);
			_renderer.QueueNineSlice(part, bounds, part.Ship.Rotation, alpha);
		}


		public void Draw(SimRoot sim, Color? color = null)
		{
			_renderer.Draw(sim, color);
		}


		public void Clear()
		{
			_renderer.Clear();
		}
	}
}
