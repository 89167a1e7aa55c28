/*
 * Stand-in for the File Browser asset, written from its callers in src/; it is not the asset. The
 * dialog is a console prompt: it prints the title, the folder and the folder's entries that fit,
 * then reads one line: a name inside the folder or an absolute path (OpenFiles takes several,
 * separated by ';'). An empty line cancels.
 */
using System;
using System.IO;
using System.Linq;
using Crosstales.Common.Util;

namespace Crosstales.FB
{
    public class FileBrowser
    {
        public static readonly FileBrowser Instance = new FileBrowser();

        // null when cancelled.
        public string OpenSingleFile(string title, string directory, string defaultName, string[] extensions)
        {
            string answer = Ask(title, directory, FileHelper.GetFiles(directory, false, extensions));
            return answer == "" ? null : Resolve(directory, answer);
        }

        // One empty string when cancelled.
        public string[] OpenFiles(string title, string directory, string defaultName, string[] extensions)
        {
            string answer = Ask(title, directory, FileHelper.GetFiles(directory, false, extensions));
            return answer.Split(';').Select(name => name.Trim() == "" ? "" : Resolve(directory, name.Trim())).ToArray();
        }

        // "" when cancelled.
        public string OpenSingleFolder(string title, string directory)
        {
            string answer = Ask(title, directory, Directory.Exists(directory) ? Directory.GetDirectories(directory) : new string[0]);
            return answer == "" ? "" : Resolve(directory, answer);
        }

        static string Ask(string title, string directory, string[] entries)
        {
            Console.WriteLine(title + " " + directory);
            foreach (string entry in entries.OrderBy(e => e, StringComparer.Ordinal))
            {
                Console.WriteLine("  " + Path.GetFileName(entry));
            }
            Console.WriteLine("Type a name or a path (an empty line cancels):");
            return (Console.ReadLine() ?? "").Trim();
        }

        static string Resolve(string directory, string name)
        {
            return Path.GetFullPath(Path.Combine(directory, name));
        }
    }
}

namespace Crosstales.Common.Util
{
    public static class FileHelper
    {
        // The files whose extension is one of extensions; none for a missing or empty path.
        public static string[] GetFiles(string path, bool isRecursive, string[] extensions)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return new string[0];
            }
            return Directory.GetFiles(path, "*", isRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => extensions.Any(e => string.Equals(Path.GetExtension(f), "." + e, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToArray();
        }
    }
}
