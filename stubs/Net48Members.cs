// Stands in for .NET members that the program calls and that .NET Framework 4.8 lacks and Polyfill
// does not supply; compiled into the net48 build only, as C# 14 extension members where the type
// exists.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace AgentGate;

static class Net48Members
{
    extension(Path)
    {
        /// <summary>
        /// Windows: a drive letter, colon and separator, or a path starting with two separators
        /// (UNC) or "\?"; elsewhere any path that starts with '/'.
        /// </summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return path.StartsWith("/");
            static bool Separator(char c) => c is '\\' or '/';
            if (path.Length < 2) return false;
            if (Separator(path[0])) return path[1] == '?' || Separator(path[1]);
            return path.Length >= 3 && path[1] == ':' && Separator(path[2]) && char.IsLetter(path[0]);
        }

        /// <summary>
        /// Resolves a relative path against a fully qualified base path.
        /// </summary>
        public static string GetFullPath(string path, string basePath)
        {
            if (!Path.IsPathFullyQualified(basePath)) throw new ArgumentException("Basepath argument is not fully qualified.", nameof(basePath));
            return Path.GetFullPath(Path.IsPathFullyQualified(path) ? path : Path.Combine(basePath, path));
        }
    }

    extension(ProcessStartInfo start)
    {
        /// <summary>
        /// .NET Framework writes a child's standard input in Console.InputEncoding.
        /// </summary>
        public Encoding StandardInputEncoding
        {
            get => Console.InputEncoding;
            set => Console.InputEncoding = value;
        }
    }
}
