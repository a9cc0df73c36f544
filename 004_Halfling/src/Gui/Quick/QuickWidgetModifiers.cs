using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Menus;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Graphics.Text;
using Halfling.Input;
using System.Collections.Concurrent;
using System.Linq;

namespace Halfling.Gui.Quick
{
   /// <summary>
   /// Modifier extensions for widgets used with <see cref="QuickUserInterfaceSceneComponent"/>.
   /// </summary>
   public static partial class QuickWidgetModifiers
   {
      /// <summary>
      /// Sets the debug name on the widget.
      /// </summary>
      /// <param name="name"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> DebugName(string name)
      {
         return new WidgetNameModifier(name);
      }

      /// <summary>
      /// Sets the normalized rect on a widget.
      /// </summary>
      /// <param name="rect"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Rect(Rect rect)
      {
         return new WidgetRectModifier(rect);
      }

      /// <summary>
      /// Sets the normalized rect on a widget.
      /// </summary>
      /// <param name="x"></param>
      /// <param name="y"></param>
      /// <param name="width"></param>
      /// <param name="height"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Rect(float x, float y, float width, float height)
      {
         // The arguments are x, y, width and height, not the four edges; Left, Right, Top and
         // Bottom set single edges.
         return new WidgetRectModifier(new Rect(x, y, width, height));
      }

      /// <summary>
      /// Sets the normalized location of a widget.
      /// </summary>
      /// <param name="loc"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Location(Vector2 loc)
      {
         return new WidgetLocationModifier(loc);
      }

      /// <summary>
      /// Sets the normalized location of a widget.
      /// </summary>
      /// <param name="x"></param>
      /// <param name="y"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Location(float x, float y)
      {
         return new WidgetLocationModifier(new Vector2(x, y));
      }

      /// <summary>
      /// Sets the normalized size of a widget.
      /// </summary>
      /// <param name="size"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Size(Vector2 size)
      {
         return new WidgetSizeModifier(size);
      }

      /// <summary>
      /// Sets the normalized size of a widget.
      /// </summary>
      /// <param name="width"></param>
      /// <param name="height"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Size(float width, float height)
      {
         return new WidgetSizeModifier(new Vector2(width, height));
      }

      /// <summary>
      /// Sets the normalized x position of a widget.
      /// </summary>
      /// <param name="x"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> X(float x)
      {
         return new WidgetXModifier(x);
      }

      /// <summary>
      /// Sets the normalized y position of a widget.
      /// </summary>
      /// <param name="y"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Y(float y)
      {
         return new WidgetYModifier(y);
      }

      /// <summary>
      /// Sets the normalized width of a widget.
      /// </summary>
      /// <param name="width"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Width(float width)
      {
         return new WidgetWidthModifier(width);
      }

      /// <summary>
      /// Sets the normalized height of a widget.
      /// </summary>
      /// <param name="height"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Height(float height)
      {
         return new WidgetHeightModifier(height);
      }

      /// <summary>
      /// Sets the normalized left side of a widget.
      /// </summary>
      /// <param name="left"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Left(float left)
      {
         return new WidgetLeftModifier(left);
      }

      /// <summary>
      /// Sets the normalized right side of a widget.
      /// </summary>
      /// <param name="right"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Right(float right)
      {
         return new WidgetRightModifier(right);
      }

      /// <summary>
      /// Sets the normalized top side of a widget.
      /// </summary>
      /// <param name="top"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Top(float top)
      {
         return new WidgetTopModifier(top);
      }

      /// <summary>
      /// Sets the normalized bottom side of a widget.
      /// </summary>
      /// <param name="bottom"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Bottom(float bottom)
      {
         return new WidgetBottomModifier(bottom);
      }

      /// <summary>
      /// Sets the anchor rectangle of a widget.
      /// </summary>
      /// <param name="anchorRect"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> AnchorRect(Rect anchorRect)
      {
         return new WidgetAnchorRectModifier(anchorRect);
      }

      /// <summary>
      /// Sets the normalized rect on a widget.
      /// </summary>
      /// <param name="percentileRect"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileRect(Rect percentileRect)
      {
         return new WidgetPercentileRectModifier(percentileRect);
      }

      /// <summary>
      /// Sets the normalized rect on a widget.
      /// </summary>
      /// <param name="percentileX"></param>
      /// <param name="percentileY"></param>
      /// <param name="percentileWidth"></param>
      /// <param name="percentileHeight"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileRect(float percentileX, float percentileY, float percentileWidth, float percentileHeight)
      {
         // Same x, y, width, height order as Rect, taken as percentile values.
         return new WidgetPercentileRectModifier(new Rect(percentileX, percentileY, percentileWidth, percentileHeight));
      }

