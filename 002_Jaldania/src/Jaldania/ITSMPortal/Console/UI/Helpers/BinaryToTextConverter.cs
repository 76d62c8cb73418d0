/*
 * Converts between a Stream and text for WPF bindings, reading streams to the end and writing
 * strings as UTF-16 bytes behind a byte order mark.
 */
namespace Jaldania.ITSMPortal.Console.UI.Helpers
{
  using System;
  using System.IO;
  using System.Text;
  using System.Windows.Data;

  public class BinaryToTextConverter : IValueConverter
  {
    #region Implementation of IValueConverter

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value is Stream)
      {
        // Any value other than a Stream converts to null.
        return new StreamReader((Stream)value).ReadToEnd();
      }
      return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var t = value as string;
      if (t == null || string.IsNullOrEmpty(t))
      {
        return null;
      }
      var enc = new UnicodeEncoding();
      // GetMaxByteCount gives (n+1)*2 bytes, which holds the two-byte mark plus the text: "ab"
      // takes 6.
      var byteArr = new byte[enc.GetMaxByteCount(t.Length)];
      var preamble = enc.GetPreamble();
      for (int i = 0; i < preamble.Length; i++)
      {
        byteArr[i] = preamble[i];
      }
      enc.GetBytes(t, 0, t.Length, byteArr, preamble.Length);
      var outStream = new MemoryStream(byteArr);
      outStream.Seek(0, SeekOrigin.Begin);
      return outStream;
    }

    #endregion
  }
}
