// Stands in for the WPF Toolkit 3.5 (WPFToolkit.dll): the DataGrid family and the DatePicker, which WPF 4 took
// over into System.Windows.Controls; each type here is the WPF 4 control under the toolkit's name.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/wpf/2008/toolkit", "Microsoft.Windows.Controls")]

namespace Microsoft.Windows.Controls
{
    public class DataGrid : System.Windows.Controls.DataGrid { }

    public class DataGridRow : System.Windows.Controls.DataGridRow { }

    public class DataGridCell : System.Windows.Controls.DataGridCell { }

    public class DataGridTextColumn : System.Windows.Controls.DataGridTextColumn { }

    public class DataGridTemplateColumn : System.Windows.Controls.DataGridTemplateColumn { }

    public class DatePicker : System.Windows.Controls.DatePicker { }
}
