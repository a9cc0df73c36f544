/*
 * Builds the controls page of the settings dialog by reflecting over the nested types of Inputs.
 * Each type with an input category attribute gets a category, and each input found in its
 * attributed static fields, arrays and properties gets one row widget in it. Every input maps to
 * one shared state object that holds pending primary and secondary bindings. Those bindings reach
 * the input only when that state's Apply runs. A button at the top resets every row built in this
 * call to its defaults after confirmation.
 */
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Garvetix.Gui {
	partial class SettingsDialog {
		private class ControlBindings : SettingsGroup {
			/// <summary>
			/// Keyed by input, so the same input reached through several fields, arrays or
			/// properties, or through repeated calls to CreateSettingsGui, shares one pending state
			/// for this group's lifetime.
			/// </summary>
			private readonly Dictionary<CustomInput, CustomInputState> _inputStates = new Dictionary<CustomInput, CustomInputState>();

			public override void CreateSettingsGui( ScrollBox page ) {
				// Holds only the widgets built in this call; the defaults handler closes over it
				// and resets exactly these rows.
				var inputWidgets = new List<CustomInputWidget>();
				page.AddChild( new Button {
					Height = 40,
					TextProvider = Localization.Strings.KeyString( "Settings/Controls/Defaults" ),
				}.With( a => a.Clicked += async ( a, b ) => {
					// Rows are reset only on the yes/ok response; any other response leaves the
					// pending bindings as they are.
					var dw = await TwoButtonDialog.Show( Localization.Strings.GetText( "Settings/Controls/ConfirmDefaults" ) );
					if( dw == TwoButtonDialog.DialogResponse.YesOk ) {
						foreach( var inputWidget in inputWidgets ) {
							inputWidget.SetToDefault();
						}
					}
				} ) );

				var inputs = typeof( Inputs ).GetNestedTypes();
				foreach( var type in inputs ) {
					// Nested types without the category attribute are skipped, so their inputs get
					// no rows.
					var mainCategory = ( InputCategoryAttribute )Attribute.GetCustomAttribute( type, typeof( InputCategoryAttribute ) );
					if( mainCategory == null ) {
						continue;
					}

					// Rows for this type go into categoryBox; the second out value is not used.
					var category = CreateToggledCategory( mainCategory.Name, false, out var categoryBox, out _ );
					page.AddChild( category );

					var fields = type.GetFields( BindingFlags.Public | BindingFlags.Static );
					foreach( var field in fields ) {
						var attr = ( CustomInputAttribute )Attribute.GetCustomAttribute( field, typeof( CustomInputAttribute ) );
						if( attr != null ) {
							// Static field, hence the null target; the cast requires the field to
							// hold a CustomInput.
							var ci = ( CustomInput )field.GetValue( null );

							if( !_inputStates.TryGetValue( ci, out var cState ) ) {
								_inputStates.Add( ci, cState = new CustomInputState( ci ) );
							}

							var widget = new CustomInputWidget( cState, attr.Name, attr.Description );
							categoryBox.AddChild( widget );
							inputWidgets.Add( widget );
						}

						// Both attributes are checked on every field independently, so one field
						// carrying both would produce rows along both paths.
						var attr2 = ( CustomInputArrayAttribute )Attribute.GetCustomAttribute( field, typeof( CustomInputArrayAttribute ) );
						if( attr2 != null ) {
							var cis = ( CustomInput[] )field.GetValue( null );

							for( int i = 0; i < cis.Length; i++ ) {
								// The index is shifted before formatting: with IndexOffset 1, the
								// element at i = 0 is formatted with 1.
								var name = attr2.FormatName( i + attr2.IndexOffset );
								var desc = attr2.FormatDescription( i + attr2.IndexOffset );
								var ci = cis[ i ];
								if( !_inputStates.TryGetValue( ci, out var cState ) ) {
									_inputStates.Add( ci, cState = new CustomInputState( ci ) );
								}

								var widget = new CustomInputWidget( cState, name, desc );
								categoryBox.AddChild( widget );
								inputWidgets.Add( widget );
							}
						}
					}

					var props = type.GetProperties( BindingFlags.Public | BindingFlags.Static );
					foreach( var prop in props ) {
						var attr = ( DynamicCustomInputsAttribute )Attribute.GetCustomAttribute( prop, typeof( DynamicCustomInputsAttribute ) );
						if( attr != null ) {
							// Each pair gives the input and its display name; these rows get no
							// description and so no tooltip.
							var objs = ( IEnumerable<KeyValuePair<CustomInput, KeyString>> )prop.GetValue( null );

							foreach( var (ci, name) in objs ) {
								if( !_inputStates.TryGetValue( ci, out var cState ) ) {
									_inputStates.Add( ci, cState = new CustomInputState( ci ) );
								}

								var widget = new CustomInputWidget( cState, name );
								categoryBox.AddChild( widget );
								inputWidgets.Add( widget );
							}
						}
					}
				}

				// Runs once, after the defaults button and every category have been added to the
				// page.
				WidgetRules.AddChildrenLocationTweens( page.Children );
			}

			/// <summary>
			/// Pending bindings for one input, seeded from its current primary and secondary
			/// values.
			/// </summary>
			private class CustomInputState {
				public readonly CustomInput CustomInput;
				public CustomInputInfo CurPrimary, CurSecondary;

				public CustomInputState( CustomInput ci ) {
					CustomInput = ci;
					CurPrimary = ci.Primary;
					CurSecondary = ci.Secondary;
				}

				/// <summary>
				/// Assigns both pending values back every time, and reports true only if either one
				/// differed from the input's value beforehand, compared with object Equals.
				/// </summary>
				public bool Apply() {
					var dirty = !Equals( CustomInput.Primary, CurPrimary ) ||
						!Equals( CustomInput.Secondary, CurSecondary );
					CustomInput.Primary = CurPrimary;
					CustomInput.Secondary = CurSecondary;
					return dirty;
				}
			}

			/// <summary>
			/// One row: the name label fills the left half, and the primary and secondary buttons
			/// fill the third and fourth quarters.
			/// </summary>
			private class CustomInputWidget : SimpleBox {
				private readonly CustomInputState _state;
				private readonly Button _primaryBtn, _secondaryBtn;

				public CustomInputWidget(
					CustomInputState state,
					ITextProvider name,
					ITextProvider description = null
				) {
					if( state == null ) {
						throw new ArgumentNullException( nameof( state ) );
					} else if( name == null ) {
						throw new ArgumentNullException( nameof( name ) );
					}

					_state = state;
					Height = 40;

					Children.BorderPadding = new Borders( 2 );

					if( description != null ) {
						// A tooltip is set only when a description is given.
						ToolTips.TextProvider = description;
					}

					AddChild( new Label {
						PercentileRect = new Rect( 0, 0, 50, 100 ),
						TextProvider = name,
						TextRenderer = {
							HAlignment = Halfling.Graphics.Text.HAlignment.Left,
							FontSize = 14,
							Padding = new Borders( 10, 0, 0, 0 ),
						},
					} );

					_primaryBtn = new Button {
						PercentileRect = new Rect( 50, 0, 25, 100 ),
						Right = Right - 1,
						Text = _state.CurPrimary?.ToString() ?? "",
					}.With( a => a.Clicked += async ( a, b ) => {
						// The dialog gets the current and default primary values; whatever it
						// returns, null included, becomes pending, and null shows as empty text.
						var newInp = await CustomizeInputDialog.Show(
							_state.CurPrimary, _state.CustomInput.DefaultPrimary
						);
						_state.CurPrimary = newInp;
						_primaryBtn.Text = _state.CurPrimary?.ToString() ?? "";
					} ).With( a => {
						// All four button states render with XML formatting at size 14.
						a.StateNormalTextRenderer.XmlFormatting = true;
						a.StateNormalTextRenderer.FontSize = 14;
						a.StateHighlightedTextRenderer.XmlFormatting = true;
						a.StateHighlightedTextRenderer.FontSize = 14;
						a.StatePressedTextRenderer.XmlFormatting = true;
						a.StatePressedTextRenderer.FontSize = 14;
						a.StateDisabledTextRenderer.XmlFormatting = true;
						a.StateDisabledTextRenderer.FontSize = 14;
					} );
					AddChild( _primaryBtn );

					_secondaryBtn = new Button {
						PercentileRect = new Rect( 75, 0, 25, 100 ),
						Left = Left + 1,
						Text = _state.CurSecondary?.ToString() ?? "",
					}.With( a => a.Clicked += async ( a, b ) => {
						// Same flow as the primary button, applied to the secondary binding.
						var newInp = await CustomizeInputDialog.Show(
							_state.CurSecondary, _state.CustomInput.DefaultSecondary
						);
						_state.CurSecondary = newInp;
						_secondaryBtn.Text = _state.CurSecondary?.ToString() ?? "";
					} ).With( a => {
						a.StateNormalTextRenderer.XmlFormatting = true;
						a.StateNormalTextRenderer.FontSize = 14;
						a.StateHighlightedTextRenderer.XmlFormatting = true;
						a.StateHighlightedTextRenderer.FontSize = 14;
						a.StatePressedTextRenderer.XmlFormatting = true;
						a.StatePressedTextRenderer.FontSize = 14;
						a.StateDisabledTextRenderer.XmlFormatting = true;
						a.StateDisabledTextRenderer.FontSize = 14;
					} );
					AddChild( _secondaryBtn );
				}

				/// <summary>
				/// Changes only the pending state and the button text; the input itself is
				/// unchanged until Apply.
				/// </summary>
				public void SetToDefault() {
					_state.CurPrimary = _state.CustomInput.DefaultPrimary;
					_primaryBtn.Text = _state.CurPrimary?.ToString() ?? "";
					_state.CurSecondary = _state.CustomInput.DefaultSecondary;
					_secondaryBtn.Text = _state.CurSecondary?.ToString() ?? "";
				}
			}
		}
	}
}
