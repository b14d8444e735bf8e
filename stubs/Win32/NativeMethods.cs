// Stand-ins for the Win32 API wrappers Seagull.Interop.Shell32 / Kernel32 and
// Seagull.Framework.Win32.User32 (outside code), written for a machine without the Windows shell.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Seagull.Interop
{
    public static class Shell32
    {
        private const int SE_ERR_FNF = 2;

        [StructLayout(LayoutKind.Sequential)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            public string szDisplayName;
            public string szTypeName;
        }

        /// <summary>
        /// Finds the program file: a path is taken as it is, a bare name is looked for in
        /// <paramref name="directory"/> and then along PATH. A result above 32 means found.
        /// </summary>
        public static IntPtr FindExecutable32(string file, string directory, StringBuilder result)
        {
            result.Length = 0;
            if (string.IsNullOrWhiteSpace(file))
                return new IntPtr(SE_ERR_FNF);

            string[] folders = file.IndexOfAny(new[] { '/', '\\' }) >= 0
                ? new[] { string.Empty }
                : ((string.IsNullOrEmpty(directory) ? "" : directory + Path.PathSeparator) + Environment.GetEnvironmentVariable("PATH")).Split(Path.PathSeparator);

            foreach (string folder in folders)
            {
                string candidate = folder.Length == 0 ? Path.GetFullPath(file) : Path.Combine(folder, file);
                if (File.Exists(candidate))
                {
                    result.Append(candidate);
                    return new IntPtr(42);
                }
            }

            return new IntPtr(SE_ERR_FNF);
        }

        /// <summary>
        /// No file here carries a Windows executable type, so the answer is always 0.
        /// </summary>
        public static IntPtr SHGetFileInfo(string path, uint fileAttributes, out SHFILEINFO info, uint size, uint flags)
        {
            info = new SHFILEINFO();
            return IntPtr.Zero;
        }

        public static int HiWord(int value)
        {
            return (value >> 16) & 0xFFFF;
        }

        public static int LoWord(int value)
        {
            return value & 0xFFFF;
        }
    }

    public static class Kernel32
    {
        /// <summary>
        /// Paths have no short (8.3) form here, so the long name is the path itself. Returns its
        /// length, or the size needed when the buffer is too small.
        /// </summary>
        public static int GetLongPathName32(string shortPath, StringBuilder longPath, int capacity)
        {
            if (shortPath.Length >= capacity)
                return shortPath.Length + 1;

            longPath.Length = 0;
            longPath.Append(shortPath);
            return shortPath.Length;
        }
    }
}

namespace Seagull.Framework.Win32
{
    public static class User32
    {
        /// <summary>
        /// There are no windows to show here.
        /// </summary>
        public static bool ShowWindow(IntPtr windowHandle, int showCommand)
        {
            return false;
        }
    }
}
