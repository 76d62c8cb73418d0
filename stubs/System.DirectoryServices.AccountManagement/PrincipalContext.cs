// Stands in for System.DirectoryServices.AccountManagement.PrincipalContext and ContextType: a connection to
// the stand-in directory (DirectoryData). Every domain name reaches it: under Mono an account carries no
// domain, and the directory has one.
namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain,
        ApplicationDirectory
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            ContextType = contextType;
            Name = name;
            Data = DirectoryData.Load();
        }

        public ContextType ContextType { get; }

        public string Name { get; }

        internal DirectoryData Data { get; }

        public void Dispose()
        {
        }
    }
}
