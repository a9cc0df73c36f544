using Halfling.Events;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.ToolTips
{
    /// <summary>
    /// A Widget component which can provide tool tips.
    /// </summary>
    
    [ReflectiveSerialization(Explicit = true)]
    public partial class WidgetToolTips : WidgetComponent, IToolTipSource
    {
        #region Properties

        /// <summary>
        /// Gets or sets the text.
        /// </summary>

        [Serialize(Optional = true)]
        public string Text
        {
            get { return p_text; }
            set
            {
                // Strings compare by value here, so assigning the same text does not refresh.
                if (value != p_text)
                {
                    p_text = value;
                    RefreshProvidedText();
                }
            }
        }

        /// <summary>
        /// Gets or sets the current text provider.
        /// </summary>
        
        [Serialize(Optional = true)]
        public ITextProvider TextProvider
        {
            get { return p_textProvider; }
            set
            {
                if (value != p_textProvider)
                {
                    if (p_textProvider != null)
                    {
                        // The old provider is unsubscribed first, so its later changes no longer
                        // overwrite Text.
                        WeakEventHandler.Unsubscribe<ITextProvider, ValueChangedEventArgs<string>>(p_textProvider, "TextChanged",
                            OnProvidedTextChanged);
                    }

                    p_textProvider = value;

                    if (p_textProvider != null)
                    {
                        WeakEventHandler.Subscribe<ITextProvider, ValueChangedEventArgs<string>>(p_textProvider, "TextChanged",
                            OnProvidedTextChanged);
                        // The provider's current text goes through the Text setter, so it takes
                        // effect now. Setting the provider to null keeps the last Text.
                        this.Text = p_textProvider.Text;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the text to display when input is disabled.
        /// </summary>
        
        [Serialize(Optional = true)]
        public string InputDisabledText
        {
            get { return p_inputDisabledText; }
            set
            {
                if (value != p_inputDisabledText)
                {
                    // This text is shown while the widget's input is inactive.
                    p_inputDisabledText = value;
                    RefreshProvidedText();
                }
            }
        }

        /// <summary>
        /// Gets or sets the input-disabled text provider.
        /// </summary>
        
        [Serialize(Optional = true)]
        public ITextProvider InputDisabledTextProvider
        {
            get { return p_inputDisabledTextProvider; }
            set
            {
                if (value != p_inputDisabledTextProvider)
                {
                    if (p_inputDisabledTextProvider != null)
                    {
                        // The old provider is unsubscribed first, so its later changes no longer
                        // overwrite InputDisabledText.
                        WeakEventHandler.Unsubscribe<ITextProvider, ValueChangedEventArgs<string>>(p_inputDisabledTextProvider, "TextChanged",
                            OnProvidedInputDisabledTextChanged);
                    }

                    p_inputDisabledTextProvider = value;

                    if (p_inputDisabledTextProvider != null)
                    {
                        WeakEventHandler.Subscribe<ITextProvider, ValueChangedEventArgs<string>>(p_inputDisabledTextProvider, "TextChanged",
                            OnProvidedInputDisabledTextChanged);
                        // The provider's current text goes through the setter, so the shown text
                        // refreshes now.
                        this.InputDisabledText = p_inputDisabledTextProvider.Text;
                    }
                }
            }
        }

        ITextProvider IToolTipSource.TextProvider
        {
            // The display reads the chosen text, normal or input-disabled, rather than Text
            // itself.
            get { return _toolTipTextProvider; }
        }

        IRectProvider IToolTipSource.RectProvider
        {
            // Without its own RectProvider, the display is positioned against the whole widget.
            get { return (this.RectProvider ?? this.Widget); }
        }
        
        /// <summary>
        /// Raised when this tool-tip is about to be displayed.
        /// </summary>

        public event EventHandler<EventArgs> AboutToBeDisplayed;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the component.
        /// </summary>

        public WidgetToolTips()
            : base()
        {
            // Created once and kept for the component's lifetime, so a display's subscription to
            // it stays valid.
            _toolTipTextProvider = new SimpleTextProvider();
        }

        #endregion
        
        #region Other Methods

        /// <summary>
        /// Configures the component to have the same input behavior as another instance.
        /// </summary>
        
        public void CopySettingsFrom(WidgetToolTips other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            base.CopySettingsFrom(other);

            this.Text = other.Text;
            // The provider is assigned after Text, so when one is set its text wins. Providers are
            // shared by reference.
            this.TextProvider = other.TextProvider;
            this.InputDisabledText = other.InputDisabledText;
            this.InputDisabledTextProvider = other.InputDisabledTextProvider;
        }

        void IToolTipSource.OnAboutToBeDisplayed()
        {
            if (AboutToBeDisplayed != null)
                AboutToBeDisplayed(this, EventArgs.Empty);
        }

        #endregion
        
        #region Overrides

        /// <summary>
        /// Called when this component is attached to a Widget.
        /// </summary>

        protected override void OnComponentAttached(Widget widget)
        {
            // Enabling or disabling input switches between Text and InputDisabledText.
            widget.InputActivated += OnInputActivatedOrDeactivated;
            widget.InputDeactivated += OnInputActivatedOrDeactivated;
            RefreshProvidedText();
        }

        /// <summary>
        /// Called when this component is detached from a Widget.
        /// </summary>
        
        protected override void OnComponentDetached(Widget widget)
        {
            widget.InputActivated -= OnInputActivatedOrDeactivated;
            widget.InputDeactivated -= OnInputActivatedOrDeactivated;
        }

        /// <summary>
        /// Called after the component is activated.
        /// </summary>
        
        protected override void OnComponentActivated()
        {
            // If activated while already hovered, this behaves as if the mouse had just entered.
            if (this.Widget.IsMouseOver)
            {
                OnMouseEntered();
            }
        }

        /// <summary>
        /// Called after the component is deactivated.
        /// </summary>
        
        protected override void OnComponentDeactivated()
        {
            // Lots of unnecessary checks needed to find out if this instance is the current
            // source of a valid tool-tip display, no need to run them when the component is
            // deactivated.
            IToolTipDisplay display = this.Widget.GetToolTipDisplay();
            if (display != null)
            {
                display.ClearToolTipSource(this);
            }
        }

        private void OnInputActivatedOrDeactivated(object sender, EventArgs e)
        {
            RefreshProvidedText();
        }

        /// <summary>
        /// Called when the mouse enters the -Widget- of this instance.
        /// </summary>
        
        protected internal override bool OnMouseEntered()
        {
            // A widget whose chosen text is empty never claims the display.
            if (IsActive && (!string.IsNullOrEmpty(_toolTipTextProvider.Text)))
            {
                IToolTipDisplay display = this.Widget.GetToolTipDisplay();
                if (display != null)
                {
                    display.SetToolTipSource(this);
                }
            }

            return false;
        }

        /// <summary>
        /// Called when the mouse leaves the -Widget- of this instance.
        /// </summary>
        
        protected internal override void OnMouseLeft()
        {
            if (IsActive && (!string.IsNullOrEmpty(_toolTipTextProvider.Text)))
            {
                IToolTipDisplay display = this.Widget.GetToolTipDisplay();
                if (display != null)
                {
                    // The display only acts if this is its current or queued source.
                    display.ClearToolTipSource(this);
                }
            }
        }
        
        #endregion
        
        #region Methods

        private void RefreshProvidedText()
        {
            // With no widget the chosen text is null, and it becomes an empty string below. While
            // input is inactive, InputDisabledText is chosen.
            string providedNewText = (this.Widget == null ? null :
                (this.Widget.IsInputActive ? this.Text : this.InputDisabledText));

            // The display is updated now only while hovered. Otherwise the next mouse enter picks
            // up the text.
            if (IsActive && this.Widget.IsMouseOver)
            {
                IToolTipDisplay display = this.Widget.GetToolTipDisplay();
                if (display != null)
                {
                    if (providedNewText != null)
                    {
                        display.SetToolTipSource(this);
                    }
                    else
                    {
                        display.ClearToolTipSource(this);
                    }
                }
            }

            // This runs after the display has been told. Once this is the display's source, the
            // display receives the new text through its TextChanged subscription.
            _toolTipTextProvider.Text = providedNewText ?? "";
        }

        private void OnProvidedTextChanged(object sender, ValueChangedEventArgs<string> e)
        {
            // Routed through the Text setter, so unchanged text is ignored and a change refreshes
            // the chosen text.
            this.Text = e.NewValue;
        }

        private void OnProvidedInputDisabledTextChanged(object sender, ValueChangedEventArgs<string> e)
        {
            // Routed through the setter, so unchanged text is ignored and a change refreshes the
            // chosen text.
            this.InputDisabledText = e.NewValue;
        }

        #endregion
    }
}
