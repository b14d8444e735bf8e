// Stand-in for the Seagull.Repository path helpers (outside code, not available): local-disk paths only.
using System;
using System.IO;

namespace Seagull.Repository
{
    /// <summary>
    /// Path helpers for repository paths. The string forms of GetFileName and GetDirectory are
    /// extension methods too.
    /// </summary>
    public static class Path
    {
        public static string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }

        /// <summary>
        /// The name part; "" for a path that ends in a separator.
        /// </summary>
        public static string GetFileName(this string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        /// <summary>
        /// The folder part of a file path; "" when there is none.
        /// </summary>
        public static string GetDirectory(this string path)
        {
            return System.IO.Path.GetDirectoryName(path) ?? string.Empty;
        }

        /// <summary>
        /// The parent of a folder (trailing separators ignored); null at the root.
        /// </summary>
        public static string GetParentDirectory(string path)
        {
            var trimmed = TrimEndSeparators(path);
            if (string.IsNullOrEmpty(trimmed))
                return null;
            return System.IO.Path.GetDirectoryName(trimmed);
        }

        /// <summary>
        /// The folder's own name, e.g. "in" for "/data/in/".
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            return System.IO.Path.GetFileName(TrimEndSeparators(path));
        }

        public static string AppendDirectorySeparator(string path)
        {
            if (string.IsNullOrEmpty(path) || path.EndsWith("/") || path.EndsWith("\\"))
                return path;
            return path + System.IO.Path.DirectorySeparatorChar;
        }

        public static string GetPathRoot(string path)
        {
            return System.IO.Path.GetPathRoot(path);
        }

        public static bool IsValidPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0 && System.IO.Path.IsPathRooted(path);
        }

        public static bool IsLocalFilePath(string path)
        {
            return IsValidPath(path) && !path.StartsWith(@"\\") && !path.StartsWith("//") && !path.Contains("://");
        }

        /// <summary>
        /// A relative path that names an existing file in the folder is made rooted there; any
        /// other path is returned as it is.
        /// </summary>
        public static string ConvertToExistingRootedPath(string path, RepositoryFolder folder)
        {
            if (string.IsNullOrWhiteSpace(path) || folder == null || System.IO.Path.IsPathRooted(path))
                return path;
            var rooted = Combine(folder.FullName, path);
            return File.Exists(rooted) ? rooted : path;
        }

        private static string TrimEndSeparators(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            var trimmed = path.TrimEnd('/', '\\');
            return trimmed.Length == 0 ? null : trimmed;
        }
    }
}

namespace Seagull.Repository.Helpers
{
    /// <summary>
    /// There are no mapped drives here, so a path is its own UNC form.
    /// </summary>
    public static class MappedDriveResolver
    {
        public static string ResolveToUNC(string path)
        {
            return path;
        }
    }
}

// Imported by the project's files, nothing in them is used.
namespace Seagull.Repository.FileSystems { }
namespace Seagull.Repository.Job { }
