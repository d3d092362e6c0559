using System;
using System.IO;
using System.Linq;

namespace path_adjust
{
    /// <summary>
    /// Puts folders at the front of the machine ("system") or user ("user") PATH. bibunsho starts
    /// it with the scope and one ";"-separated list of folders.
    /// </summary>
    public class Program
    {
        static void Main(string[] args)
        {
            var target = args[0] == "system" ? EnvironmentVariableTarget.Machine : EnvironmentVariableTarget.User;
            var path = Environment.GetEnvironmentVariable("PATH", target);
            Environment.SetEnvironmentVariable("PATH", AdjustPath(path, args[1]), target);
        }

        /// <summary>
        /// The folders first, in the given order, then the entries of path that are none of them.
        /// Folders are compared as full paths, lower-cased.
        /// </summary>
        public static string AdjustPath(string path, string folders)
        {
            var front = folders.Split(';').Where(f => f != "").ToList();
            var fronts = front.Select(FullPath).ToList();
            var rest = (path ?? "").Split(';').Where(p => p != "" && !fronts.Contains(FullPath(p)));
            return String.Join(";", front.Concat(rest));
        }

        private static string FullPath(string folder)
        {
            try
            {
                return Path.GetFullPath(folder).ToLower();
            }
            catch (Exception)
            {
                return folder.ToLower();
            }
        }
    }
}
