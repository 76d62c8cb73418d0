/*
 * Entity type named after EMObject's namespace and name, with no members of its own.
 */
using Microsoft.Data.Edm.Library;
using obsaLin.ITSMPortal.Shared.EMO;

namespace obsaLin.ITSMPortal.OData
{
  public class EdmEmoType : EdmEntityType
  {
    #region Constructors
    public EdmEmoType()
      : base(typeof(EMObject).Namespace, typeof(EMObject).Name)
    {
    }

    #endregion
  }
}
