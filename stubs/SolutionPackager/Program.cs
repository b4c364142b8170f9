// Stand-in for SolutionPackager.exe of the Dynamics CRM SDK: /a:Extract unpacks a solution zip into
// a folder (solution.xml and customizations.xml going to Other/Solution.xml and
// Other/Customizations.xml) and /a:Pack zips such a folder back. The components themselves are
// not split into separate files.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Stubs.SolutionPackager
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            Func<string, string> value = name => args.Where(a => a.StartsWith("/" + name + ":", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(name.Length + 2).Replace('\\', '/')).FirstOrDefault();
            string action = value("a");
            string zipFile = value("zipfile");
            string folder = value("folder");
            // /packagetype and /allowDelete are accepted but ignored here. The real tool uses
            // /packagetype to choose managed or unmanaged output and /allowDelete to decide
            // whether extraction removes files that are no longer in the solution.
            bool clobber = args.Contains("/clobber", StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(folder))
            {
                Console.WriteLine("Usage: SolutionPackager /a:Extract|Pack /zipfile:<file> /folder:<folder> [/clobber] [/packagetype:<type>] [/allowDelete:Yes|No] [/nologo]");
                return 1;
            }

            if (string.Equals(action, "Extract", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(zipFile) || !File.Exists(zipFile))
                {
                    Console.WriteLine("Error: the solution file '{0}' does not exist.", zipFile);
                    return 2;
                }
                using (ZipArchive zip = ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Name.Length > 0))
                    {
                        string target = Path.Combine(folder, FolderName(entry.FullName));
                        if (File.Exists(target) && !clobber)
                        {
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                        Console.WriteLine("Extracted " + target);
                    }
                }
            }
            else if (string.Equals(action, "Pack", StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zipFile);
                using (ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
                {
                    string root = Path.GetFullPath(folder).TrimEnd('/') + "/";
                    foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    {
                        zip.CreateEntryFromFile(file, ZipName(file.Substring(root.Length)));
                    }
                }
                Console.WriteLine("Packed " + zipFile);
            }
            else
            {
                Console.WriteLine("Error: unknown action '{0}'.", action);
                return 1;
            }
            return 0;
        }

        private static string FolderName(string zipName)
        {
            return zipName == "solution.xml" ? "Other/Solution.xml" : zipName == "customizations.xml" ? "Other/Customizations.xml" : zipName;
        }

        private static string ZipName(string folderName)
        {
            return folderName == "Other/Solution.xml" ? "solution.xml" : folderName == "Other/Customizations.xml" ? "customizations.xml" : folderName;
        }
    }
}
