/*
 * Hosts the library SingleInstancePicker as its content and mirrors its Instance and BaseClassId
 * as dependency properties on this wrapper so they can be bound. Values set on the wrapper reach
 * the inner control through the static change callbacks. Changes on the inner control come back
 * through value-changed handlers that are attached on Loaded and removed on Unloaded. A round trip
 * ends because WPF raises no change callback when the value written equals the current one.
 */
namespace obsaLin.Migration.Helpers.WpfControls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;

    using Microsoft.EnterpriseManagement.UI.DataModel;
    using Microsoft.EnterpriseManagement.UI.WpfControls;

    /// <summary>
    /// SingleInstancePicker
    /// </summary>
    public class SingleInstancePicker : UserControl
    {
        // internal microsoft SingleInstancePicker
        #region Private fields
        
        /// <summary>
        ///   initial private variable
        /// </summary>
        private Microsoft.EnterpriseManagement.UI.WpfControls.SingleInstancePicker instancePicker;
        #endregion

        // Public properties
        #region Public Properties
        // Dependency property
        /// <summary>
        /// Gets or sets Instance
        /// </summary>
        public IDataItem Instance
        {
            get
            {
                return (IDataItem)this.GetValue(InstanceProperty);
            }

            set
            {
                this.SetValue(InstanceProperty, value);
            }
        }

        /// <summary>
        /// Id of the base class for the inner picker, Guid.Empty by default; setting it forwards
        /// the value through BaseClassIdChanged.
        /// </summary>
        public Guid BaseClassId
        {
            get
            {
                return (Guid)this.GetValue(BaseClassIdProperty);
            }

            set
            {
                this.SetValue(BaseClassIdProperty, value);
            }
        }
        #endregion

        /// <summary>
        ///   Initializes a new instance of the <see cref="SingleInstancePicker" /> class
        /// </summary>
        public SingleInstancePicker()
        {
            // init internal microsoft SingleInstancePicker
            this.Content = this.instancePicker = new Microsoft.EnterpriseManagement.UI.WpfControls.SingleInstancePicker();

            // register for internal microsoft SingleInstancePicker's property changes
            DependencyPropertyDescriptor dpdInstanceChanged = DependencyPropertyDescriptor.FromProperty(Microsoft.EnterpriseManagement.UI.WpfControls.SingleInstancePicker.InstanceProperty, typeof(Microsoft.EnterpriseManagement.UI.WpfControls.SingleInstancePicker));
            // If the descriptor cannot be found, inner Instance changes are never copied back,
            // though values set on the wrapper still flow inward.
            if (dpdInstanceChanged != null)
            {
                // Kept in one variable so the very same delegate is passed to both AddValueChanged
                // and RemoveValueChanged.
                EventHandler instanceHandler = delegate { this.Instance = this.instancePicker.Instance; };
                // Handlers are attached only once the control is loaded, so inner changes made
                // before the first Loaded are not mirrored; removing before adding leaves a single
                // registration when Loaded fires again.
                this.Loaded += delegate { dpdInstanceChanged.RemoveValueChanged(this.instancePicker, instanceHandler); dpdInstanceChanged.AddValueChanged(this.instancePicker, instanceHandler); };
                // The descriptor keeps a reference to the handler, and so to this control, while
                // it is registered; detaching on Unloaded releases it.
                this.Unloaded += delegate { dpdInstanceChanged.RemoveValueChanged(this.instancePicker, instanceHandler); };
            }

            DependencyPropertyDescriptor dpdBaseClassIdChanged = DependencyPropertyDescriptor.FromProperty(Microsoft.EnterpriseManagement.UI.WpfControls.SingleInstancePicker.BaseClassIdProperty, typeof(Microsoft.EnterpriseManagement.UI.WpfControls.SingleInstancePicker));
            if (dpdBaseClassIdChanged != null)
            {
                // Same attach and detach pattern as for Instance, applied to BaseClassId.
                EventHandler baseClassIdHandler = delegate { this.BaseClassId = this.instancePicker.BaseClassId; };
                this.Loaded += delegate { dpdBaseClassIdChanged.RemoveValueChanged(this.instancePicker, baseClassIdHandler); dpdBaseClassIdChanged.AddValueChanged(this.instancePicker, baseClassIdHandler); };
                this.Unloaded += delegate { dpdBaseClassIdChanged.RemoveValueChanged(this.instancePicker, baseClassIdHandler); };
            }
        }

        // Dependendy Property definitions
        #region dependency properties

        /// <summary>
        /// InstanceProperty definition
        /// </summary>
        public static readonly DependencyProperty InstanceProperty = DependencyProperty.Register(
            "Instance",
            typeof(IDataItem),
            typeof(SingleInstancePicker),
            new PropertyMetadata(null, InstanceChanged));

        /// <summary>
        /// BaseClassIdProperty definition
        /// </summary>
        public static readonly DependencyProperty BaseClassIdProperty = DependencyProperty.Register(
            "BaseClassId",
            typeof(Guid),
            typeof(SingleInstancePicker),
            new PropertyMetadata(Guid.Empty, BaseClassIdChanged));
        #endregion

        // Static Methodes
        #region Static Methodes
        /// <summary>
        /// Instance changed event handler
        /// </summary>
        /// <param name="o">
        /// Sender
        /// </param>
        /// <param name="e">
        /// EventArgs
        /// </param>
        private static void InstanceChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var listPicker = (SingleInstancePicker)o;
            // Skips forwarding if the inner control has not been created.
            if (listPicker.instancePicker != null)
            {
                // Passes the new wrapper value, null included, to the inner picker, whose own
                // change is then copied back by the Loaded handler with the same value.
                listPicker.instancePicker.Instance = (IDataItem)e.NewValue;
            }
        }

        /// <summary>
        /// BaseClassId changed event handler
        /// </summary>
        /// <param name="o">
        /// Sender
        /// </param>
        /// <param name="e">
        /// EventArgs
        /// </param>
        private static void BaseClassIdChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var listPicker = (SingleInstancePicker)o;
            if (listPicker.instancePicker != null)
            {
                // Forwards the new id, Guid.Empty included, to the inner picker.
                listPicker.instancePicker.BaseClassId = (Guid)e.NewValue;
            }
        }
        #endregion
    }
}
