using Microsoft.EnterpriseManagement.Common;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    /// <summary>
    /// Wraps a Service Manager object into an EMObject dictionary (EMOWraperPortal).
    /// </summary>
    public interface ISdkEMOWrapper
    {
        EMObject WrapObject(EnterpriseManagementObject emo);
    }
}
