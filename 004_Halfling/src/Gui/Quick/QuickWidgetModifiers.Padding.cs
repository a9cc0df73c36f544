using Halfling.Geometry;
using Halfling.Gui.Quick.WidgetModifiers;

namespace Halfling.Gui.Quick
{
   public static partial class QuickWidgetModifiers
   {
      /// <summary>
      /// Sets the same widget padding on both axes of the underlying layout box.
      /// </summary>
      /// <param name="widgetPadding"></param>
      /// <returns></returns>
      public static IQuickWidgetModifier<LayoutBox<Widget, Widget>> WidgetPadding(float widgetPadding)
      {
         return new LayoutBoxWidgetPadding(new Vector2(widgetPadding, widgetPadding));
      }
   }
}
