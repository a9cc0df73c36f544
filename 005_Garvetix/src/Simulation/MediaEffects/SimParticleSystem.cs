/*
 * Scene particle system that can capture the back buffer before drawing and routes scene-thread
 * work through its simulation root.
 */
using System;
using Halfling;
using static Halfling.App;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Scene2D;
using Halfling.Scene2D.Particles;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects
{
	internal class SimParticleSystem : SceneParticleSystem
	{
		public SimRoot Sim => base.RootNode as SimRoot;

		public bool CaptureFrontBuffer { get; set; }

		public SimParticleSystem(GraphicsManager gfx, ParticleSystemDef def, bool captureBackBuffer)
			: base(gfx, def)
		{
			this.CaptureFrontBuffer = captureBackBuffer;
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			if (this.CaptureFrontBuffer)
			{
				// Captured just before base.Draw and bound to the CapturedBackBuffer shader
				// constant, so the particles drawn next can sample it. Outside a sim, the miniview
				// flag counts as false.
				Texture value = BackBuffer.Capture(base.RenderBucket, Sim?.Rendering.IsRenderingMiniview ?? false);
				App.Graphics.SetTexture(ShaderConstantIDs.CapturedBackBuffer, value);
			}
			base.Draw(viewport, camera, root, viewRect);
		}

		protected override void ExecuteOnSceneThread(Action action)
		{
			SimRoot sim = Sim;
			if (sim != null)
			{
				sim.EnqueueNonDeterministic(action);
			}
			else
			{
				// Without a SimRoot, the action runs at once on the calling thread.
				action();
			}
		}
	}
}