      /// <summary>
      /// Sets the normalized location of a widget.
      /// </summary>
      /// <param name="percentileLoc"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileLocation(Vector2 percentileLoc)
      {
         return new WidgetPercentileLocationModifier(percentileLoc);
      }

      /// <summary>
      /// Sets the normalized location of a widget.
      /// </summary>
      /// <param name="percentileX"></param>
      /// <param name="percentileY"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileLocation(float percentileX, float percentileY)
      {
         // Combines the two percentile values into one vector for the location modifier.
         return new WidgetPercentileLocationModifier(new Vector2(percentileX, percentileY));
      }

      /// <summary>
      /// Sets the normalized size of a widget.
      /// </summary>
      /// <param name="percentileSize"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileSize(Vector2 percentileSize)
      {
         return new WidgetPercentileSizeModifier(percentileSize);
      }

      /// <summary>
      /// Sets the normalized size of a widget.
      /// </summary>
      /// <param name="percentileWidth"></param>
      /// <param name="percentileHeight"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileSize(float percentileWidth, float percentileHeight)
      {
         // Combines the two percentile values into one vector for the size modifier.
         return new WidgetPercentileSizeModifier(new Vector2(percentileWidth, percentileHeight));
      }

      /// <summary>
      /// Sets the normalized x position of a widget.
      /// </summary>
      /// <param name="percentileX"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileX(float percentileX)
      {
         return new WidgetPercentileXModifier(percentileX);
      }

      /// <summary>
      /// Sets the normalized y position of a widget.
      /// </summary>
      /// <param name="percentileY"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileY(float percentileY)
      {
         return new WidgetPercentileYModifier(percentileY);
      }

      /// <summary>
      /// Sets the normalized width of a widget.
      /// </summary>
      /// <param name="percentileWidth"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileWidth(float percentileWidth)
      {
         return new WidgetPercentileWidthModifier(percentileWidth);
      }

      /// <summary>
      /// Sets the normalized height of a widget.
      /// </summary>
      /// <param name="percentileHeight"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileHeight(float percentileHeight)
      {
         return new WidgetPercentileHeightModifier(percentileHeight);
      }

      /// <summary>
      /// Sets the normalized left side of a widget.
      /// </summary>
      /// <param name="percentileLeft"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileLeft(float percentileLeft)
      {
         return new WidgetPercentileLeftModifier(percentileLeft);
      }

      /// <summary>
      /// Sets the normalized right side of a widget.
      /// </summary>
      /// <param name="percentileRight"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileRight(float percentileRight)
      {
         return new WidgetPercentileRightModifier(percentileRight);
      }

      /// <summary>
      /// Sets the normalized top side of a widget.
      /// </summary>
      /// <param name="percentileTop"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileTop(float percentileTop)
      {
         return new WidgetPercentileTopModifier(percentileTop);
      }

      /// <summary>
      /// Sets the normalized bottom side of a widget.
      /// </summary>
      /// <param name="percentileBottom"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> PercentileBottom(float percentileBottom)
      {
         return new WidgetPercentileBottomModifier(percentileBottom);
      }

      /// <summary>
      /// Sets whether the widget accepts input.
      /// </summary>
      /// <param name="inputEnabled"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> InputEnabled(bool inputEnabled)
      {
         // Builds a new modifier per call. The InputDisabled field below holds one instance shared
         // by every widget that uses it, as do the other static readonly modifiers in this class,
         // so any state such an object keeps is seen by all of those widgets.
         return new WidgetInputEnabledModifier(inputEnabled);
      }

      /// <summary>
      /// Widget will not accept input.
      /// </summary>
      public static readonly IQuickWidgetModifier<Widget> InputDisabled = new WidgetInputEnabledModifier(false);

      /// <summary>
      /// Sets the dock mode of a widget.
      /// </summary>
      /// <param name="dockMode"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Dock(DockMode dockMode)
      {
         return new WidgetDockModeModifier(dockMode);
      }

      /// <summary>
      /// Widget will be auto-sized horizontally.
      /// </summary>
      public static readonly IQuickWidgetModifier<Widget> AutoWidth = new WidgetAutoWidthModeModifier(AutoSizeMode.Enable);

