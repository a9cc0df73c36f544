/*
 * Pairs each editable team color's display name with a getter and a setter, and shows that color
 * as a radio-style toggle button with a 64×64 swatch. The swatch is centered in the space the
 * toggle mark leaves over, and every state's text goes in the space left beside the swatch.
 */
using System;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Graphics;
using Halfling.Geometry;

namespace Garvetix.Gui.SettingsConfig;

internal partial class AccessibilitySettingsTab : SettingsTab
{
	private class ColorType
	{
		public readonly ITextProvider Name;

		public readonly Func<Halfling.Graphics.Color> GetColor;

		/// <summary>
		/// Takes a nullable color so the pending value can go back to null, which the getters in
		/// GetColorTypes turn into the rules' default.
		/// </summary>
		public readonly Action<Halfling.Graphics.Color?> SetColor;

		public ColorType(ITextProvider name, Func<Halfling.Graphics.Color> getColor, Action<Halfling.Graphics.Color?> setColor)
		{
			Name = name;
			GetColor = getColor;
			SetColor = setColor;
		}
	}

	private class ColorTypeWidget : ToggleButton
	{
		public AccessibilitySettingsTab.ColorType ColorType { get; }

		public WidgetSingleSprite Sprite { get; }

		public ColorTypeWidget(AccessibilitySettingsTab.ColorType colorType)
			: base(Style.Radio)
		{
			if (colorType is null)
			{
				throw new ArgumentNullException("colorType");
			}
			ColorType = colorType;
			base.Height = 64f;
			// The swatch rect is carved out of the area left after the toggle mark, so mark,
			// swatch and label sit side by side.
			InnerRectProvider innerRectProvider = new InnerRectProvider(base.ToggleRectController.RemainderRectProvider)
			{
				InnerRectSize = new Vector2(64f, 64f),
				InnerRectMode = InnerRectMode.Center
			};
			Sprite = new WidgetSingleSprite(innerRectProvider, GameApp.Rules.Menus.ShipColorSprite)
			{
				ScaleMode = SpriteScaleMode.NineSliceInner
			};
			base.Components.Add(Sprite);
			// All four state renderers are redirected so the label never overlaps the swatch,
			// whatever state the button is in.
			base.StateNormalTextRenderer.RectProvider = innerRectProvider.RemainderRectProvider;
			base.StateHighlightedTextRenderer.RectProvider = innerRectProvider.RemainderRectProvider;
			base.StatePressedTextRenderer.RectProvider = innerRectProvider.RemainderRectProvider;
			base.StateDisabledTextRenderer.RectProvider = innerRectProvider.RemainderRectProvider;
		}
	}
}
