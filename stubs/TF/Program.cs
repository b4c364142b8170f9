// Stand-in for TF.exe, the command-line client of Team Foundation Server (a server that is not
// rebuilt here). It prints what it was asked and the local items under the path; delete removes
// the local items, as tf does before the check-in. No server is contacted.
using System;
using System.IO;
using System.Linq;

namespace Stubs.Tf
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            string[] commands = { "get", "checkout", "add", "undo", "delete", "checkin" };
            if (args.Length < 2 || !commands.Contains(args[0].ToLower()))
            {
                Console.WriteLine("Usage: tf get|checkout|add|undo|delete|checkin <path> [/recursive] [/login:user,password] [/noprompt] [/override:reason]");
                return 1;
            }

            string command = args[0].ToLower();
            string path = Path.GetFullPath(args[1].Replace('\\', '/'));
            string login = args.Where(a => a.StartsWith("/login:", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(7).Split(',')[0]).FirstOrDefault();
            string reason = args.Where(a => a.StartsWith("/override:", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(10)).FirstOrDefault();
            Console.WriteLine("tf {0} {1}{2}{3}{4}", command, path,
                args.Contains("/recursive", StringComparer.OrdinalIgnoreCase) ? " /recursive" : "",
                login != null ? " as " + login : "",
                reason != null ? " (policy override: " + reason + ")" : "");

            string[] items = Directory.Exists(path) ? Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories) : File.Exists(path) ? new[] { path } : new string[0];
            if (items.Length == 0 && !Directory.Exists(path))
            {
                Console.WriteLine("No items match " + path);
                return 1;
            }
            foreach (string item in items)
            {
                Console.WriteLine("  {0}: {1}", command, item);
            }

            if (command == "delete")
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else
                {
                    File.Delete(path);
                }
            }
            return 0;
        }
    }
}