      /// <summary>
      /// Widget will be auto-sized vertically.
      /// </summary>
      public static readonly IQuickWidgetModifier<Widget> AutoHeight = new WidgetAutoHeightModeModifier(AutoSizeMode.Enable);

      /// <summary>
      /// Widget's size will not be auto-adjusted horizontally.
      /// </summary>
      public static readonly IQuickWidgetModifier<Widget> DisableAutoWidth = new WidgetAutoWidthModeModifier(AutoSizeMode.Disable);

      /// <summary>
      /// Widget's size will not be auto-adjusted vertically.
      /// </summary>
      public static readonly IQuickWidgetModifier<Widget> DisableAutoHeight = new WidgetAutoHeightModeModifier(AutoSizeMode.Disable);

      /// <summary>
      /// Sets the minimum width used for auto-width adjustments.
      /// </summary>
      /// <param name="minAutoWidth"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> MinAutoWidth(float minAutoWidth)
      {
         return new WidgetMinAutoWidthModifier(minAutoWidth);
      }

      /// <summary>
      /// Sets the maximum width used for auto-width adjustments.
      /// </summary>
      /// <param name="maxAutoWidth"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> MaxAutoWidth(float maxAutoWidth)
      {
         return new WidgetMaxAutoWidthModifier(maxAutoWidth);
      }

      /// <summary>
      /// Sets the minimum height used for auto-height adjustments.
      /// </summary>
      /// <param name="minAutoHeight"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> MinAutoHeight(float minAutoHeight)
      {
         return new WidgetMinAutoHeightModifier(minAutoHeight);
      }

      /// <summary>
      /// Sets the maximum height used for auto-height adjustments.
      /// </summary>
      /// <param name="maxAutoHeight"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> MaxAutoHeight(float maxAutoHeight)
      {
         return new WidgetMaxAutoHeightModifier(maxAutoHeight);
      }

      /// <summary>
      /// Sets the padding of the width (horizontal spacing) for auto-width adjustments.
      /// </summary>
      /// <param name="widthPadding"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> AutoWidthPadding(float widthPadding)
      {
         return new WidgetAutoWidthPaddingModifier(widthPadding);
      }

      /// <summary>
      /// Sets the padding of the height (vertical spacing) for auto-height adjustments.
      /// </summary>
      /// <param name="heightPadding"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> AutoheightPadding(float heightPadding)
      {
         return new WidgetAutoHeightPaddingModifier(heightPadding);
      }

      /// <summary>
      /// Sets the anchor of the auto-size adjustments when the widget is resized.
      /// </summary>
      /// <param name="autoSizeAnchor"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> AutoSizeAnchor(Vector2 autoSizeAnchor)
      {
         return new WidgetAutoSizeAnchorModifier(autoSizeAnchor);
      }

      /// <summary>
      /// Sets the anchor of the auto-size adjustments when the widget is resized.
      /// </summary>
      /// <param name="x"></param>
      /// <param name="y"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> AutoSizeAnchor(float x, float y)
      {
         // x and y are combined into a single anchor vector.
         return new WidgetAutoSizeAnchorModifier(new Vector2(x, y));
      }

      /// <summary>
      /// Sets the rotation at which the widget will be drawn.
      /// </summary>
      /// <param name="rot"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> Rotation(Angle rot)
      {
         return new WidgetRenderRotationModifier(rot);
      }

      /// <summary>
      /// Sets the color scale at which the widget will be drawn.
      /// </summary>
      /// <param name="color"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> ColorScale(Color color)
      {
         return new WidgetRenderColorScaleModifier(color);
      }

      /// <summary>
      /// Sets the color scale at which the widget will be drawn.
      /// </summary>
      /// <param name="r"></param>
      /// <param name="g"></param>
      /// <param name="b"></param>
      /// <param name="a"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> ColorScale(float r, float g, float b, float a)
      {
         return new WidgetRenderColorScaleModifier(new Color(r, g, b, a));
      }

      /// <summary>
      /// Sets the color scale at which the widget will be drawn.
      /// </summary>
      /// <param name="r"></param>
      /// <param name="g"></param>
      /// <param name="b"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> ColorScale(float r, float g, float b)
      {
         // The three-component form fixes alpha at 1.
         return new WidgetRenderColorScaleModifier(new Color(r, g, b, 1));
      }

      /// <summary>
      /// Widget will be drawn without its nine-slice background.
      /// </summary>
      public static readonly IQuickWidgetModifier<Widget> HideBackground = new StaticWidgetNineSliceFlagsModifier(NineSliceFlags.None);

