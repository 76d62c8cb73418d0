// Stands in for the SCSM console's picker controls (Microsoft.EnterpriseManagement.UI.WpfControls): the pickers of
// one instance, one user and one list value, and the dialogs that pick instances and templates. Finding what to
// offer is the console data layer's work, which does not run here: the pickers hold what is set on them and the
// dialogs close with nothing picked.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.WpfControls.TemplatePicker.Shared;

namespace Microsoft.EnterpriseManagement.UI.WpfControls
{
    public class SingleInstancePicker : Control
    {
        public static readonly DependencyProperty InstanceProperty =
            DependencyProperty.Register("Instance", typeof(IDataItem), typeof(SingleInstancePicker), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty BaseClassIdProperty =
            DependencyProperty.Register("BaseClassId", typeof(Guid), typeof(SingleInstancePicker), new PropertyMetadata(Guid.Empty));

        public IDataItem Instance
        {
            get { return (IDataItem)GetValue(InstanceProperty); }
            set { SetValue(InstanceProperty, value); }
        }

        public Guid BaseClassId
        {
            get { return (Guid)GetValue(BaseClassIdProperty); }
            set { SetValue(BaseClassIdProperty, value); }
        }
    }

    public class UserPicker : Control
    {
        public static readonly DependencyProperty UserProperty =
            DependencyProperty.Register("User", typeof(IDataItem), typeof(UserPicker), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public IDataItem User
        {
            get { return (IDataItem)GetValue(UserProperty); }
            set { SetValue(UserProperty, value); }
        }

        /// <summary>Offers only the users of the global users group.</summary>
        public bool ScopeUsersByGlobalUsersGroup { get; set; }
    }

    public class ListPicker : Control
    {
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(IDataItem), typeof(ListPicker), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ParentCategoryIdProperty =
            DependencyProperty.Register("ParentCategoryId", typeof(Guid), typeof(ListPicker), new PropertyMetadata(Guid.Empty));

        public IDataItem SelectedItem
        {
            get { return (IDataItem)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>The enumeration whose values the picker offers.</summary>
        public Guid ParentCategoryId
        {
            get { return (Guid)GetValue(ParentCategoryIdProperty); }
            set { SetValue(ParentCategoryIdProperty, value); }
        }
    }

    /// <summary>Picks instances of the class <see cref="ClassId"/>, shown in the columns <see cref="ColumnDefinitions"/>.</summary>
    public class InstancePickerDialog : Window
    {
        public Guid ClassId { get; set; }

        public object ColumnDefinitions { get; set; }

        public SelectionMode SelectionMode { get; set; }

        public IList<IDataItem> PickedInstances { get; } = new List<IDataItem>();
    }
}

namespace Microsoft.EnterpriseManagement.UI.WpfControls.TemplatePicker.Shared
{
    public enum TemplateType
    {
        ServiceRequest
    }
}

namespace Microsoft.EnterpriseManagement.UI.WpfControls.TemplatePicker
{
    /// <summary>Picks a template of the type <see cref="SelectedTypeId"/>.</summary>
    public class TemplatePickerDialog : Window
    {
        public Guid SelectedTypeId { get; set; }

        public TemplateType TemplateTargetType { get; set; }

        public bool AllowCategorySelection { get; set; }

        public IDataItem PickedTemplate { get; set; }
    }
}
