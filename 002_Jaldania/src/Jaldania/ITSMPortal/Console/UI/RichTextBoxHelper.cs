/*
 * Provides an attached string property that keeps a WPF RichTextBox's document and an RTF string
 * in step in both directions. When the property changes, the callback loads the new RTF into the
 * box's document. It then replaces the box's TextChanged handler with one that saves the document
 * back to RTF and writes it into the property. The current handler is kept in a second, private
 * attached property so that the next change can detach it.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Jaldania.ITSMPortal.Console.UI
{
   public class RichTextBoxHelper : DependencyObject
    {
        public static readonly DependencyProperty DocumentRtfProperty =
             DependencyProperty.RegisterAttached(
             "DocumentRtf",
             typeof(String),
             typeof(RichTextBoxHelper),
             new FrameworkPropertyMetadata()
             {
                 BindsTwoWayByDefault = true,
                 PropertyChangedCallback = (obj, e) =>
                 {
                     // The property may only be attached to a RichTextBox; on any other element
                     // this cast throws.
                     var richTextBox = (RichTextBox)obj;

                     FlowDocument doc = richTextBox.Document;

                     // The comparison ignores case, so an RTF string that differs from the old one
                     // only in letter case does not reload the document. A null new value that
                     // differs from the old one reaches Encoding.UTF8.GetBytes, which throws
                     // ArgumentNullException.
                     if (!String.Equals((String)e.NewValue, (String)e.OldValue, StringComparison.InvariantCultureIgnoreCase))
                     {
                         String rtfText = GetDocumentRtf(richTextBox);
                         // Loading into a range that spans the whole document replaces all of its
                         // content.
                         TextRange textRange = new TextRange(doc.ContentStart, doc.ContentEnd);
                         MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(rtfText));
                         textRange.Load(stream, DataFormats.Rtf);
                     }
                     // The TextChanged handler is replaced on every property change, so only
                     // one is attached at a time.
                     var previousHandler = (TextChangedEventHandler)richTextBox.GetValue(TextChangedHandlerProperty);
                     if (previousHandler != null)
                         richTextBox.TextChanged -= previousHandler;
                     // The handler captures doc, so if the box's Document is later replaced by
                     // another FlowDocument, the check below makes this handler do nothing.
                     TextChangedEventHandler handler = delegate
                     {
                         if (richTextBox.Document == doc)
                         {
                             TextRange textRange = new TextRange(doc.ContentStart, doc.ContentEnd);
                             MemoryStream xamlMemoryStream = new MemoryStream();
                             textRange.Save(xamlMemoryStream, DataFormats.Rtf);
                             string oldValue = RichTextBoxHelper.GetDocumentRtf(richTextBox);
                             String newValue = Encoding.UTF8.GetString(xamlMemoryStream.ToArray());
                             // Writing only on a real difference avoids setting the property to
                             // the RTF it already holds.
                             if (oldValue != newValue)
                                 RichTextBoxHelper.SetDocumentRtf(richTextBox, Encoding.UTF8.GetString(xamlMemoryStream.ToArray()));
                         }
                     };
                     richTextBox.TextChanged += handler;
                     richTextBox.SetValue(TextChangedHandlerProperty, handler);
                 }
             });

        /// <summary>
        /// Stores each RichTextBox's current TextChanged handler so that the next property change
        /// can unsubscribe it before adding a new one.
        /// </summary>
        private static readonly DependencyProperty TextChangedHandlerProperty =
             DependencyProperty.RegisterAttached(
             "TextChangedHandler",
             typeof(TextChangedEventHandler),
             typeof(RichTextBoxHelper));

        public static String GetDocumentRtf(DependencyObject obj)
        {
            return (String)obj.GetValue(DocumentRtfProperty);
        }

        public static void SetDocumentRtf(DependencyObject obj, String value)
        {
            obj.SetValue(DocumentRtfProperty, value);
        }
    }
}
