// Stands in for System.Management.Automation.AuthorizationManager (PowerShell): the portal sets one on its
// session state. pwsh runs the scripts under its own execution policy (on Linux: Unrestricted).
namespace System.Management.Automation
{
    public class AuthorizationManager
    {
        public AuthorizationManager(string shellId)
        {
        }
    }
}
