/*
 * Hosts the library UserPicker as its content and exposes its User as a dependency property for
 * two-way binding, with ScopeUsersByGlobalUsersGroup passed straight through. A value set on the
 * wrapper reaches the inner picker through UserChanged. Inner changes come back through one
 * value-changed handler that is attached in the constructor and on Loaded and removed on Unloaded,
 * with a flag keeping it registered at most once.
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
    /// UserPicker UserControl
    /// </summary>
    public class UserPicker : UserControl
    {
        // internal microsoft UserPicker
        #region Private fields

        private Microsoft.EnterpriseManagement.UI.WpfControls.UserPicker realUserPicker;

        /// <summary>
        /// Descriptor and handler are kept as fields so a later detach removes exactly what was
        /// attached.
        /// </summary>
        private DependencyPropertyDescriptor userDescriptor;

        private EventHandler userValueChanged;

        /// <summary>
        /// True while the handler is registered; the attach and detach methods act only when it
        /// differs from the state they set.
        /// </summary>
        private bool userValueChangedAttached;

        #endregion

        // Public properties
        #region Public properties

        // non-dependency property
        /// <summary>
        /// Gets or sets ScopeUsersByGlobalUsersGroup
        /// </summary>
        public bool ScopeUsersByGlobalUsersGroup
        {
            // Plain pass-through with no dependency property, so it cannot be a binding target and
            // raises no change notification.
            get { return this.realUserPicker.ScopeUsersByGlobalUsersGroup; }
            set { this.realUserPicker.ScopeUsersByGlobalUsersGroup = value; }
        }

        // Dependency property
        // Property for User target to have a two-way binding
        /// <summary>
        /// Gets or sets User
        /// </summary>
        public IDataItem User
        {
            get { return (IDataItem)this.GetValue(UserProperty); }
            set { this.SetValue(UserProperty, value); }
        }

        /// <summary>
        /// User handler
        /// </summary>
        /// <param name="o">Dependency object</param>
        /// <param name="e">Event args</param>
        private static void UserChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var userPicker = (UserPicker)o;
            if (userPicker.realUserPicker != null)
            {
                // Forwards the new value, null included; the inner change then runs
                // userValueChanged, which writes the same value back and ends the loop.
                userPicker.realUserPicker.User = (IDataItem)e.NewValue;
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="UserPicker"/> class
        /// </summary>
        public UserPicker()
        {
            // init internal microsoft UserPicker
            this.Content = this.realUserPicker = new Microsoft.EnterpriseManagement.UI.WpfControls.UserPicker();

            // register for internal microsoft UserPicker's property changes
            DependencyPropertyDescriptor dpdUser = DependencyPropertyDescriptor.FromProperty(
                Microsoft.EnterpriseManagement.UI.WpfControls.UserPicker.UserProperty, typeof(Microsoft.EnterpriseManagement.UI.WpfControls.UserPicker));
            // If the descriptor is not found, none of these hooks exist, so attach and detach
            // never run with a null descriptor.
            if (dpdUser != null)
            {
                this.userDescriptor = dpdUser;
                this.userValueChanged = delegate(object o, EventArgs e) { this.User = this.realUserPicker.User; };
                // Attached right away so inner changes are mirrored even before the first Loaded;
                // that later Loaded call finds the flag set and does nothing.
                this.AttachUserValueChanged();
                this.Loaded += delegate { this.AttachUserValueChanged(); };
                // Detaching on Unloaded drops the descriptor's reference to the handler, and so to
                // this control, until it is loaded again.
                this.Unloaded += delegate { this.DetachUserValueChanged(); };
            }
        }

        private void AttachUserValueChanged()
        {
            if (!this.userValueChangedAttached)
            {
                this.userDescriptor.AddValueChanged(this.realUserPicker, this.userValueChanged);
                this.userValueChangedAttached = true;
            }
        }

        private void DetachUserValueChanged()
        {
            if (this.userValueChangedAttached)
            {
                this.userDescriptor.RemoveValueChanged(this.realUserPicker, this.userValueChanged);
                this.userValueChangedAttached = false;
            }
        }

        // Dependendy Property definitions
        #region dependency properties

        /// <summary>
        /// UserProperty definition
        /// </summary>
        public static readonly DependencyProperty UserProperty = DependencyProperty.Register(
            "User", 
            typeof(IDataItem), 
            typeof(UserPicker), 
            new PropertyMetadata(null, UserChanged));

        #endregion
    }
}
