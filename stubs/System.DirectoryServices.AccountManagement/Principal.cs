// Stands in for System.DirectoryServices.AccountManagement.Principal, UserPrincipal, GroupPrincipal,
// PrincipalSearchResult<T>, IdentityType and PasswordException: the accounts and groups of the stand-in
// directory (DirectoryData), as SignInManager, ActiveDirectoryHelper, ADHelper and XmlHelper use them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum IdentityType
    {
        SamAccountName,
        Name,
        UserPrincipalName,
        DistinguishedName,
        Sid,
        Guid
    }

    public class PasswordException : Exception
    {
        public PasswordException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The SID of a principal. Mono's SecurityIdentifier maps only well-known SIDs to account names, so the
    /// principal's SID translates through the directory that issued it: to "DOMAIN\name" as an NTAccount.
    /// </summary>
    public class PrincipalSid
    {
        private readonly Principal principal;

        internal PrincipalSid(Principal principal, int rid)
        {
            this.principal = principal;
            Value = "S-1-5-21-0-0-0-" + rid;
        }

        public string Value { get; }

        public IdentityReference Translate(Type targetType)
        {
            if (targetType == typeof(NTAccount))
            {
                return new NTAccount(principal.Context.Data.Domain, principal.Name);
            }
            return new SecurityIdentifier(Value);
        }

        public override string ToString()
        {
            return Value;
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> principals;

        internal PrincipalSearchResult(IEnumerable<T> principals)
        {
            this.principals = principals.ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return principals.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        internal Principal(PrincipalContext context, DirectoryData.Entry entry)
        {
            Context = context;
            Name = entry.Name;
            Sid = new PrincipalSid(this, entry.Rid);
        }

        public PrincipalContext Context { get; }

        public string Name { get; }

        public PrincipalSid Sid { get; }

        /// <summary>The groups that hold this principal directly.</summary>
        public PrincipalSearchResult<Principal> GetGroups()
        {
            return GetGroups(Context);
        }

        public PrincipalSearchResult<Principal> GetGroups(PrincipalContext contextToQuery)
        {
            return new PrincipalSearchResult<Principal>(contextToQuery.Data.GroupsOf(Name).Select(g => new GroupPrincipal(contextToQuery, g)));
        }

        /// <summary>The directory has no LDAP entry behind its principals (there is no LDAP server here).</summary>
        public object GetUnderlyingObject()
        {
            return null;
        }

        /// <summary>No property of a principal is set here; a password change is stored when it is made.</summary>
        public void Save()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>The entry the identity names: a name (with or without "DOMAIN\" or "@domain") or a SID.</summary>
        internal static DirectoryData.Entry Find(IEnumerable<DirectoryData.Entry> entries, IdentityType identityType, string identityValue)
        {
            if (identityValue == null)
            {
                return null;
            }
            // Every identity type but Sid matches only the name left after any "DOMAIN\" prefix
            // and "@" suffix, so a distinguished name or GUID finds nothing here. Where several
            // entries match, the first is returned, while the real FindByIdentity throws
            // MultipleMatchesException.
            string name = identityValue.Substring(identityValue.IndexOf('\\') + 1).Split('@')[0];
            return entries.FirstOrDefault(e => identityType == IdentityType.Sid
                ? "S-1-5-21-0-0-0-" + e.Rid == identityValue
                : string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class UserPrincipal : Principal
    {
        internal UserPrincipal(PrincipalContext context, DirectoryData.Entry entry) : base(context, entry)
        {
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            // The real one-argument FindByIdentity tries every identity format in turn. This stub
            // reads a value beginning "S-1-" as a SID and anything else as an account name.
            return FindByIdentity(context, identityValue.StartsWith("S-1-", StringComparison.Ordinal) ? IdentityType.Sid : IdentityType.SamAccountName, identityValue);
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            DirectoryData.Entry entry = Find(context.Data.Users, identityType, identityValue);
            return entry == null ? null : new UserPrincipal(context, entry);
        }

        public void ChangePassword(string oldPassword, string newPassword)
        {
            DirectoryData.Entry entry = Find(DirectoryData.Load().Users, IdentityType.SamAccountName, Name);
            if (entry == null || entry.Password != oldPassword)
            {
                throw new PasswordException("The specified network password is not correct.");
            }
            // The store holds one account a line with ':' between fields.
            if (string.IsNullOrEmpty(newPassword) || newPassword.IndexOfAny(new[] { ':', '\r', '\n' }) >= 0)
            {
                // A real domain's password policy checks length, complexity and history. This stub
                // rejects only an empty password or one containing ':' or a line break.
                throw new PasswordException("The password does not meet the password policy requirements.");
            }
            DirectoryData.SetPassword(Name, newPassword);
        }
    }

    public class GroupPrincipal : Principal
    {
        internal GroupPrincipal(PrincipalContext context, DirectoryData.Entry entry) : base(context, entry)
        {
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            DirectoryData.Entry entry = Find(context.Data.Groups, identityType, identityValue);
            return entry == null ? null : new GroupPrincipal(context, entry);
        }

        /// <summary>The direct members; recursive: the accounts in this group and in the groups nested in it.</summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            return new PrincipalSearchResult<Principal>(Members(Name, recursive, new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
        }

        private IEnumerable<Principal> Members(string group, bool recursive, HashSet<string> seen)
        {
            DirectoryData data = Context.Data;
            foreach (string member in data.Groups.First(g => string.Equals(g.Name, group, StringComparison.OrdinalIgnoreCase)).Members)
            {
                DirectoryData.Entry nested = Find(data.Groups, IdentityType.Name, member);
                DirectoryData.Entry user = Find(data.Users, IdentityType.Name, member);
                if (nested != null && recursive)
                {
                    foreach (Principal principal in seen.Add(nested.Name) ? Members(nested.Name, true, seen) : Enumerable.Empty<Principal>())
                    {
                        yield return principal;
                    }
                }
                else if (nested != null)
                {
                    yield return new GroupPrincipal(Context, nested);
                }
                else if (user != null && seen.Add(user.Name))
                {
                    yield return new UserPrincipal(Context, user);
                }
            }
        }
    }
}