      /// <summary>
      /// Sets the widget's tool tip to the text.
      /// </summary>
      /// <param name="toolTip"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> ToolTip(string toolTip)
      {
         return new WidgetToolTipTextModifier(toolTip);
      }

      /// <summary>
      /// Sets the text font on a label.
      /// </summary>
      /// <param name="font"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextFont(Font font)
      {
         return new LabelFontModifier(font);
      }

      /// <summary>
      /// Sets the text color.
      /// </summary>
      /// <param name="color"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextColor(Color color)
      {
         return new LabelColorModifier(color);
      }

      /// <summary>
      /// Sets the text color.
      /// </summary>
      /// <param name="r"></param>
      /// <param name="g"></param>
      /// <param name="b"></param>
      /// <param name="a"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextColor(float r, float g, float b, float a)
      {
         return new LabelColorModifier(new Color(r, g, b, a));
      }

      /// <summary>
      /// Sets the text color.
      /// </summary>
      /// <param name="r"></param>
      /// <param name="g"></param>
      /// <param name="b"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextColor(float r, float g, float b)
      {
         // Alpha fixed at 1, as in the three-component ColorScale.
         return new LabelColorModifier(new Color(r, g, b, 1));
      }

      /// <summary>
      /// Sets the text background color.
      /// </summary>
      /// <param name="backgroundColor"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextBackgroundColor(Color backgroundColor)
      {
         return new LabelBackgroundColorModifier(backgroundColor);
      }

      /// <summary>
      /// Sets the text background color.
      /// </summary>
      /// <param name="r"></param>
      /// <param name="g"></param>
      /// <param name="b"></param>
      /// <param name="a"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextBackgroundColor(float r, float g, float b, float a)
      {
         return new LabelBackgroundColorModifier(new Color(r, g, b, a));
      }

      /// <summary>
      /// Sets the text background color.
      /// </summary>
      /// <param name="r"></param>
      /// <param name="g"></param>
      /// <param name="b"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextBackgroundColor(float r, float g, float b)
      {
         // Alpha fixed at 1, as in the three-component TextColor.
         return new LabelBackgroundColorModifier(new Color(r, g, b, 1));
      }

      /// <summary>
      /// Sets the text size.
      /// </summary>
      /// <param name="fontSize"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> FontSize(int fontSize)
      {
         return new LabelFontSizeModifier(fontSize);
      }

      /// <summary>
      /// Sets the text style.
      /// </summary>
      /// <param name="fontStyle"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> FontStyle(FontStyle fontStyle)
      {
         return new LabelFontStyleModifier(fontStyle);
      }

      /// <summary>
      /// Sets the text style to bold.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> Bold = new LabelBoldModifier(true);

      /// <summary>
      /// Sets the text style to italic.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> Italic = new LabelItalicModifier(true);

      /// <summary>
      /// Sets the text style to underline.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> Underline = new LabelUnderlineModifier(true);

      /// <summary>
      /// Sets the text style to strikeout.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> Strikeout = new LabelStrikeoutModifier(true);

      /// <summary>
      /// Sets the horizontal alignment of the text within the label.
      /// </summary>
      /// <param name="hAlignment"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextHAlignment(HAlignment hAlignment)
      {
         return new LabelHAlignmentModifier(hAlignment);
      }

      /// <summary>
      /// Sets text horizontal alignment to left.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> TextAlignLeft = new LabelHAlignmentModifier(HAlignment.Left);

      /// <summary>
      /// Sets text horizontal alignment to center.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> TextCenterHorizontal = new LabelHAlignmentModifier(HAlignment.Center);

      /// <summary>
      /// Sets text horizontal alignment to right.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> TextAlignRight = new LabelHAlignmentModifier(HAlignment.Right);

      /// <summary>
      /// Sets the vertical alignment of the text within the label.
      /// </summary>
      /// <param name="vAlignment"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextVAlignment(VAlignment vAlignment)
      {
         return new LabelVAlignmentModifier(vAlignment);
      }

      /// <summary>
      /// Sets text vertical alignment to top.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> TextAlignTop = new LabelVAlignmentModifier(VAlignment.Top);

      /// <summary>
      /// Sets text vertical alignment to center.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> TextCenterVertical = new LabelVAlignmentModifier(VAlignment.Center);

      /// <summary>
      /// Sets text vertical alignment to bottom.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> TextAlignBotton = new LabelVAlignmentModifier(VAlignment.Bottom);

      /// <summary>
      /// Sets the padding between the text and the sides of the label.
      /// </summary>
      /// <param name="textPadding"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextPadding(Borders textPadding)
      {
         return new LabelPaddingModifier(textPadding);
      }

