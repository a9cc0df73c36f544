using Halfling.Input;

namespace Halfling.Gui.Quick
{
   public static partial class QuickWidgetModifiers
   {
      private readonly partial struct HotkeyKey
      {
         /// <summary>
         /// The keys of the hotkey, in order.
         /// </summary>
         public Key[] Keys { get; }

         /// <summary>
         /// Whether modifier keys other than those in Keys must be up.
         /// </summary>
         public bool ExclusiveModifiers { get; }
      }
   }
}
