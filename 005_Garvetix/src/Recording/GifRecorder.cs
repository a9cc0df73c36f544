/*
 * Keeps a rolling set of downscaled screenshots. On each Record call where the capture interval
 * has elapsed, it copies the back buffer, draws it into a small frame and queues that frame. Once
 * the queue holds MaxFrames, old frames leave it and are either disposed or reused. Turning the
 * recorder off, or showing the save media dialog, frees every frame on the next Record call.
 * GetRecordedFrames hands out the queued frames oldest first.
 */
using Halfling;
using System.Collections.Generic;
using Halfling.Gui.Components;
using Halfling.Gui;
using Halfling.Graphics;
using Halfling.Timing;
using Halfling.Logging;
using Halfling.Geometry;
using Garvetix.Gui;

namespace Garvetix.Recording
{
	static partial class GifRecorder
	{
		/// <summary>
		/// Settings are clamped to these ranges before use, so an out-of-range value acts like the
		/// nearest bound.
		/// </summary>
		public const int MIN_SECONDS = 5;
		public const int MAX_SECONDS = 30;

		public const int MIN_FRAMERATE = 10;
		public const int MAX_FRAMERATE = 60;

		public const int MIN_RESOLUTION = 160;
		public const int MAX_RESOLUTION = 640;


		static RenderTarget s_captureTarget;
		static readonly Queue<RenderTarget> s_capturedFrames = new Queue<RenderTarget>();
		static Time s_nextCaptureTime;


		/// <summary>
		/// A frame rate setting of 30 gives one capture every 1/30 second; a setting of 100 is
		/// clamped to 60.
		/// </summary>
		public static Time CaptureInterval =>
			(Time)(1.0 / Mathx.Clamp(Settings.GifRecorderFramerate, MIN_FRAMERATE, MAX_FRAMERATE));

		/// <summary>
		/// How many frames the recording keeps: the last <see cref="Settings.GifRecorderSeconds"/>
		/// seconds at the capture frame rate.
		/// </summary>
		public static int MaxFrames =>
			Mathx.Clamp(Settings.GifRecorderSeconds, MIN_SECONDS, MAX_SECONDS) * Mathx.Clamp(Settings.GifRecorderFramerate, MIN_FRAMERATE, MAX_FRAMERATE);


		/// <summary>
		/// The width comes from the resolution setting and the height keeps the window's aspect
		/// ratio: 320 wide on a 1920 by 1080 window gives ceil(320 × 1080 / 1920) = 180.
		/// </summary>
		public static IntVector2 CaptureSize
		{
			get
			{
				var size = new IntVector2
				{
					X = Mathx.Clamp(Settings.GifRecorderResolution, MIN_RESOLUTION, MAX_RESOLUTION)
				};

				size.Y = (int)Mathx.Ceiling(size.X * ((float)App.Window.Size.Y / App.Window.Size.X));

				return size;
			}
		}


		public static void Record()
		{
			if (!Settings.EnableGifRecorder || SaveMediaDialog.IsDisplayed)
			{
				s_captureTarget?.Dispose();
				s_captureTarget = null;

				while (s_capturedFrames.Count > 0)
				{
					s_capturedFrames.Dequeue().Dispose();
				}

				return;
			}

			if (App.Clock.Time < s_nextCaptureTime) return;

			// Scheduling from the later of the planned time and now keeps a stall from causing a
			// run of catch-up captures. With interval 0.1, planned time 1.0 and clock 1.35, the
			// next capture is due at 1.35 instead of 1.1.
			s_nextCaptureTime = Mathx.Max(s_nextCaptureTime + CaptureInterval, App.Clock.Time);

			App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref s_captureTarget);
			// The full back buffer is copied first and then drawn, scaled down with linear
			// sampling, into the smaller frame.
			App.Graphics.CopyBackBufferTo(s_captureTarget, false);

			var frame = AllocFrame();

			using (App.Graphics.PushRenderTarget(frame))
			using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic()))
			{
				s_captureTarget.SampleMode = TextureSampleMode.Linear;
				App.Graphics.SetToMaterial(s_captureTarget);

				App.Graphics.Draw(new Quad(new Rect(0, 0, 1, 1)));

				App.Graphics.SetToMaterial(null);
			}

			s_capturedFrames.Enqueue(frame);
		}


		/// <summary>
		/// The target of the next frame, of <see cref="CaptureSize"/>. Once the recording holds
		/// <see cref="MaxFrames"/> frames the oldest ones leave it, and the last of them is reused
		/// when it still has the right size.
		/// </summary>
		static RenderTarget AllocFrame()
		{
			var size = CaptureSize;
			RenderTarget? reused = null;
			// A loop is needed because lowering the seconds or frame rate setting can shrink
			// MaxFrames below the queue's count. Going from 300 to 150 with 300 queued removes 151
			// frames, disposing 150 and keeping the last for reuse.
			while (s_capturedFrames.Count >= MaxFrames)
			{
				reused?.Dispose();
				reused = s_capturedFrames.Dequeue();
			}
			// If the resolution setting or the window size has changed, the kept frame no longer
			// fits, so it is disposed and a new target is created.
			if (reused != null && reused.Size == size)
				return reused;

			reused?.Dispose();
			return App.Graphics.CreateRenderTarget(size);
		}


		public static Texture[] GetRecordedFrames(bool reset)
		{
			var frames = new List<Texture>(s_capturedFrames);

			// Clearing does not dispose the frames, so after a reset the caller owns them. Without
			// a reset they stay in the queue, and the recorder may later dispose or reuse them.
			if (reset)
			{
				s_capturedFrames.Clear();
			}

			return frames.ToArray();
		}
	}
}
