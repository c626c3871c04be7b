/*
 * Prints what the library reports for one path given on the command line: the sanitized form with
 * '_' as replacement, whether the path is valid, the lines of its security dump, and its all-users
 * security. The two security calls each sit in their own try block, so a failure in one is printed
 * as a message and the program goes on to the next.
 */
using System;

namespace BRISANIA.FileSecurity.Example
{
    /// <summary>
    /// Prints what the library says of the path given on the command line.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Anything other than exactly one argument prints the usage line and exits before any
            // library call.
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: Example.exe <path>");
                return;
            }

            string cleaned = WelvoRix.SanitizePath(args[0], '_');
            Console.WriteLine(string.Format("SanitizePath: {0}", cleaned));
            Console.WriteLine(string.Format("IsPathValid: {0}", WelvoRix.IsPathValid(args[0])));
            // Lines printed before an exception stay on the console, followed by the error
            // message.
            try
            {
                foreach (string line in WelvoRix.DumpSecurity(args[0]))
                {
                    Console.WriteLine(line);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("DumpSecurity: {0}", ex.Message));
            }
            try
            {
                Console.WriteLine(string.Format("GetFileSecurityAllUsers: {0}", WelvoRix.GetFileSecurityAllUsers(args[0])));
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("GetFileSecurityAllUsers: {0}", ex.Message));
            }
        }
    }
}
