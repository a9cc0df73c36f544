/*
 * Makes IntVector2 editable in the developer editor. It reports an inline form factor and draws
 * one row of two labelled integer fields that edit X and Y in place. It then returns the edited
 * value, and it also adds the shared One constant.
 */
using System.Reflection;
using Halfling.Developer;
using Halfling.Developer.Editing;
using Halfling.Gui;
using Halfling.Gui.Quick;

namespace Halfling.Geometry
    {
    public partial struct IntVector2 : IEditable
        {
        /// <summary>
        /// Always Inline, whatever member, path or flags are passed in.
        /// </summary>
        readonly EditorFormFactor IEditable.GetEditorFormFactor( EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags )
            {
            return EditorFormFactor.Inline;
            }

        object IEditable.OnEditorGui( Gui.Quick.QuickGui gui, EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags )
            {
            // The outer region lays the two columns left to right and applies the read-only
            // modifier taken from flags to both fields at once.
            using( gui.LayoutRegion( LayoutAlgorithms.StretchLeftToRight,
                QuickWidgetModifiers.WidgetPadding( 0, 0 ),
                EditorHelpers.ReadOnly( flags ) ) )
                {
                // Each column is held at half the row's width, with a 24-wide label docked left
                // and the edit field filling the rest.
                using( gui.LayoutRegion( LayoutAlgorithms.StretchTopToBottom,
                    QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.PercentileWidth( 50 ), QuickWidgetModifiers.WidgetPadding( 0, 0 ) ) )
                    {
                    gui.Label( "X:",
                        QuickWidgetModifiers.Dock( DockMode.Left ), QuickWidgetModifiers.Width( 24 ) );
                    // Passing ref X writes the typed value straight into this struct's field.
                    gui.Int32EditField( ref X );
                    }
                using( gui.LayoutRegion( LayoutAlgorithms.StretchTopToBottom,
                    QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.PercentileWidth( 50 ), QuickWidgetModifiers.WidgetPadding( 0, 0 ) ) )
                    {
                    gui.Label( "Y:",
                        QuickWidgetModifiers.Dock( DockMode.Left ), QuickWidgetModifiers.Width( 24 ) );
                    gui.Int32EditField( ref Y );
                    }

                }
            // Returns the struct itself, boxed, so the caller receives the values edited above.
            return this;
            }

        /// <summary>
        /// The vector (1,1), one unit on each axis.
        /// </summary>
        public static readonly IntVector2 One = new IntVector2( 1, 1 );
        }
    }