      /// <summary>
      /// Sets the padding between the text and the sides of the label.
      /// </summary>
      /// <param name="left"></param>
      /// <param name="top"></param>
      /// <param name="right"></param>
      /// <param name="bottom"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextPadding(float left, float top, float right, float bottom)
      {
         // The arguments go to Borders in left, top, right, bottom order.
         return new LabelPaddingModifier(new Borders(left, top, right, bottom));
      }

      /// <summary>
      /// Sets the padding between the text and the sides of the label.
      /// </summary>
      /// <param name="textPadding"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Label> TextPadding(float textPadding)
      {
         return new LabelPaddingModifier(new Borders(textPadding));
      }

      /// <summary>
      /// Sets text to be wrapped.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> WrapText = new LabelOversizeModeModifier(OversizeMode.Wrap);

      /// <summary>
      /// The text size will be compressed so the whole string fits within the label.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> ShrinkText = new LabelOversizeModeModifier(OversizeMode.Shrink);

      /// <summary>
      /// Enables XML formatting of the text.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> XmlFormatting = new LabelXmlFormattingModifier(true);

      /// <summary>
      /// Sets text to be clipped.
      /// </summary>
      public static readonly IQuickWidgetModifier<Label> ClipText = new LabelClipModifier(true);

      /// <summary>
      /// Sets the desired size of the image that will be rendered.
      /// </summary>
      /// <param name="desiredSize"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<IImageWidget> DesiredImageSize(Vector2 desiredSize)
      {
         return new ImageDesiredSizeModifier(desiredSize);
      }

      /// <summary>
      /// Sets the scale mode that the image will be rendered with.
      /// </summary>
      /// <param name="scaleMode"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<IImageWidget> ImageScaleMode(SpriteScaleMode scaleMode)
      {
         return new ImageScaleModeModifier(scaleMode);
      }

      /// <summary>
      /// Clips the image to the sixe of the widget.
      /// </summary>
      public static readonly IQuickWidgetModifier<IImageWidget> ClipImage = new ImageClippedModifier(true);

      /// <summary>
      /// Sets the hotkey on a button.
      /// </summary>
      /// <param name="hotkey"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Button> Hotkey(IInputButton hotkey)
      {
         // Uses the input button as given; it neither reads nor fills the hotkey cache, so the
         // key-based overloads never hand it to other buttons.
         return new ButtonHotkeyModifier(hotkey);
      }

      /// <summary>
      /// Sets the hotkey on a button.
      /// </summary>
      /// <param name="key"></param>
      /// <param name="exclusiveModifiers"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Button> Hotkey(Key key, bool exclusiveModifiers = true)
      {
         // Wraps the single key in a new array so it goes through the shared cache.
         // exclusiveModifiers defaults to true, as in every key-based overload.
         return Hotkey(new[] {key}, exclusiveModifiers);
      }

      /// <summary>
      /// Sets the hotkey on a button.
      /// </summary>
      /// <param name="key1"></param>
      /// <param name="key2"></param>
      /// <param name="exclusiveModifiers"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Button> Hotkey(Key key1, Key key2, bool exclusiveModifiers = true)
      {
         // Same as the single-key form. Key order matters for the cache, so this pair and the
         // reversed pair map to different hotkeys.
         return Hotkey(new[] {key1, key2}, exclusiveModifiers);
      }

      /// <summary>
      /// Sets the hotkey on a button.
      /// </summary>
      /// <param name="key1"></param>
      /// <param name="key2"></param>
      /// <param name="key3"></param>
      /// <param name="exclusiveModifiers"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Button> Hotkey(Key key1, Key key2, Key key3, bool exclusiveModifiers = true)
      {
         // Same as the two-key form with a third key appended to the sequence.
         return Hotkey(new[] {key1, key2, key3}, exclusiveModifiers);
      }

      /// <summary>
      /// Sets the hotkey on a button.
      /// </summary>
      /// <param name="keys"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Button> Hotkey(params Key[] keys)
      {
         // Always passes true for exclusiveModifiers. When the caller hands in an existing array
         // rather than separate keys, that array itself becomes the cache key.
         return Hotkey(keys, true);
      }

