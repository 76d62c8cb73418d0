namespace obsaLin.Migration.Helpers.WpfControls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using Microsoft.EnterpriseManagement.UI.WpfControls;

    /// <summary>
    /// SMRichTextBox UserControl
    /// </summary>
    public class SMRichTextBox : UserControl
    {

        // internal microsoft SMRichTextBox
        #region Private fields

        private Microsoft.EnterpriseManagement.UI.WpfControls.SMRichTextBox realSMRichTextBox;

        #endregion

        // Public properties
        #region Public properties

        // Dependency property

        /// <summary>
        /// Gets or sets RTFContentLength
        /// </summary>
        public int RTFContentLength
        {
            // Stores the value on this wrapper under its own property key, so
            // getter and setter both read and write the wrapper's store.
            get { return (int)this.GetValue(RTFContentLengthProperty); }
            // Writes to this wrapper's value store.
            set { this.SetValue(RTFContentLengthProperty, value); }
        }

        /// <summary>
        /// RealSMRichTextBox_RTFContentLength event handler
        /// </summary>
        /// <param name="o">Dependency object</param>
        /// <param name="e">Event args</param>
        private static void RTFContentLengthChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Only registered on SMRichTextBox, so the cast cannot fail.
            var richTextBox = (SMRichTextBox)o;
            // Guards against a change arriving before the constructor has created the inner box.
            if (richTextBox.realSMRichTextBox != null)
            {
                // Forwards the length into the inner box's own RTFContentLength.
                richTextBox.realSMRichTextBox.RTFContentLength = (int)e.NewValue;
            }
        }

        /// <summary>
        /// Gets or sets TextProxy
        /// </summary>
        public string TextProxy
        {
            // A dependency property, so the text content can be bound two-way.
            get { return (string)this.GetValue(TextProxyProperty); }
            set { this.SetValue(TextProxyProperty, value); }
        }

        /// <summary>
        /// TextProxy handler
        /// </summary>
        /// <param name="o">Dependency object</param>
        /// <param name="e">Event args</param>
        private static void TextProxyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Only registered on SMRichTextBox, so the cast cannot fail.
            var richTextBox = (SMRichTextBox)o;
            if (richTextBox.realSMRichTextBox != null)
            {
                // Pushes the bound text into the inner box. The inner box's change hook echoes the
                // value back, and WPF stops there because it is equal.
                richTextBox.realSMRichTextBox.TextProxy = (string)e.NewValue;
            }
        }

        // Non-Dependency property
        /// <summary>
        /// Gets or sets SuppressWarning
        /// </summary>
        public bool SuppressWarning
        {
            // Plain pass-through, so it can be set but cannot be a binding target.
            get { return this.realSMRichTextBox.SuppressWarning; }
            set { this.realSMRichTextBox.SuppressWarning = value; }
        }

        //// Non-Dependency property
        /// <summary>
        /// Gets or sets ContentChanged
        /// </summary>
        public bool ContentChanged
        {
            // Plain pass-through of the inner box's flag, which can be read or reset from outside.
            get { return this.realSMRichTextBox.ContentChanged; }
            set { this.realSMRichTextBox.ContentChanged = value; }
        }

        // TextBoxBase properties
        /// <summary>
        /// Gets or sets AcceptsReturn
        /// </summary>
        public bool AcceptsReturn
        {
            // Passes through the TextBoxBase setting of the inner box.
            get { return this.realSMRichTextBox.AcceptsReturn; }
            set { this.realSMRichTextBox.AcceptsReturn = value; }
        }
        /// <summary>
        /// Gets or sets VerticalScrollBarVisibility
        /// </summary>
        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            // Passes through the inner box's scroll bar setting.
            get { return this.realSMRichTextBox.VerticalScrollBarVisibility; }
            set { this.realSMRichTextBox.VerticalScrollBarVisibility = value; }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SMRichTextBox"/> class
        /// </summary>
        public SMRichTextBox()
        {
            // init internal microsoft RichTextBox
            this.Content = this.realSMRichTextBox = new Microsoft.EnterpriseManagement.UI.WpfControls.SMRichTextBox();

            // register for internal microsoft RichTextBox's property changes
            DependencyPropertyDescriptor dpdContentLenth = DependencyPropertyDescriptor.FromProperty(
                Microsoft.EnterpriseManagement.UI.WpfControls.SMRichTextBox.RTFContentLengthProperty, typeof(Microsoft.EnterpriseManagement.UI.WpfControls.SMRichTextBox));
            EventHandler contentLengthChanged = delegate { this.RTFContentLength = this.realSMRichTextBox.RTFContentLength; };
            // Mirrors length changes made inside the inner box only when a descriptor was found.
            if (dpdContentLenth != null)
            {
                // Copies the inner box's content length out to this wrapper.
                dpdContentLenth.AddValueChanged(this.realSMRichTextBox, contentLengthChanged);
            }

            // Second hook, so text typed in the inner box reaches TextProxy.
            DependencyPropertyDescriptor dpdTextProxy = DependencyPropertyDescriptor.FromProperty(
                Microsoft.EnterpriseManagement.UI.WpfControls.SMRichTextBox.TextProxyProperty, typeof(Microsoft.EnterpriseManagement.UI.WpfControls.SMRichTextBox));
            EventHandler textProxyChanged = delegate { this.TextProxy = this.realSMRichTextBox.TextProxy; };
            // Skipped quietly when no descriptor is available.
            if (dpdTextProxy != null)
            {
                // Mirrors inner text edits back to the bound TextProxy.
                dpdTextProxy.AddValueChanged(this.realSMRichTextBox, textProxyChanged);
            }

            // Detach the hooks while unloaded and attach them again when loaded.
            this.Unloaded += delegate
            {
                if (dpdContentLenth != null)
                {
                    dpdContentLenth.RemoveValueChanged(this.realSMRichTextBox, contentLengthChanged);
                }

                if (dpdTextProxy != null)
                {
                    dpdTextProxy.RemoveValueChanged(this.realSMRichTextBox, textProxyChanged);
                }
            };
            this.Loaded += delegate
            {
                if (dpdContentLenth != null)
                {
                    dpdContentLenth.RemoveValueChanged(this.realSMRichTextBox, contentLengthChanged);
                    dpdContentLenth.AddValueChanged(this.realSMRichTextBox, contentLengthChanged);
                }

                if (dpdTextProxy != null)
                {
                    dpdTextProxy.RemoveValueChanged(this.realSMRichTextBox, textProxyChanged);
                    dpdTextProxy.AddValueChanged(this.realSMRichTextBox, textProxyChanged);
                }
            };
        }

        // Dependendy Property definitions
        #region dependency properties

        /// <summary>
        /// RTFContentLengthProperty definition
        /// </summary>
        public static readonly DependencyProperty RTFContentLengthProperty = DependencyProperty.Register(
            "RTFContentLength",
            typeof(int),
            typeof(SMRichTextBox),
            new PropertyMetadata(0, RTFContentLengthChanged));

        /// <summary>
        /// TextProxyProperty definition
        /// </summary>
        public static readonly DependencyProperty TextProxyProperty = DependencyProperty.Register(
            "TextProxy", 
            typeof(string), 
            typeof(SMRichTextBox), 
            new PropertyMetadata(null, TextProxyChanged));
        #endregion
    }
}
