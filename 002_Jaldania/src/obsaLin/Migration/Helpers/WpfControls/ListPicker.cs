namespace obsaLin.Migration.Helpers.WpfControls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;

    using Microsoft.EnterpriseManagement.UI.DataModel;
    using Microsoft.EnterpriseManagement.UI.WpfControls;

    /// <summary>
    /// ListPicker UserControl
    /// </summary>
    public class ListPicker : UserControl
    {
        // internal microsoft ListPicker
        #region Private fields

        private Microsoft.EnterpriseManagement.UI.WpfControls.ListPicker realListPicker;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets selected item
        /// </summary>
        public IDataItem SelectedItem
        {
            // Reads this wrapper's own dependency property, which is kept in step with the inner
            // console picker in both directions.
            get { return (IDataItem)this.GetValue(SelectedItemProperty); }
            set { this.SetValue(SelectedItemProperty, value); }
        }

        /// <summary>
        /// Gets or sets parent category id
        /// </summary>
        public Guid ParentCategoryId
        {
            // A new instance holds Guid.Empty here until a category is set from either side.
            get { return (Guid)this.GetValue(ParentCategoryIdProperty); }
            set { this.SetValue(ParentCategoryIdProperty, value); }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ListPicker"/> class
        /// </summary>
        public ListPicker()
        {
            // init internal microsoft ListPicker
            this.Content = this.realListPicker = new Microsoft.EnterpriseManagement.UI.WpfControls.ListPicker();

            // register for internal microsoft ListPicker's property changes
            DependencyPropertyDescriptor dpdSelectedItem = DependencyPropertyDescriptor.FromProperty(
                Microsoft.EnterpriseManagement.UI.WpfControls.ListPicker.SelectedItemProperty, 
                typeof(Microsoft.EnterpriseManagement.UI.WpfControls.ListPicker));
            // FromProperty can return null, so the inner picker's changes are only mirrored when a
            // descriptor was found.
            if (dpdSelectedItem != null)
            {
                // Copies user selections in the inner picker back to SelectedItem so that bindings
                // on this wrapper see them. Writing back the same value ends the round trip,
                // because WPF skips the changed callback when the value is unchanged.
                dpdSelectedItem.AddValueChanged(
                    this.realListPicker, 
                    delegate(object o, EventArgs e) { this.SelectedItem = this.realListPicker.SelectedItem; });
            }

            // Same mirroring as for SelectedItem, so a category set inside the inner picker also
            // reaches ParentCategoryId.
            DependencyPropertyDescriptor dpdParentCategoryId = DependencyPropertyDescriptor.FromProperty(
                Microsoft.EnterpriseManagement.UI.WpfControls.ListPicker.ParentCategoryIdProperty, 
                typeof(Microsoft.EnterpriseManagement.UI.WpfControls.ListPicker));
            // Skipped quietly when no descriptor is available, and inner changes are then not
            // reflected outward.
            if (dpdParentCategoryId != null)
            {
                // The delegate holds this wrapper for as long as the inner picker lives, and the
                // handler is never removed.
                dpdParentCategoryId.AddValueChanged(
                    this.realListPicker,
                    delegate { this.ParentCategoryId = this.realListPicker.ParentCategoryId; });
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ListPicker"/> class
        /// </summary>
        /// <param name="parentCategoryId">Parent category Guid</param>
        public ListPicker(Guid parentCategoryId)
            : this()
        {
            // Runs after the parameterless constructor has created the inner picker, so
            // ParentCategoryIdChanged can forward the value at once.
            this.ParentCategoryId = parentCategoryId;
        }

        #endregion

        // Dependendy Property definitions
        #region dependency properties

        /// <summary>
        /// SelectedItemProperty definition
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            "SelectedItem", 
            typeof(IDataItem), 
            typeof(ListPicker), 
            new PropertyMetadata(null, SelectedItemChanged));

        /// <summary>
        /// ParentCategoryIdProperty definition
        /// </summary>
        public static readonly DependencyProperty ParentCategoryIdProperty = DependencyProperty.Register(
            "ParentCategoryId", typeof(Guid), 
            typeof(ListPicker), 
            new PropertyMetadata(Guid.Empty, ParentCategoryIdChanged));

        #endregion

        /// <summary>
        /// SelectedItem handler
        /// </summary>
        /// <param name="o">Dependency object</param>
        /// <param name="e">Event args</param>
        private static void SelectedItemChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Only registered on ListPicker, so the cast cannot fail.
            var listPicker = (ListPicker)o;
            // Guards against a change arriving before the constructor has assigned the inner
            // picker.
            if (listPicker.realListPicker != null)
            {
                // Pushes the outward value into the inner picker. Its change notification then
                // writes back an equal value, which stops there.
                listPicker.realListPicker.SelectedItem = (IDataItem)e.NewValue;
            }
        }

        /// <summary>
        /// ParentCategoryId handler
        /// </summary>
        /// <param name="o">Dependency object</param>
        /// <param name="e">Event args</param>
        private static void ParentCategoryIdChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Only registered on ListPicker, so the cast cannot fail.
            var listPicker = (ListPicker)o;
            if (listPicker.realListPicker != null)
            {
                // Forwards the category to the inner picker, which drives what the picker lists.
                listPicker.realListPicker.ParentCategoryId = (Guid)e.NewValue;
            }
        }
    }
}
