using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Graphics.Text;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Logic;

namespace Garvetix.Game.Tutorials
{
	class TutorialButton : SelectableButton
	{
		public TutorialPageRules Page
		{
			get;
		}

		public TutorialButton(TutorialPageRules page)
		{
			if (page == null)
			{
				throw new ArgumentNullException(nameof(page));
			}

			Page = page;
			// The button text comes from the page's title key.
			TextProvider = page.TitleKey;

			// Selection controller setup
			SelectionController.EnableDeselect = true;

			// Normal state (no alpha due to inheritance)
			StateNormalNineSlice.Flags = NineSliceFlags.NoAlpha;
			// NoAlpha plus a half-alpha vertex color gives each state a translucent grey center,
			// with a different shade per state.
			StateNormalNineSlice.CenterSprite.VertexColor = new Color(0.25f, 0.25f, 0.25f, 0.5f);

			// Highlighted state (no alpha due to inheritance)
			StateHighlightedNineSlice.Flags = NineSliceFlags.NoAlpha;
			StateHighlightedNineSlice.CenterSprite.VertexColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);

			// Pressed state (no alpha due to inheritance)
			StatePressedNineSlice.Flags = NineSliceFlags.NoAlpha;
			StatePressedNineSlice.CenterSprite.VertexColor = new Color(0.5f, 0.5f, 0.5f, 0.75f);

			// Disabled state (no alpha due to inheritance)
			StateDisabledNineSlice.Flags = NineSliceFlags.NoAlpha;
			StateDisabledNineSlice.CenterSprite.VertexColor = new Color(0, 0, 0, 0.5f);

			// AutoSize setup.
			AutoSize.AutoWidthMode = AutoSizeMode.ContentFixed;

			// Normal state text setup.
			StateNormalTextRenderer.Padding = new Borders(5f, 0f, 10f, 0f);
			StateNormalTextRenderer.HAlignment = HAlignment.Left;
			StateNormalTextRenderer.AutoWrap = false;

			// Highlighted state text setup.
			StateHighlightedTextRenderer.Padding = new Borders(5f, 0f, 10f, 0f);
			StateHighlightedTextRenderer.HAlignment = HAlignment.Left;
			StateHighlightedTextRenderer.AutoWrap = false;

			// Pressed state text setup.
			StatePressedTextRenderer.Padding = new Borders(5f, 0f, 10f, 0f);
			StatePressedTextRenderer.HAlignment = HAlignment.Left;
			StatePressedTextRenderer.AutoWrap = false;

			// Disabled state text setup.
			StateDisabledTextRenderer.Padding = new Borders(5f, 0f, 10f, 0f);
			StateDisabledTextRenderer.HAlignment = HAlignment.Left;
			StateDisabledTextRenderer.AutoWrap = false;

			// Some setup.
			Height = 28;
			// The per-frame color changes made in OnBeforeDraw go through these render settings.
			RenderSettings.PerformanceMode = RenderPerformanceMode.PreferPerformance;
			BeforeFrameDraw += OnBeforeDraw;

		}

		#region Private Methods

		/// <summary>
		/// Makes the button light up if the player hasn't seen it yet.
		/// </summary>
		private void OnBeforeDraw(object sender, EventArgs e)
		{
			// Only unselected buttons pulse, and only while the page has not been seen or has been
			// replayed since it was seen.
			if (!IsSelected && (Page.State == TutorialPageState.NotSeen || Page.State == TutorialPageState.ReplayedSinceSeen))
			{
				// Lighten and darken the color over time.
				float darken = Mathx.Wave((float)App.Clock.Time, 1);
				// The color scale swings between white and (3, 2, 1), brightening red most and
				// blue not at all, once per wave period of the clock.
				RenderSettings.ColorScale = Color.Lerp(Color.White, new Color(3, 2, 1), darken);
			}
			else
			{
				// Draw it normally.
				RenderSettings.ColorScale = Color.White;
			}
		}

		#endregion

	}
}
