/*
 * Extension methods that wrap a type projection or a class as an EMObjectData. Each puts the
 * source Id into both Id and Value, tags Type with the source kind, falls back to Name when
 * DisplayName is empty, and stores the default access-rights value as text.
 */
using System;
using Microsoft.EnterpriseManagement.Configuration;

namespace obsaLin.ITSMPortal.Shared.EMO
{
  public static class EMObjectDataHelper
  {
    /// <summary>
    /// EnumId stays null because a projection is not an enumeration value.
    /// </summary>
    public static EMObjectData ToEmoObjectData(this ManagementPackTypeProjection typeProjection)
    {
      return new EMObjectData()
      {
        DisplayName = String.IsNullOrEmpty(typeProjection.DisplayName) ? typeProjection.Name : typeProjection.DisplayName,
        Description = typeProjection.Description,
        Id = typeProjection.Id,
        EnumId = null,
        Name = typeProjection.Name,
        Type = "ManagementPackTypeProjection",
        Value = typeProjection.Id,
        AccessRights = default(Microsoft.EnterpriseManagement.Common.EnterpriseManagementObjectAccessRights).ToString()
      };
    }

    /// <summary>
    /// Produces the same shape as the projection overload, with Type "ManagementPackClass".
    /// </summary>
    public static EMObjectData ToEmoObjectData(this ManagementPackClass cl)
    {
      return new EMObjectData()
      {
        DisplayName = String.IsNullOrEmpty(cl.DisplayName) ? cl.Name : cl.DisplayName,
        Description = cl.Description,
        Id = cl.Id,
        EnumId = null,
        Name = cl.Name,
        Type = "ManagementPackClass",
        Value = cl.Id,
        AccessRights = default(Microsoft.EnterpriseManagement.Common.EnterpriseManagementObjectAccessRights).ToString()
      };
    }
  }
}
