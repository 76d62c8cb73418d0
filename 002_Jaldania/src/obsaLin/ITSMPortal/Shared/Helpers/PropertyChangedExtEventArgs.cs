/*
 * Carries a property name with its old and new values; the constructor stores the three arguments,
 * which stay settable afterwards.
 */
namespace obsaLin.ITSMPortal.Shared.Helpers
{
  public class PropertyChangedExtEventArgs
  {
    public string PropertyName { get; set; }
    public object OldValue { get; set; }
    public object NewValue { get; set; }

    public PropertyChangedExtEventArgs(string propertyName, object oldValue, object newValue)
    {
      this.PropertyName = propertyName;
      this.OldValue = oldValue;
      this.NewValue = newValue;
    }
  }
}
