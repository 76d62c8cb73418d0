/*
 * Extension methods turning a management pack class or type projection into EMObjectData, the
 * wrapper stored in EMObject values. Both fill it the same way: the Id serves as both Id and
 * Value, EnumId stays null, Type names the source kind, and access rights hold the string form of
 * None.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    public static class EMObjectDataHelper
    {
        public static EMObjectData ToEmoObjectData(this ManagementPackClass cl)
        {
            // An empty DisplayName falls back to Name, so lists still show text for the item.
            return new EMObjectData()
            {
                DisplayName = string.IsNullOrEmpty(cl.DisplayName) ? cl.Name : cl.DisplayName,
                Description = cl.Description,
                Id = cl.Id,
                EnumId = null,
                Name = cl.Name,
                Type = "ManagementPackClass",
                Value = cl.Id,
                AccessRights = EnterpriseManagementObjectAccessRights.None.ToString()
            };
        }
        
        public static EMObjectData ToEmoObjectData(this ManagementPackTypeProjection typeProjection)
        {
            return new EMObjectData()
            {
                DisplayName = string.IsNullOrEmpty(typeProjection.DisplayName) ? typeProjection.Name : typeProjection.DisplayName,
                Description = typeProjection.Description,
                Id = typeProjection.Id,
                EnumId = null,
                Name = typeProjection.Name,
                Type = "ManagementPackTypeProjection",
                Value = typeProjection.Id,
                AccessRights = EnterpriseManagementObjectAccessRights.None.ToString()
            };
        }
    }
}
