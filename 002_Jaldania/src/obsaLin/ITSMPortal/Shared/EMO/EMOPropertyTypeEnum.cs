/*
 * Property type names. The @ prefix lets C# keywords serve as member names, so @int.ToString()
 * gives "int". Members take values 0 to 9 in the order listed.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ServiceManager.UI.Authoring.ManagementPack;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    public enum EMOPropertyTypeEnum
    {
        @int,
        @decimal,
        @double,
        @string,
        datetime,
        guid,
        @bool,
        @enum,
        richtext,        
        binary
    }
}