      /// <summary>
      /// Sets the hotkey on a button.
      /// </summary>
      /// <param name="keys"></param>
      /// <param name="exclusiveModifiers"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Button> Hotkey(Key[] keys, bool exclusiveModifiers = true)
      {
         // The key array is held by reference, not copied. The overloads taking separate keys
         // build a fresh array. An array passed here directly becomes part of the cache key and
         // must not be changed afterwards, or its entry can no longer be found.
         var hk = new HotkeyKey(keys, exclusiveModifiers);
         // Hotkeys are cached by key sequence and exclusive-modifiers flag. Every button built
         // from the same keys gets the same InputButton, and App.Keyboard.CreateHotkey runs once
         // per distinct combination. If two threads race on a new combination, the factory can run
         // twice; ConcurrentDictionary keeps one result and returns that one to both callers.
         var hotkey = s_hotkeys.GetOrAdd(hk, k => App.Keyboard.CreateHotkey(k.Keys, k.ExclusiveModifiers));
         // Each call gets its own modifier object, but buttons with the same keys share the one
         // cached InputButton.
         return new ButtonHotkeyModifier(hotkey);
      }

      /// <summary>
      /// Key for the hotkey cache. Two keys are equal only when they hold the same keys in the same
      /// order and the same exclusive flag. So (key1, key2) and (key2, key1) create two separate
      /// hotkeys, and a repeated key makes a different entry than the key on its own.
      /// </summary>
      private readonly partial struct HotkeyKey
      {
         public HotkeyKey(Key[] keys, bool exclusiveModifiers)
         {
            Keys = keys;
            ExclusiveModifiers = exclusiveModifiers;
         }

         public bool Equals(HotkeyKey other)
         {
            // SequenceEqual compares the lengths and then each element in order.
            return Keys.SequenceEqual(other.Keys) && ExclusiveModifiers == other.ExclusiveModifiers;
         }

         /// <summary>
         /// The dictionary's default comparer reaches the typed Equals through this override.
         /// Without it, the struct's default equality would compare the array references, and two
         /// calls with equal but separate arrays would each create their own hotkey.
         /// </summary>
         public override bool Equals(object obj)
         {
            if (obj is HotkeyKey other)
            {
               return Equals(other);
            }

            return false;
         }

         /// <summary>
         /// Must agree with Equals, so it is order-sensitive over the key values and seeded by the
         /// flag. bool.GetHashCode is 1 for true and 0 for false, so the seed is 397 or 0. Example,
         /// exclusive with key values 2 then 3: 397, then 397*31+2 = 12309, then 12309*31+3 =
         /// 381582. Swapped, 3 then 2: 12310, then 381612.
         /// </summary>
         public override int GetHashCode()
         {
            // Lets the multiply-and-add wrap around on long key lists instead of throwing when
            // overflow checking is turned on for the project.
            unchecked
            {
               var hashCode = (397 * ExclusiveModifiers.GetHashCode());
               // A null key array hashes to the seed alone, the same as an empty one.
               if (Keys != null)
               {
                  foreach (var key in Keys)
                  {
                     hashCode = (hashCode * 31) + ((int)key).GetHashCode();
                  }
               }

               return hashCode;
            }
         }
      }

      /// <summary>
      /// Shared by all callers for the life of the process. Nothing in this class removes an entry,
      /// so each distinct combination created here stays in the map. ConcurrentDictionary lets
      /// Hotkey be called from several threads without a separate lock.
      /// </summary>
      static readonly ConcurrentDictionary<HotkeyKey, InputButton> s_hotkeys = new ConcurrentDictionary<HotkeyKey, InputButton>();

      /// <summary>
      /// Sets the maximum text length on a text edit box.
      /// </summary>
      /// <param name="maxTextLength"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ITextEditProperties> MaxTextLength(int maxTextLength)
      {
         return new TextEditMaxLengthModifier(maxTextLength);
      }

      /// <summary>
      /// Sets the character filter on a text edit box.
      /// </summary>
      /// <param name="charFilter"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ITextEditProperties> CharFilter(CharFilter charFilter)
      {
         return new TextEditCharFilterModifier(charFilter);
      }

      /// <summary>
      /// Blocks any other input while the text edit box has focus.
      /// </summary>
      public static readonly IQuickWidgetModifier<ITextEditProperties> BlockOtherInputWhileFocused = new TextEditBlockOtherInputWhileFocusedModifier(true);

      /// <summary>
      /// Sets the value for an empty progress bar.
      /// </summary>
      /// <param name="emptyValue"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ProgressBar> EmptyValue(float emptyValue)
      {
         return new ProgressBarEmptyValueModifier(emptyValue);
      }

