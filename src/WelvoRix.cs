/*
 * Reads, checks, grants and removes Windows file-system access rules, mostly for the well-known
 * Everyone group, and screens paths and strings before they are used. The file operations that
 * take a path run IsPathValid first and throw a plain Exception when it fails, while the directory
 * operations read and write the access list without that check. Each change is a
 * read-modify-write: the current security object is fetched, one rule is added or removed in
 * memory, and the whole object is written back. The Everyone name is resolved from the world SID
 * each time it is needed, and FS_Rights is the single mask that grants, removals and the all-users
 * checks share.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace BRISANIA.FileSecurity
{
    using System.Security.AccessControl;

    /// <summary>
    /// Provides methods for managing access rights within the file and directory system.
    /// </summary>
    public static class WelvoRix
    {
        private static readonly char[] invalidFilenameChars;
        /// <summary>
        /// Filled in the static constructor and read by IsPathValid, which builds a fresh regex
        /// character class from it on every call.
        /// </summary>
        private static readonly char[] invalidPathChars;
        /// <summary>
        /// Covers data, attribute, execute, delete and read-permission rights but leaves out
        /// ChangePermissions and TakeOwnership, so a holder cannot rewrite the access list.
        /// CheckAllUsersRules needs an exact match with this value, so changing it changes what
        /// counts as already granted and what the removals match.
        /// </summary>
        private static readonly FileSystemRights FS_Rights = FileSystemRights.ReadData
                                                           | FileSystemRights.WriteData
                                                           | FileSystemRights.AppendData
                                                           | FileSystemRights.ReadExtendedAttributes
                                                           | FileSystemRights.WriteExtendedAttributes
                                                           | FileSystemRights.ExecuteFile
                                                           | FileSystemRights.ReadAttributes
                                                           | FileSystemRights.WriteAttributes
                                                           | FileSystemRights.Delete
                                                           | FileSystemRights.ReadPermissions
                                                           | FileSystemRights.Synchronize;

        static WelvoRix()
        {
            invalidFilenameChars = Path.GetInvalidFileNameChars();
            invalidPathChars = Path.GetInvalidPathChars();
            Array.Sort(invalidFilenameChars);
            Array.Sort(invalidPathChars);
        }

        /// <summary>
        /// Throws on a null path. The folder checks ignore case, and a path that has the Windows,
        /// internet-cache or cookies folder anywhere in it is rejected, not just one that starts
        /// with it. Any path starting with '.', ';', ':', '\' or '/' is rejected, which turns away
        /// all relative "." forms and rooted forms that lack a drive, and so is any path with a ".."
        /// segment.
        /// </summary>
        public static bool IsPathValid(string filepath)
        {
            // Make sure the file isn't a system or internet cache file
            if (filepath.IndexOf(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase) >= 0 ||
                filepath.IndexOf(Environment.GetFolderPath(Environment.SpecialFolder.InternetCache), StringComparison.OrdinalIgnoreCase) >= 0 ||
                filepath.IndexOf(Environment.GetFolderPath(Environment.SpecialFolder.Cookies), StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            /// Check that the filepath contains no illegal characters.
            Regex regexInvalidChars = new Regex("[" + Regex.Escape(new string(invalidPathChars)) + "]");
            // The escaped characters form one bracket class, so a single occurrence anywhere
            // rejects the path; for example, "C:\a|b.txt" fails on '|'.
            if (regexInvalidChars.IsMatch(filepath))
                return false;
            
            /// Ensure that the filepath cannot path above the root path.
            if (filepath.StartsWith(".") || filepath.StartsWith(Path.PathSeparator.ToString()) ||
                filepath.StartsWith(Path.VolumeSeparatorChar.ToString()) ||
                filepath.StartsWith(Path.DirectorySeparatorChar.ToString()) ||
                filepath.StartsWith(Path.AltDirectorySeparatorChar.ToString()) ||
                Array.IndexOf(filepath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), "..") >= 0)
                return false;

            /// And we also shouldn't allow the "\\" or "\ \" pattern to be in the filepath
            if (filepath.Contains(@"\\") || filepath.Contains(@"\ \"))
                return false;

            // Reached only when no check hit. For example, "C:\data\a.txt" passes unless one of
            // the three special folder paths appears inside it.
            return true;
        }

        /// <summary>
        /// Returns a string of the same length with every character outside the allowed set swapped
        /// for the replacement. For example, "a*b" with '_' gives "a_b".
        /// </summary>
        public static string CleanString(string aString, char replacement)
        {
            if (aString == null)
                return null;
            // A replacement that is not itself allowed makes the whole result null. For example,
            // '*' maps to '\0' here, so CleanString("x", '*') returns null.
            if (CleanChar(replacement, '\0') == '\0')
                return null;

            StringBuilder cleanName = new StringBuilder();
            for (int i = 0; i < aString.Length; i++)
            {
                // Each character is mapped on its own, so there is no collapsing or trimming. A
                // run of three bad characters becomes three replacements.
                cleanName.Append(CleanChar(aString[i], replacement));
            }
            return cleanName.ToString();
        }
        /// <summary>
        /// Allows ASCII digits, letters, the four characters 123 to 126 and a fixed list of
        /// punctuation that includes both slashes, ':' and space. Anything else, such as '*', '?',
        /// '&lt;', '%' or any non-ASCII letter, becomes the replacement.
        /// </summary>
        private static char CleanChar(char aChar, char replacement)
        {
            for (int i = 48; i < 58; ++i)
            {
                if (aChar == i)
                {
                    return (char)i;
                }
            }

            for (int i = 65; i < 91; ++i)
            {
                if (aChar == i)
                {
                    return (char)i;
                }
            }

            // The range runs through 126, so besides a to z it also keeps '{', '|', '}' and '~'.
            for (int i = 97; i < 127; ++i)
            {
                if (aChar == i)
                {
                    return (char)i;
                }
            }
            if (aChar == '(')
                return '(';
            if (aChar == ')')
                return ')';
            if (aChar == '[')
                return '[';
            if (aChar == ']')
                return ']';
            if (aChar == '!')
                return '!';
            if (aChar == '@')
                return '@';
            if (aChar == '#')
                return '#';
            if (aChar == '$')
                return '$';
            if (aChar == '^')
                return '^';
            if (aChar == '&')
                return '&';
            if (aChar == '+')
                return '+';
            if (aChar == ',')
                return ',';
            if (aChar == '`')
                return '`';
            if (aChar == ';')
                return ';';
            if (aChar == '=')
                return '=';
            if (aChar == '/')
                return '/';
            if (aChar == '\\')
                return '\\';
            if (aChar == ':')
                return ':';
            if (aChar == '.')
                return '.';
            if (aChar == '-')
                return '-';
            if (aChar == '_')
                return '_';
            if (aChar == ' ')
                return ' ';

            // Reached for every character that matched none of the ranges or listed symbols.
            return replacement;
        }

        /// <summary>
        /// Produces one line per access rule, or an empty list when the file has none. The path
        /// check runs before anything is read.
        /// </summary>
        public static List<string> DumpSecurity(string fileName)
        {
            if (IsPathValid(fileName) == false)
                throw new Exception("Path contains invalid chars or is of invalid format");

            List<string> ret = new List<string>();
            FileSecurity fs = File.GetAccessControl(fileName);
            // The two true arguments take in both explicit and inherited rules. NTAccount makes
            // IdentityReference hold account names instead of SID strings.
            AuthorizationRuleCollection rules = fs.GetAccessRules(true, true, typeof(NTAccount));
            foreach (FileSystemAccessRule rule in rules)
            {
                // For example, an inherited Allow rule for Everyone gives "C:\data\a.txt provides
                // ReadAndExecute, Synchronize access for Everyone". Any rule that is not Allow is
                // worded "denies".
                string entry = string.Format("{0} {1} {2} access for {3}", fileName, rule.AccessControlType == AccessControlType.Allow ? "provides" : "denies", rule.FileSystemRights, rule.IdentityReference);
                ret.Add(entry);
            }
            return ret;
        }

        /// <summary>
        /// Unlike the file variant, this method does not check the path before reading it.
        /// </summary>
        public static bool GetDirSecurityAllUsers(string path)
        {
            /// GetAccessControl(string path) must have program authority to execute this function
            DirectorySecurity ds = Directory.GetAccessControl(path);
            AuthorizationRuleCollection rules = ds.GetAccessRules(true, true, typeof(NTAccount));
            // The result is true only for an Everyone Allow rule whose rights equal FS_Rights
            // exactly. A rule for FullControl or for a subset does not count.
            return CheckAllUsersRules(rules);
        }
        public static bool GetFileSecurityAllUsers(string filePath)
        {
            if (IsPathValid(filePath) == false)
                throw new Exception("Path contains invalid chars or is of invalid format");

            FileSecurity fs = File.GetAccessControl(filePath);
            AuthorizationRuleCollection rules = fs.GetAccessRules(true, true, typeof(NTAccount));
            return CheckAllUsersRules(rules);
        }

        /// <summary>
        /// The rule carries no inheritance flags, which fits a file. Because the whole security
        /// object is written back, a change made by someone else between the read and the write is
        /// overwritten.
        /// </summary>
        private static void AddFileSecurity(string fileName, string account, FileSystemRights rights, AccessControlType controlType)
        {
            if (IsPathValid(fileName) == false)
                throw new Exception("Path contains invalid chars or is of invalid format");

            FileSecurity fs = File.GetAccessControl(fileName);
            /// Add the FileSystemAccessRule to the security settings.
            fs.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));
            /// Set the new access settings.
            File.SetAccessControl(fileName, fs);
        }

        /// <summary>
        /// Adds the rule only when no existing rule, explicit or inherited, has the same account
        /// and exactly the same rights. When such a rule exists, nothing is written.
        /// </summary>
        public static void AddDirectorySecurity(string directory, string account, FileSystemRights rights, AccessControlType controlType)
        {
            DirectorySecurity dirSecurity = Directory.GetAccessControl(directory);
            AuthorizationRuleCollection existingRules = dirSecurity.GetAccessRules(true, true, typeof(NTAccount));
            bool notFound = true;
            foreach (FileSystemAccessRule existingRule in existingRules)
            {
                // The account is compared without regard to case against the full NTAccount value,
                // which includes any domain prefix. The control type is not compared, so a
                // matching Deny rule also stops the add.
                if (string.Compare(account, existingRule.IdentityReference.Value, true) == 0 &&
                    existingRule.FileSystemRights == rights)
                {
                    notFound = false;
                    break;
                }
            }

            /// only add security rule if necessary
            if (notFound)
            {
                // ContainerInherit and ObjectInherit with no propagation limits let the rule apply
                // to the directory, its subfolders and its files.
                InheritanceFlags inheritFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                PropagationFlags propagationFlags = PropagationFlags.None;
                FileSystemAccessRule accessRule = new FileSystemAccessRule(account, rights, inheritFlags, propagationFlags, controlType);

                /// Add the FileSystemAccessRule to the security settings.
                dirSecurity.AddAccessRule(accessRule);

                // A failure while writing the access list is traced and thrown on to the caller.
                try
                {
                    /// Set the new access settings.  
                    Directory.SetAccessControl(directory, dirSecurity);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                    System.Diagnostics.Trace.WriteLine(ex.InnerException?.Message);
                    // A bare throw keeps the original exception and stack trace after both
                    // messages are traced. The inner message line is written even when there is no
                    // inner exception.
                    throw;
                }
            }
        }

        /// <summary>
        /// Grants the Everyone account access to every file below the given directory.
        /// </summary>
        public static void SetAllFilesSecurityForEveryone(string parentDirectory)
        {
            // The name is resolved once here and passed down, so the recursion does not translate
            // the SID again for each directory.
            string account = CaptureEveryoneAccountName();
            SetAllFilesSecurityForEveryone(parentDirectory, account);
        }

        /// <summary>
        /// Recurses depth first, handling subdirectories before the files at this level. The
        /// directories themselves get no rule. The first file that fails its path check or
        /// access-list write throws and stops the walk, and files already changed keep their new
        /// rule.
        /// </summary>
        public static void SetAllFilesSecurityForEveryone(string parentDirectory, string account)
        {
            foreach (string subdir in Directory.GetDirectories(parentDirectory))
            {
                SetAllFilesSecurityForEveryone(subdir, account);
            }
            foreach (string fileName in Directory.GetFiles(parentDirectory))
            {
                // The paths from GetFiles start with parentDirectory, so a root that begins with
                // '.' makes every file fail IsPathValid.
                AddFileSecurity(fileName, account, FS_Rights, AccessControlType.Allow);
            }
        }
        public static void AddFileSecurityAllUsers(string fileName)
        {
            /// Using this instead of the "Everyone" string means we work on non-English systems.
            string account = CaptureEveryoneAccountName();
            AddFileSecurity(fileName, account, FS_Rights, AccessControlType.Allow);
        }
        public static void AddDirectorySecurityAllUsers(string directory)
        {
            string account = CaptureEveryoneAccountName();
            AddDirectorySecurity(directory, account, FS_Rights, AccessControlType.Allow);
        }
        public static void RemoveFileSecurityAllUsers(string fileName)
        {
            string account = CaptureEveryoneAccountName();
            // The rule built inside has no inheritance flags, the same shape
            // AddFileSecurityAllUsers gives it, so the removal lines up with the rule that was
            // granted.
            RemoveFileSecurity(fileName, account, FS_Rights, AccessControlType.Allow);
        }
        public static void RemoveDirectorySecurityAllUsers(string directory)
        {
            string account = CaptureEveryoneAccountName();
            RemoveDirectorySecurity(directory, account, FS_Rights, AccessControlType.Allow);
        }

        /// <summary>
        /// Validates the path, removes a matching rule from the fetched security object and writes
        /// the whole object back. If nothing matches, the access list is written back unchanged.
        /// </summary>
        public static void RemoveFileSecurity(string fileName, string account, FileSystemRights rights, AccessControlType controlType)
        {
            if (IsPathValid(fileName) == false)
                throw new Exception("Path contains invalid chars or is of invalid format");

            FileSecurity fs = File.GetAccessControl(fileName);
            /// Remove the FileSystemAccessRule from the security settings.
            fs.RemoveAccessRule(new FileSystemAccessRule(account, rights, controlType));
            /// Set the new access settings.
            File.SetAccessControl(fileName, fs);
        }

        /// <summary>
        /// Unlike RemoveFileSecurity, this method does not check the path. Any failure
        /// while writing is thrown to the caller.
        /// </summary>
        public static void RemoveDirectorySecurity(string directory, string account, FileSystemRights rights, AccessControlType controlType)
        {
            DirectorySecurity dirSecurity = Directory.GetAccessControl(directory);
    
            /// Remove the FileSystemAccessRule, with the inheritance AddDirectorySecurity gives it.
            dirSecurity.RemoveAccessRule(new FileSystemAccessRule(account, rights, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, controlType));

            /// Set the new access settings.
            Directory.SetAccessControl(directory, dirSecurity);
        }

        /// <summary>
        /// Gives the same results as CleanString, including null for a null input or a replacement
        /// that is not allowed.
        /// </summary>
        public static string SanitizePath(string input, char replacement)
        {
            return WelvoRix.CleanString(input, replacement);
        }

        /// <summary>
        /// The world SID is translated into the local account name, such as "Everyone" on an
        /// English system. This keeps the lookups working where that group has another name.
        /// </summary>
        private static string CaptureEveryoneAccountName()
        {
            SecurityIdentifier worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            NTAccount everyone = worldSid.Translate(typeof(NTAccount)) as NTAccount;
            // An empty string comes back only when the translation does not produce an NTAccount.
            if (everyone == null)
                return string.Empty;
            return everyone.ToString();
        }

        /// <summary>
        /// Stops at the first rule that matches; a collection with no rules gives false.
        /// </summary>
        private static bool CheckAllUsersRules(AuthorizationRuleCollection rules)
        {
            bool retVal = false;

            string accountName = CaptureEveryoneAccountName();

            foreach (AuthorizationRule authRule in rules)
            {
                // The name comparison here is ordinal and case-sensitive, unlike the
                // case-insensitive comparison in AddDirectorySecurity.
                if (authRule.IdentityReference.ToString() != accountName)
                    continue;

                FileSystemAccessRule accessRule = (FileSystemAccessRule)authRule;
                // The cast holds because both callers pass rules taken from file or directory
                // security objects.
                if (accessRule.FileSystemRights == FS_Rights && accessRule.AccessControlType == AccessControlType.Allow)
                {
                    retVal = true;
                    break;
                }
            }

            return retVal;
        }
        
        /// <summary>
        /// Cleans each part with '_', joins the parts, cleans the result again and returns null
        /// when it fails IsPathValid. For example, "C:\data" and "a*b.txt" give "C:\data\a_b.txt",
        /// while "a|b" keeps its '|' through cleaning and so leads to null.
        /// </summary>
        public static string CombinePath(string path1, string path2)
        {
            path1 = WelvoRix.CleanString(path1, '_');
            path2 = WelvoRix.CleanString(path2, '_');

            // If the cleaned path2 is rooted, Path.Combine returns it alone and path1 is dropped.
            // A null part, which CleanString returns for null input, makes Path.Combine throw.
            string path = Path.Combine(path1, path2);
            path = WelvoRix.CleanString(path, '_');
            // A combined path that begins with "." or contains a ".." segment ends here as null.
            // For example, "..\x" combined with "y" gives "..\x\y", which fails the check.
            if (IsPathValid(path) == false)
                path = null;

            return path;
        }
    }
}
