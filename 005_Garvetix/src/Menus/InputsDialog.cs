/*
 * Builds a key-binding editor by reflecting over the nested types of Inputs: each nested type
 * marked with InputCategoryAttribute becomes a collapsible category, and its attributed static
 * fields and properties become one row per CustomInput. Each row copies its input's primary and
 * secondary bindings into pending values. Editing a binding or pressing Defaults changes only
 * those pending values. Okay writes every row back to its CustomInput, reloads strings and pops
 * the dialog, while Cancel pops without writing anything. The window is re-centred on the screen
 * every time the dialog is pushed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Dialogs;

namespace Garvetix.Menus
{
  internal class InputsDialog : DialogBase
  {
    /// <summary>
    /// Also used as the minimum size, because the constructor copies the initial size into MinSize.
    /// </summary>
    private const int DEFAULT_WIDTH = 700, DEFAULT_HEIGHT = 600;
    
    private readonly WindowBox _window;
    /// <summary>
    /// Every row created, in creation order. The rows sit inside separate category boxes, so Okay
    /// and Defaults reach them through this list.
    /// </summary>
    private readonly List<CustomInputWidget> _inputWidgets = new List<CustomInputWidget>();
    
    public InputsDialog()
    {
      // Rows that have a description set a tooltip text provider, and this label is the dialog's
      // tooltip display.
      ToolTipLabel toolTipLabel = new ToolTipLabel();
      AddDropTarget(toolTipLabel);
      ToolTipDisplay = toolTipLabel;

      _window = new WindowBox();
      _window.Size = new IntVector2D(DEFAULT_WIDTH, DEFAULT_HEIGHT);
      // MinSize equals the starting size, so the window can be enlarged but never shrunk below
      // 700x600.
      _window.ResizeController.MinSize = _window.Size;
      _window.TitleTextProvider = Strings.KeyString("Inputs/DialogName");
      // With the close button hidden, Okay and Cancel are the only buttons on the window that pop
      // the dialog.
      _window.CloseButton.SelfActive = false;
      
      AddChild(_window);
      
      ScrollBox scrollBox = new ScrollBox();
      scrollBox.NineSlice.Flags = NineSliceFlags.None;
      scrollBox.AnchorRect = AnchorPresets.Fill;
      scrollBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.ShowOnHover;
      scrollBox.ScrollBarController.ShowVertical = ScrollBarShowMode.OffIfFits;
      scrollBox.HorizontalScrollBar.SelfActive = false;
      scrollBox.VerticalScrollBar.SelfActive = false;
      scrollBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
      scrollBox.Children.BorderPadding = new Borders(10);
      scrollBox.Children.WidgetPadding = new Vector2D(10, 10);
      _window.AddChild(scrollBox);
      
      // Nested types without InputCategoryAttribute produce no button, box or rows.
      foreach (Type type in typeof(Inputs).GetNestedTypes())
      {
        InputCategoryAttribute categoryAttr = (InputCategoryAttribute) Attribute.GetCustomAttribute(type,
          typeof(InputCategoryAttribute));
        if (categoryAttr != null)
        {
          ToggleButton categoryButton = new ToggleButton(WidgetRules.Instance.CategoryButton);
          categoryButton.TextProvider = categoryAttr.Name;
          scrollBox.AddChild(categoryButton);
          
          LayoutBox categoryBox = new LayoutBox(WidgetRules.Instance.CategoryBox);
          categoryBox.NineSlice.Flags = NineSliceFlags.None;
          categoryBox.AutoSize.AutoHeightMode = AutoSizeMode.PreferredSize;
          categoryBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
          categoryBox.Children.WidgetPadding = new Vector2D(10, 10);
          scrollBox.AddChild(categoryBox);
          
          // Ties the category box to the toggle button's selection state, so clicking the header
          // shows or hides that category's rows.
          categoryButton.ComponentToggles[categoryBox] =
            new SelectionStateToggle(categoryButton.SelectionController, true);

          // Each field is checked for both attributes independently. A field carrying neither
          // attribute adds no row.
          foreach (FieldInfo fieldInfo in type.GetFields(BindingFlags.Static | BindingFlags.Public))
          {
            CustomInputAttribute customInputAttr = (CustomInputAttribute) Attribute.GetCustomAttribute(fieldInfo,
              typeof(CustomInputAttribute));
            if (customInputAttr != null)
            {
              // GetValue(null) reads the static field. The cast throws if the field holds
              // something other than a CustomInput.
              CustomInput ci = (CustomInput) fieldInfo.GetValue(null);
              CustomInputWidget w = new CustomInputWidget(ci, customInputAttr.Name, customInputAttr.Description);
              _inputWidgets.Add(w);
              categoryBox.AddChild(w);
            }

            CustomInputArrayAttribute customInputArrayAttr = (CustomInputArrayAttribute) Attribute.GetCustomAttribute(
              fieldInfo,
              typeof(CustomInputArrayAttribute));
            if (customInputArrayAttr != null)
            {
              CustomInput[] cis = (CustomInput[]) fieldInfo.GetValue(null);
              for (int i = 0; i < cis.Length; ++i)
              {
                // The displayed index is shifted by IndexOffset. For example, an offset of 1 on a
                // three-element array formats names and descriptions with 1, 2 and 3.
                FormattedKeyString formattedName = customInputArrayAttr.FormatName(i + customInputArrayAttr.IndexOffset);
                FormattedKeyString formattedDescription = customInputArrayAttr.FormatDescription(i + customInputArrayAttr.IndexOffset);
                CustomInputWidget w = new CustomInputWidget(cis[i], formattedName, formattedDescription);
                _inputWidgets.Add(w);
                categoryBox.AddChild(w);
              }
            }
          }

          // Properties are scanned after fields, so dynamic rows appear below the field rows
          // within a category.
          foreach (PropertyInfo propInfo in type.GetProperties(BindingFlags.Static | BindingFlags.Public))
          {
            DynamicCustomInputsAttribute dynInputsAttr = (DynamicCustomInputsAttribute) Attribute.GetCustomAttribute(
              propInfo,
              typeof(DynamicCustomInputsAttribute));
            if (dynInputsAttr != null)
            {
              // The sequence is enumerated once, here, so its contents are fixed when the dialog
              // is built. These rows get a null description and so show no tooltip.
              IEnumerable<KeyValuePair<CustomInput, KeyString>> customs =
                (IEnumerable<KeyValuePair<CustomInput, KeyString>>) propInfo.GetValue(null);
              foreach ((CustomInput customInput, KeyString customName) in customs)
              {
                CustomInputWidget w = new CustomInputWidget(customInput, customName, null);
                _inputWidgets.Add(w);
                categoryBox.AddChild(w);
              }
            }
          }
        }
      }
      
      SimpleBox bottomBar = new SimpleBox();
      bottomBar.DockMode = DockMode.Bottom;
      bottomBar.Height = 60;
      bottomBar.NineSlice.Flags = NineSliceFlags.LeftRight;
      bottomBar.Children.BorderPadding = new Borders(10);
      _window.DockedChildren.Add(bottomBar);

      Button okayBtn = new Button(WidgetRules.Instance.OkayButton);
      okayBtn.PercentileRect = new Rect(0, 0, 30, 100);
      // Okay spans 0–30% and Cancel spans 30–60%. Trimming 5 from one and adding 5 to the other
      // leaves a 10-pixel gap between them. Defaults starts at 70%.
      okayBtn.Right -= 5;
      okayBtn.TextProvider = Strings.KeyString("Misc/Okay");
      okayBtn.Clicked += (a, b) =>
      {
        // Pending values reach the CustomInput objects only here. Commits finish before
        // Strings.Reload runs and before the dialog is popped.
        foreach (CustomInputWidget w in _inputWidgets)
        {
          w.Commit();
        }
        Strings.Reload();
        App.Director.PopState(this);
      };
      bottomBar.AddChild(okayBtn);
      
      Button cancelBtn = new Button();
      cancelBtn.PercentileRect = new Rect(30, 0, 30, 100);
      cancelBtn.Left += 5;
      cancelBtn.TextProvider = Strings.KeyString("Misc/Cancel");
      // Nothing is committed, so every pending edit and every Defaults reset is discarded.
      cancelBtn.Clicked += (a, b) => App.Director.PopState(this);
      bottomBar.AddChild(cancelBtn);

      Button defaultsBtn = new Button();
      defaultsBtn.PercentileRect = new Rect(70, 0, 30, 100);
      defaultsBtn.Left += 5;
      defaultsBtn.TextProvider = Strings.KeyString("Inputs/Defaults");
      defaultsBtn.Clicked += async (a, b) =>
      {
        // Only Button2 counts as confirmation. Any other response leaves the rows untouched.
        // Confirming changes pending values only, so Cancel can still undo it.
        TwoButtonDialog.DialogResponse response =
          await TwoButtonDialog.Show(Strings.GetText("Inputs/ConfirmDefaults"), null, null);
        if (response == TwoButtonDialog.DialogResponse.Button2)
        {
          foreach (CustomInputWidget w in _inputWidgets)
          {
            w.SetToDefault();
          }
        }
      };
      bottomBar.AddChild(defaultsBtn);
      
      WidgetRules.AddDialogTweens(this, _window);
      WidgetRules.AddChildrenLocationTweens(scrollBox.Children);
    }
    
    protected override void Pushed()
    {
      base.Pushed();
      // Centres the window. On a 1920x1080 screen the centre is (960,540), and half the 700x600
      // window is (350,300), so the window lands at (610,240).
      _window.Location = ScaledBoundsProvider.ScreenRect.Center - _window.Size / 2;
    }
    
    /// <summary>
    /// One row: a name label on the left half and two buttons, each on a quarter, for the primary
    /// and secondary bindings.
    /// </summary>
    private class CustomInputWidget : SimpleBox
    {
      private readonly CustomInput _ci;
      private readonly Button _primaryBtn, _secondaryBtn;
      /// <summary>
      /// Pending bindings shown on the buttons. Null is allowed and displays as empty text.
      /// </summary>
      private CustomInputInfo _curPrimary, _curSecondary;
      
      public CustomInputWidget(CustomInput ci, Halfling.Gui.Components.Text.ITextProvider name, Halfling.Gui.Components.Text.ITextProvider description)
      {
        // The name is required, but the description may be null.
        if (ci == null)
          throw new ArgumentNullException(nameof(ci));
        _ci = ci;
        if (name == null)
          throw new ArgumentNullException(nameof(name));

        _curPrimary = ci.Primary;
        _curSecondary = ci.Secondary;

        Height = 40;
        Children.BorderPadding = new Borders(2);
        if (description != null)
        {
          ToolTips.TextProvider = description;
        }

        Label nameLabel = new Label();
        nameLabel.PercentileRect = new Rect(0, 0, 50, 100);
        nameLabel.TextProvider = name;
        nameLabel.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
        nameLabel.TextRenderer.Padding = new Borders(10, 0, 0, 0);
        AddChild(nameLabel);

        _primaryBtn = new Button();
        _primaryBtn.PercentileRect = new Rect(50, 0, 25, 100);
        _primaryBtn.Right -= 1;
        _primaryBtn.Text = _curPrimary?.ToString() ?? "";
        // All four state renderers parse markup, so the binding text renders the same way in every
        // button state.
        _primaryBtn.StateNormalTextRenderer.XmlFormatting = true;
        _primaryBtn.StateHighlightedTextRenderer.XmlFormatting = true;
        _primaryBtn.StatePressedTextRenderer.XmlFormatting = true;
        _primaryBtn.StateDisabledTextRenderer.XmlFormatting = true;
        _primaryBtn.Clicked += async (a, b) =>
        {
          // The dialog receives the current and default bindings. Whatever it returns, null
          // included, becomes the pending value.
          _curPrimary = await CustomizeInputDialog.Show(_curPrimary, _ci.DefaultPrimary);
          _primaryBtn.Text = _curPrimary?.ToString() ?? "";
        };
        AddChild(_primaryBtn);

        _secondaryBtn = new Button();
        _secondaryBtn.PercentileRect = new Rect(75, 0, 25, 100);
        _secondaryBtn.Left += 1;
        _secondaryBtn.Text = _curSecondary?.ToString() ?? "";
        _secondaryBtn.StateNormalTextRenderer.XmlFormatting = true;
        _secondaryBtn.StateHighlightedTextRenderer.XmlFormatting = true;
        _secondaryBtn.StatePressedTextRenderer.XmlFormatting = true;
        _secondaryBtn.StateDisabledTextRenderer.XmlFormatting = true;
        _secondaryBtn.Clicked += async (a, b) =>
        {
          _curSecondary = await CustomizeInputDialog.Show(_curSecondary, _ci.DefaultSecondary);
          _secondaryBtn.Text = _curSecondary?.ToString() ?? "";
        };
        AddChild(_secondaryBtn);
      }

      public void Commit()
      {
        // Both bindings are written back even if unchanged.
        _ci.Primary = _curPrimary;
        _ci.Secondary = _curSecondary;
      }

      public void SetToDefault()
      {
        // Resets both pending values and their button text without touching the CustomInput until
        // Commit.
        _curPrimary = _ci.DefaultPrimary;
        _primaryBtn.Text = _curPrimary?.ToString() ?? "";
        _curSecondary = _ci.DefaultSecondary;
        _secondaryBtn.Text = _curSecondary?.ToString() ?? "";
      }
    }
  }
}