      /// <summary>
      /// Sets the value for a full progress bar.
      /// </summary>
      /// <param name="fullValue"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ProgressBar> FullValue(float fullValue)
      {
         return new ProgressBarFullvalueModifier(fullValue);
      }

      /// <summary>
      /// Sets the minimum value of the scroll bar.
      /// </summary>
      /// <param name="minValue"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ScrollBar> MinValue(float minValue)
      {
         return new ScrollBarMinValueModifier(minValue);
      }

      /// <summary>
      /// Sets the scroll interval (how frequently the value should update with respect to real time elasped, in seconds) of the scroll bar.
      /// </summary>
      /// <param name="interval"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ScrollBar> ScrollInterval(float interval)
      {
         return new ScrollBarIntervalModifier(interval);
      }

      /// <summary>
      /// Sets the maximum value of the scroll bar.
      /// </summary>
      /// <param name="maxValue"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ScrollBar> MaxValue(float maxValue)
      {
         return new ScrollBarMaxValueModifier(maxValue);
      }

      /// <summary>
      /// Sets the amount to increment/decrement the value for certain input.
      /// </summary>
      /// <param name="incrementAmount"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ScrollBar> IncrementAmount(float incrementAmount)
      {
         return new ScrollBarIncrementAmountModifier(incrementAmount);
      }

      /// <summary>
      /// Sets the page size of the scrollbar (how much it should increment/decrement by when paging).
      /// </summary>
      /// <param name="pageSize"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ScrollBar> PageSize(float pageSize)
      {
         return new ScrollBarPageSizeModifier(pageSize);
      }

      /// <summary>
      /// Shows the value text of the scroll bar.
      /// </summary>
      public static readonly IQuickWidgetModifier<ScrollBar> ShowValueText = new ScrollBarShowValueTextModifier(true);

      /// <summary>
      /// Sets the value text format of the scroll bar.
      /// </summary>
      /// <param name="format"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ScrollBar> ValueTextFormat(string format)
      {
         return new ScrollBarValueTextFormatModifier(format);
      }

      /// <summary>
      /// Sets the paddle direction of the scroll bar.
      /// </summary>
      /// <param name="paddleDirection"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ScrollBar> PaddleDirection(PaddleDirection paddleDirection)
      {
         return new ScrollBarPaddleDirectionModifier(paddleDirection);
      }

      /// <summary>
      /// Sets the size mode of the paddle on the scroll bar.
      /// </summary>
      /// <param name="paddleSizeMode"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ScrollBar> PaddleSizeMode(PaddleSizeMode paddleSizeMode)
      {
         return new ScrollBarPaddleSizeModeModifier(paddleSizeMode);
      }

      /// <summary>
      /// Sets the pixel size of the paddle on the scroll bar.
      /// </summary>
      /// <param name="paddlePixelSize"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ScrollBar> PaddlePixelSize(float paddlePixelSize)
      {
         return new ScrollBarPaddlePixelSize(paddlePixelSize);
      }

      /// <summary>
      /// Sets the value size of the paddle on the scroll bar.
      /// </summary>
      /// <param name="paddleValueSize"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ScrollBar> PaddleValueSize(float paddleValueSize)
      {
         return new ScrollBarPaddleValueSize(paddleValueSize);
      }

      /// <summary>
      /// Sets the minimum size of the paddle on the scroll bar.
      /// </summary>
      /// <param name="minPaddlePixelSize"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ScrollBar> MinPaddlePixelSize(float minPaddlePixelSize)
      {
         return new ScrollBarMinPaddlePixelSize(minPaddlePixelSize);
      }

      /// <summary>
      /// Sets the border padding on the underlying layout box.
      /// </summary>
      /// <param name="borderPadding"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<LayoutBox<Widget, Widget>> BorderPadding(Borders borderPadding)
      {
         return new LayoutBoxBorderPadding(borderPadding);
      }

      /// <summary>
      /// Sets the border padding on the underlying layout box.
      /// </summary>
      /// <param name="left"></param>
      /// <param name="top"></param>
      /// <param name="right"></param>
      /// <param name="bottom"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<LayoutBox<Widget, Widget>> BorderPadding(float left, float top, float right, float bottom)
      {
         // Same left, top, right, bottom order as TextPadding.
         return new LayoutBoxBorderPadding(new Borders(left, top, right, bottom));
      }

      /// <summary>
      /// Sets the border padding on the underlying layout box.
      /// </summary>
      /// <param name="value"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<LayoutBox<Widget, Widget>> BorderPadding(float value)
      {
         return new LayoutBoxBorderPadding(new Borders(value));
      }

