namespace obsaLin.Migration.Helpers.WpfControls
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;

    using Microsoft.EnterpriseManagement.UI.WpfControls;

    /// <summary>
    /// FilterTextBox UserControl
    /// </summary>
    public class FilterTextBox : UserControl
    {
        // internal microsoft FilterTextBox
        #region Private fields

        private Microsoft.EnterpriseManagement.UI.WpfControls.FilterTextBox realFilterTextBox;

        #endregion

        // RoutedEvent definition
        #region Public events

        /// <summary>
        /// FilterTextChanged event definition
        /// </summary>
        public event RoutedEventHandler FilterTextChanged
        {
            // Handlers attach to the inner control's routed event identifier, so callers subscribe
            // with the console's own event.
            add { this.AddHandler(Microsoft.EnterpriseManagement.UI.WpfControls.FilterTextBox.FilterTextChangedEvent, value); }

            // Must remove with the same routed event identifier used in add, or the handler stays
            // attached.
            remove { this.RemoveHandler(Microsoft.EnterpriseManagement.UI.WpfControls.FilterTextBox.FilterTextChangedEvent, value); }
        }

        #endregion

        // Public properties
        #region Public properties

        // non-dependency property
        /// <summary>
        /// Gets FilterText
        /// </summary>
        public string FilterText
        {
            // Reads straight from the inner box and has no setter, so it cannot be bound two-way.
            get { return this.realFilterTextBox.FilterText; }
        }

        // dependency property
        // "instantiate" public variable as property
        /// <summary>
        /// Gets or sets WatermarkText
        /// </summary>
        public string WatermarkText
        {
            // Reads the inner control's property rather than this wrapper's WatermarkTextProperty,
            // so the inner box is where the value lives.
            get { return (string)this.realFilterTextBox.GetValue(Microsoft.EnterpriseManagement.UI.WpfControls.FilterTextBox.WatermarkTextProperty); }
            // Writes to the inner control. Its value-changed hook then copies the value back into
            // this setter, and WPF stops the repeat because the value is equal.
            set { this.realFilterTextBox.SetValue(Microsoft.EnterpriseManagement.UI.WpfControls.FilterTextBox.WatermarkTextProperty, value); }
        }

        /// <summary>
        /// WatermarkText handler
        /// </summary>
        /// <param name="o">Dependency object</param>
        /// <param name="e">Event args</param>
        private static void WatermarkTextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Only registered on FilterTextBox, so the cast cannot fail.
            var filterTextBox = (FilterTextBox)o;
            // Guards against a change arriving before the inner box is created.
            if (filterTextBox.realFilterTextBox != null)
            {
                // Forwards the wrapper's property value into the inner box.
                filterTextBox.realFilterTextBox.WatermarkText = (string)e.NewValue;
            }
        }

        /// <summary>
        /// Gets or sets EnableInstantSearch
        /// </summary>
        public bool EnableInstantSearch
        {
            // Plain pass-through with no dependency property, so this cannot be a binding target.
            get { return this.realFilterTextBox.EnableInstantSearch; }
            set { this.realFilterTextBox.EnableInstantSearch = value; }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterTextBox"/> class
        /// </summary>
        public FilterTextBox()
        {
            // init internal microsoft FilterTextBox
            this.Content = this.realFilterTextBox = new Microsoft.EnterpriseManagement.UI.WpfControls.FilterTextBox();

            // register for internal microsoft FilterTextBox's events
            this.realFilterTextBox.FilterTextChanged += this.RealFilterTextBox_FilterTextChanged;

            // register for internal microsoft FilterTextBox's property changes
            DependencyPropertyDescriptor dpdWatermarkText = DependencyPropertyDescriptor.FromProperty(
                Microsoft.EnterpriseManagement.UI.WpfControls.FilterTextBox.WatermarkTextProperty, typeof(Microsoft.EnterpriseManagement.UI.WpfControls.FilterTextBox));
            if (dpdWatermarkText != null)
            {
                // Copies watermark changes made on the inner box back into this wrapper.
                dpdWatermarkText.AddValueChanged(this.realFilterTextBox, delegate { this.WatermarkText = this.realFilterTextBox.WatermarkText; });
            }
        }

        /// <summary>
        /// RealFilterTextBox_FilterTextChanged event handler
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event args</param>
        private void RealFilterTextBox_FilterTextChanged(object sender, RoutedEventArgs e)
        {
            // Re-raises the inner box's routed event on this wrapper, so handlers added through
            // FilterTextChanged also fire for events routed from the wrapper.
            this.RaiseEvent(e);
        }

        // Dependendy Property definitions
        #region dependency properties

        /// <summary>
        /// WatermarkTextProperty definition
        /// </summary>
        public static readonly DependencyProperty WatermarkTextProperty = DependencyProperty.Register(
            "WatermarkText", 
            typeof(string), 
            typeof(FilterTextBox), 
            new PropertyMetadata(null, WatermarkTextChanged));

        #endregion
    }
}
