// Stand-in for the maker's makecksm.exe (not part of the product), which part 2's build embeds as
// Talrelor.Deployment.SetupHelper.Resources.makecksm.exe for Setup.OpenChecksum and ReCreateChecksum.
// Use: makecksm "<cks path>" /m <patterns...>
// Writes the .cks file: one line per file of its folder matching a pattern, "<name> <SHA-256>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace MakeChecksum
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3 || args[1] != "/m")
            {
                Console.Error.WriteLine("makecksm \"<cks path>\" /m <patterns...>");
                return 1;
            }

            string cksPath = Path.GetFullPath(args[0]);
            string folder = Path.GetDirectoryName(cksPath);
            if (!Directory.Exists(folder))
            {
                Console.Error.WriteLine("Folder not found: " + folder);
                return 2;
            }

            SortedSet<string> files = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < args.Length; i++)
            {
                foreach (string file in Directory.GetFiles(folder, args[i]))
                {
                    if (!string.Equals(Path.GetFullPath(file), cksPath, StringComparison.OrdinalIgnoreCase))
                    {
                        files.Add(file);
                    }
                }
            }

            List<string> lines = new List<string>();
            using (SHA256 sha = SHA256.Create())
            {
                foreach (string file in files)
                {
                    lines.Add(Path.GetFileName(file) + " " + BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", string.Empty));
                }
            }

            File.WriteAllLines(cksPath, lines);
            return 0;
        }
    }
}