      /// <summary>
      /// Sets the widget padding on the underlying layout box.
      /// </summary>
      /// <param name="widgetPadding"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<LayoutBox<Widget, Widget>> WidgetPadding(Vector2 widgetPadding)
      {
         return new LayoutBoxWidgetPadding(widgetPadding);
      }

      /// <summary>
      /// Sets the widget padding on the underlying layout box.
      /// </summary>
      /// <param name="x"></param>
      /// <param name="y"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<LayoutBox<Widget, Widget>> WidgetPadding(float x, float y)
      {
         // x and y form the widget padding vector.
         return new LayoutBoxWidgetPadding(new Vector2(x, y));
      }

      /// <summary>
      /// Sets the border padding on the underlying layout box.
      /// </summary>
      /// <param name="dockedBorderPadding"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<LayoutBox<Widget, Widget>> DockedBorderPadding(Borders dockedBorderPadding)
      {
         return new LayoutBoxDockedBorderPadding(dockedBorderPadding);
      }

      /// <summary>
      /// Sets the border padding on the underlying layout box.
      /// </summary>
      /// <param name="left"></param>
      /// <param name="top"></param>
      /// <param name="right"></param>
      /// <param name="bottom"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<LayoutBox<Widget, Widget>> DockedBorderPadding(float left, float top, float right, float bottom)
      {
         // Same left, top, right, bottom order as BorderPadding.
         return new LayoutBoxDockedBorderPadding(new Borders(left, top, right, bottom));
      }

      /// <summary>
      /// Sets the border padding on the underlying layout box.
      /// </summary>
      /// <param name="value"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<LayoutBox<Widget, Widget>> DockedBorderPadding(float value)
      {
         return new LayoutBoxDockedBorderPadding(new Borders(value));
      }

      /// <summary>
      /// Sets the widget padding on the underlying layout box.
      /// </summary>
      /// <param name="dockedWidgetPadding"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<LayoutBox<Widget, Widget>> DockedWidgetPadding(Vector2 dockedWidgetPadding)
      {
         return new LayoutBoxDockedWidgetPadding(dockedWidgetPadding);
      }

      /// <summary>
      /// Sets the widget padding on the underlying layout box.
      /// </summary>
      /// <param name="x"></param>
      /// <param name="y"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<LayoutBox<Widget, Widget>> DockedWidgetPadding(float x, float y)
      {
         // x and y form the docked widget padding vector.
         return new LayoutBoxDockedWidgetPadding(new Vector2(x, y));
      }

      /// <summary>
      /// Sets how to show the horizontal scroll bar.
      /// </summary>
      /// <param name="showHorizontal"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> HorizontalScrollBar(ScrollBarShowMode showHorizontal)
      {
         return new ScrollBoxShowHorizontalModifier(showHorizontal);
      }

      /// <summary>
      /// Sets how to show the vertical scroll bar.
      /// </summary>
      /// <param name="showVertical"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> VerticalScrollBar(ScrollBarShowMode showVertical)
      {
         return new ScrollBoxShowVerticalModifier(showVertical);
      }

      /// <summary>
      /// Sets how to show both scroll bars.
      /// </summary>
      /// <param name="showBoth"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<Widget> ScrollBars(ScrollBarShowMode showBoth)
      {
         // One mode is applied to both the horizontal and the vertical bar.
         return new ScrollBoxShowBothModifier(showBoth);
      }

      /// <summary>
      /// Sets the minimum selected on the list box.
      /// </summary>
      /// <param name="minSelected"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ListBox<SelectableButton>.IHasListBox> MinSelected(int minSelected)
      {
         return new ListBoxMinSelectedModifier(minSelected);
      }

      /// <summary>
      /// Sets the max selected on the list box.
      /// </summary>
      /// <param name="maxSelected"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ListBox<SelectableButton>.IHasListBox> MaxSelected(int maxSelected)
      {
         return new ListBoxMaxSelectedModifier(maxSelected);
      }

      /// <summary>
      /// Sets the mode for the max selected on the list box.
      /// </summary>
      /// <param name="maxSelectedMode"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<ListBox<SelectableButton>.IHasListBox> MaxSelectedMode(MaxSelectedMode maxSelectedMode)
      {
         return new ListBoxMaxSelectedModeModifier(maxSelectedMode);
      }

      /// <summary>
      /// Sets the icon for the menu item.
      /// </summary>
      /// <param name="icon"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<IMenuWithIcon> MenuIcon(ISprite icon)
      {
         return new MenuIconModifier(icon);
      }
   }
}
