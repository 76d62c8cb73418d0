// Stands in for System.Management.Automation.PSCredential, PSCredentialTypes and PSCredentialUIOptions
// (PowerShell): the types of PSHostUserInterface.PromptForCredential. Nothing prompts here (no console).
namespace System.Management.Automation
{
    public class PSCredential
    {
    }

    [Flags]
    public enum PSCredentialTypes
    {
        Generic = 1,
        Domain = 2,
        Default = Generic | Domain
    }

    [Flags]
    public enum PSCredentialUIOptions
    {
        None = 0,
        ValidateUserNameSyntax = 1,
        AlwaysPrompt = 2,
        ReadOnlyUserName = 3,
        Default = ValidateUserNameSyntax
    }
}
