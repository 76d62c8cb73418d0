// Stands in for the SCSM console's editing and list controls (Microsoft.EnterpriseManagement.UI.WpfControls): the
// filter box, the rich text box, the number spinner, the sortable list and the history tab of forms.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace Microsoft.EnterpriseManagement.UI.WpfControls
{
    /// <summary>A text box whose text is a filter; every change raises <see cref="FilterTextChanged"/>.</summary>
    public class FilterTextBox : TextBox
    {
        public static readonly RoutedEvent FilterTextChangedEvent =
            EventManager.RegisterRoutedEvent("FilterTextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FilterTextBox));

        public static readonly DependencyProperty WatermarkTextProperty =
            DependencyProperty.Register("WatermarkText", typeof(string), typeof(FilterTextBox), new PropertyMetadata(null));

        public FilterTextBox()
        {
            TextChanged += (sender, e) => RaiseEvent(new RoutedEventArgs(FilterTextChangedEvent, this));
        }

        public event RoutedEventHandler FilterTextChanged
        {
            add { AddHandler(FilterTextChangedEvent, value); }
            remove { RemoveHandler(FilterTextChangedEvent, value); }
        }

        public string FilterText
        {
            get { return Text; }
        }

        /// <summary>The hint shown while the box is empty.</summary>
        public string WatermarkText
        {
            get { return (string)GetValue(WatermarkTextProperty); }
            set { SetValue(WatermarkTextProperty, value); }
        }

        /// <summary>Filters while typing rather than on Enter.</summary>
        public bool EnableInstantSearch { get; set; }
    }

    /// <summary>
    /// A rich text box whose plain text is <see cref="TextProxy"/>; <see cref="RTFContentLength"/> is the length of
    /// that text and <see cref="ContentChanged"/> tells whether it was edited.
    /// </summary>
    public class SMRichTextBox : RichTextBox
    {
        public static readonly DependencyProperty TextProxyProperty =
            DependencyProperty.Register("TextProxy", typeof(string), typeof(SMRichTextBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextProxyChanged));

        public static readonly DependencyProperty RTFContentLengthProperty =
            DependencyProperty.Register("RTFContentLength", typeof(int), typeof(SMRichTextBox), new PropertyMetadata(0));

        private bool updatingDocument;

        public SMRichTextBox()
        {
            TextChanged += (sender, e) =>
            {
                if (!updatingDocument)
                {
                    ContentChanged = true;
                    TextProxy = new TextRange(Document.ContentStart, Document.ContentEnd).Text;
                }
            };
        }

        public string TextProxy
        {
            get { return (string)GetValue(TextProxyProperty); }
            set { SetValue(TextProxyProperty, value); }
        }

        public int RTFContentLength
        {
            get { return (int)GetValue(RTFContentLengthProperty); }
            set { SetValue(RTFContentLengthProperty, value); }
        }

        public bool ContentChanged { get; set; }

        /// <summary>Does not warn when the text grows past its limit.</summary>
        public bool SuppressWarning { get; set; }

        private static void OnTextProxyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SMRichTextBox box = (SMRichTextBox)d;
            string text = (string)e.NewValue ?? string.Empty;
            box.RTFContentLength = text.Length;
            if (new TextRange(box.Document.ContentStart, box.Document.ContentEnd).Text != text)
            {
                box.updatingDocument = true;
                box.Document = new FlowDocument(new Paragraph(new Run(text)));
                box.updatingDocument = false;
            }
        }
    }

    public class SpinControl : Control
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(SpinControl), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
    }

    public class SortableGridViewColumn : GridViewColumn
    {
    }

    /// <summary>A list view sorted by the display member of <see cref="CurrentSortColumn"/>.</summary>
    public class SortableListView : ListView
    {
        public SortableGridViewColumn CurrentSortColumn { get; set; }

        public void Sort()
        {
            Binding binding = CurrentSortColumn?.DisplayMemberBinding as Binding;
            Items.SortDescriptions.Clear();
            if (binding != null && binding.Path != null)
            {
                Items.SortDescriptions.Add(new SortDescription(binding.Path.Path, ListSortDirection.Ascending));
            }
        }
    }

    /// <summary>The history of the form's item.</summary>
    public class HistoryTab : UserControl
    {
    }
}
