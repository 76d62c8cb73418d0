// Stands in for the Active Directory domain behind System.DirectoryServices.AccountManagement: the accounts,
// passwords and groups of signin-directory.txt beside this assembly (the build's copy, which the native
// LogonUserW stand-in reads too).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    internal class DirectoryData
    {
        internal static string FilePath => Path.Combine(Path.GetDirectoryName(typeof(DirectoryData).Assembly.Location), "signin-directory.txt");

        private DirectoryData(string[] lines)
        {
            // Each entry gets the line's index as the last part of its SID, which stays the same between reads.
            for (int i = 0; i < lines.Length; i++)
            {
                string[] fields = lines[i].Trim().Split(':');
                switch (fields[0])
                {
                    case "domain":
                        Domain = fields[1];
                        break;
                    case "user":
                        Users.Add(new Entry { Name = fields[1], Password = fields[2], Rid = 1000 + i });
                        break;
                    case "group":
                        Groups.Add(new Entry { Name = fields[1], Members = fields[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), Rid = 1000 + i });
                        break;
                }
            }
        }

        internal class Entry
        {
            public string Name;
            public string Password;
            public string[] Members = new string[0];
            public int Rid;
        }

        internal string Domain { get; private set; }

        internal List<Entry> Users { get; } = new List<Entry>();

        internal List<Entry> Groups { get; } = new List<Entry>();

        internal static DirectoryData Load()
        {
            return new DirectoryData(File.ReadAllLines(FilePath));
        }

        /// <summary>The groups that list the account or group directly.</summary>
        internal IEnumerable<Entry> GroupsOf(string name)
        {
            return Groups.Where(g => g.Members.Contains(name, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Writes a new password into the file (through a copy, so that a reader never sees half a file). The
        /// directory writes its store with its own rights, as a domain controller does, not with those of the
        /// caller (SignInManager.ChangePassword runs impersonated as the user).
        /// </summary>
        internal static void SetPassword(string user, string password)
        {
            using (WindowsIdentity.Impersonate(IntPtr.Zero))
            {
                string[] lines = File.ReadAllLines(FilePath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] fields = lines[i].Trim().Split(':');
                    if (fields[0] == "user" && string.Equals(fields[1], user, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = "user:" + fields[1] + ":" + password;
                    }
                }
                string written = FilePath + ".new";
                File.WriteAllLines(written, lines);
                File.Copy(written, FilePath, true);
                File.Delete(written);
            }
        }
    }
}
