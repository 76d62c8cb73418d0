/*
 * Queries Active Directory: extracts the server part of an LDAP path, lists group members or a
 * user's groups as domain and name pairs, and resolves a DNS domain name to its NetBIOS name. The
 * group and user lookups open a domain PrincipalContext per call and dispose it, together with the
 * found principal, before returning. GetNetBiosName falls back to the first label of the name when
 * the directory gives no answer.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace obsaLin.SupportGroupAssigment.Helpers
{
    public class ADHelper
    {
        public class ADGroupData
        {
            public string Name { get; set; }
            public string Domain { get; set; }
        }

        private static Regex _ldapPathDomainRegex = new Regex(@"LDAP:\/\/(?<domain>[^\/]+)\/.+");

        public static string GetDomainFromDN(string dn)
        {
            Match domainMatch = _ldapPathDomainRegex.Match(dn);

            string domain = domainMatch.Success ? domainMatch.Groups["domain"].Value : null;

            return domain;
        }

        public static List<ADGroupData> GetGroupMembers(string domain, string groupName, bool recursive, IdentityType type)
        {

            using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domain))
            {
                // A group that cannot be found yields an empty list rather than an error. With
                // recursive true, members of nested groups are returned as well.
                using (GroupPrincipal group = GroupPrincipal.FindByIdentity(context, type, groupName))
                {
                    if (group == null)
                    {
                        return new List<ADGroupData>();
                    }

                    var members = group.GetMembers(recursive);
                    List<ADGroupData> list = new List<ADGroupData>();

                    foreach (Principal principal in members)
                    {
                        var sidStr = principal.Sid.Translate(typeof(NTAccount)).ToString();
                        var parts = sidStr.Split('\\');
                        list.Add(new ADGroupData() { Name = parts[1], Domain = parts[0] });
                    }

                    return list;
                }
            }
        }

        public static List<ADGroupData> GetGroups(string domain, string userName, IdentityType type)
        {
            using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domain))
            {
                using (UserPrincipal user = UserPrincipal.FindByIdentity(context, type, userName))
                {
                    if (user == null)
                    {
                        return new List<ADGroupData>();
                    }

                    // Groups are looked up through the same context, and an unknown user yields an
                    // empty list. Each group is split into domain and name as in GetGroupMembers.
                    var groups = user.GetGroups(context);
                    var list = new List<ADGroupData>();

                    foreach (Principal principal in groups)
                    {
                        var sidStr = principal.Sid.Translate(typeof(NTAccount)).ToString();
                        var parts = sidStr.Split('\\');
                        list.Add(new ADGroupData() { Name = parts[1], Domain = parts[0] });
                    }

                    return list;
                }
            }
        }

        public static string GetNetBiosName(string FQDN)
        {
            using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + FQDN + "/RootDSE"))
            {
                // RootDSE gives the configuration naming context, under which the Partitions
                // container holds one crossRef object per domain.
                string configurationNamingContext = entry.Properties["configurationNamingContext"].Value as string;

                if (!string.IsNullOrEmpty(configurationNamingContext))
                {
                    // The search looks one level below Partitions for crossRef objects whose
                    // dnsRoot equals the escaped FQDN and that have a netBIOSName. The first
                    // non-empty value is returned.
                    using (DirectoryEntry partitions = new DirectoryEntry("LDAP://" + FQDN + "/cn=Partitions," + configurationNamingContext))
                    using (DirectorySearcher search = new DirectorySearcher(partitions)
                    {
                        Filter = "(&(objectcategory=Crossref)(dnsRoot=" + EscapeLdapFilterValue(FQDN) + ")(netBIOSName=*))",
                        SearchScope = SearchScope.OneLevel
                    })
                    using (SearchResultCollection results = search.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            string netbiosName = result.Properties["netBIOSName"][0] as string;

                            if (!string.IsNullOrEmpty(netbiosName))
                            {
                                return netbiosName;
                            }
                        }
                    }
                }
            }

            // Without a directory answer, the name before the first dot is used, so abc.def gives
            // abc. A name with no dot, or starting with one, is returned unchanged.
            int index = FQDN.IndexOf(".", StringComparison.OrdinalIgnoreCase);

            if (index > 0)
            {
                return FQDN.Substring(0, index);
            }
            else
            {
                return FQDN;
            }
        }

        /// <summary>
        /// Replaces each of the five characters with meaning in an LDAP filter (backslash,
        /// asterisk, both parentheses and NUL) with a backslash and its two-digit hex code, so a*b
        /// becomes a\2ab. Null or empty input is returned as is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder builder = new StringBuilder();

            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        builder.Append(@"\5c");
                        break;
                    case '*':
                        builder.Append(@"\2a");
                        break;
                    case '(':
                        builder.Append(@"\28");
                        break;
                    case ')':
                        builder.Append(@"\29");
                        break;
                    case '\0':
                        builder.Append(@"\00");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }
    }
}
