/*
 * Declares what a ship toolbox provides: active-state flags, render settings and a primary widget,
 * plus default members that implementers may override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation.Cameras;
using Garvetix.Modes.Career.Missions;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Game.Gui
{
	interface IShipToolbox
	{
		bool IsActive { get; }
		
		bool SelfActive { set; }

		public bool ShowShipCardWhenVisible => false;

		/// <summary>
		/// By default every close request is granted at once, returning an already completed task
		/// with true.
		/// </summary>
		public Task<bool> RequestClose() => Task.FromResult(true);

		/// <summary>
		/// By default the rectangle passed by reference is left unchanged.
		/// </summary>
		public void AdjustViewingRect(ref Rect viewRect)
		{ }

		Widget.WidgetRenderSettings RenderSettings { get; }

		Widget PrimaryWidget { get; }
	}
}
