/*
 * Holds one property value together with its metadata: name, id, display text, enum identity,
 * access rights, maximum length and a dirty flag. The Value setter turns any Stream into a base64
 * string by copying it into memory. ValueAsBigInt derives a padded, sortable string from work-item
 * style Id values. FromEnumeration wraps a management pack enumeration value.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;


namespace obsaLin.ITSMPortal.Shared.EMO
{
  public class EMObjectData
  {
    /// <summary>
    /// Matches a non-digit prefix followed by a digit suffix, as in "IR123".
    /// </summary>
    private Regex wiId = new Regex(@"^(\D+)(\d+)$");
    public string Name { get; set; }
    public Guid Id { get; set; }
    public string DisplayName { get; set; }
    public String Description { get; set; }

    private object value = null;
    private const int _DefaultCopyBufferSize = 81920;

    /// <summary>
    /// Copies in buffer-sized chunks until Read returns 0, starting from the source's current
    /// position.
    /// </summary>
    private void InternalCopyTo(Stream source, Stream destination, int bufferSize = _DefaultCopyBufferSize)
    {
      if (destination == null)
      {
        throw new ArgumentNullException("destination");
      }

      if (!source.CanRead)
      {
        throw new InvalidOperationException("Cannot read from source stream");
      }

      if (!destination.CanRead)
      {
        throw new InvalidOperationException("Cannot write to destination stream");
      }

      if (bufferSize <= 0)
      {
        throw new ArgumentException("Buffer size cannot be less or equal to zero");
      }

      byte[] buffer = new byte[bufferSize];
      int bytesRead;
      while ((bytesRead = source.Read(buffer, 0, buffer.Length)) != 0)
      {
        destination.Write(buffer, 0, bytesRead);
      }

    }

    public Object Value
    {
      get { return this.value; }
      set
      {
        // The caller's stream is read to its end but not closed; only the base64 text is kept.
        if (value is Stream)
        {
          var s = (Stream)value;

          using (var ms = new MemoryStream())
          {
            InternalCopyTo(s, ms);
            byte[] ba = ms.ToArray();
            this.value = Convert.ToBase64String(ba);
          }
        }
        else
        {
          this.value = value;
        }
      }
    }

    public string ValueAsBigInt
    {
      get
      {
        // For Name "Id" and value "IR123": "IR" + "9" + six zeros + "123" gives "IR9000000123". A
        // suffix longer than nine digits makes the zero count negative and throws. Any other input
        // returns "".
        if (Name == "Id" && value is string)
        {
          Match m = wiId.Match((string)value);
          if (m.Success)
          {
            return m.Groups[1].Value + "9" + (new string('0', 9 - m.Groups[2].Value.Length)) + m.Groups[2].Value;
          }
        }
        return "";
      }
    }

    public string Type { get; set; }

    public Guid? EnumTypeId { get; set; }

    public Guid? EnumId { get; set; }
    
    public string EnumName { get; set; }

    public string AccessRights { get; set; }

    public int? MaxLength { get; set; }

    public bool IsDirty { get; set; }

    /// <summary>
    /// The display name, or the name when it is empty, goes into Value; EnumTypeId is Guid.Empty
    /// and access is Read.
    /// </summary>
    public static EMObjectData FromEnumeration(Microsoft.EnterpriseManagement.Configuration.ManagementPackEnumeration curEnumValue)
    {
      return new EMObjectData()
      {
        DisplayName = "",
        Value = String.IsNullOrEmpty(curEnumValue.DisplayName) ? curEnumValue.Name : curEnumValue.DisplayName,
        Name = "",
        EnumTypeId = Guid.Empty,
        EnumId = curEnumValue.Id,
        EnumName = curEnumValue.Name,
        Type = "Enum",
        AccessRights = Microsoft.EnterpriseManagement.Common.EnterpriseManagementObjectAccessRights.Read.ToString()
      };
    }
  }
}
