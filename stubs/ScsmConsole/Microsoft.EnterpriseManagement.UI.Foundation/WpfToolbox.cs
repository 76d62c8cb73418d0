// Stands in for the SCSM console's WPF toolbox (Microsoft.EnterpriseManagement.UI.WpfToolbox): pushing pending
// control values into their binding sources before a wizard page is left.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Microsoft.EnterpriseManagement.UI.WpfToolbox
{
    /// <summary>Which bindings are pushed: those of text boxes only, or every binding of every element.</summary>
    public enum DependencyPropertyScope
    {
        Logical,
        TextChanged
    }

    public static class BindingHelper
    {
        public static void UpdateBindingSourceForVisualTree(DependencyObject root, DependencyPropertyScope scope)
        {
            if (root == null)
            {
                return;
            }

            if (scope == DependencyPropertyScope.TextChanged)
            {
                if (root is TextBox)
                {
                    BindingOperations.GetBindingExpression(root, TextBox.TextProperty)?.UpdateSource();
                }
            }
            else
            {
                LocalValueEnumerator values = root.GetLocalValueEnumerator();
                while (values.MoveNext())
                {
                    BindingOperations.GetBindingExpressionBase(root, values.Current.Property)?.UpdateSource();
                }
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                UpdateBindingSourceForVisualTree(VisualTreeHelper.GetChild(root, i), scope);
            }
        }
    }
}
