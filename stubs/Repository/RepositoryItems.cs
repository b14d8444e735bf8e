// Stand-in for the Seagull.Repository items (outside code, not available): files and folders on the local disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Seagull.Repository
{
    public class LibrarianSettings
    {
        public bool AllowRevisionNumberIncrement { get; set; }
        public bool AllowUnpublishedFiles { get; set; }
        public bool AllowRevisionRead { get; set; }
    }

    public class RepositorySettings
    {
        public LibrarianSettings Librarian { get; set; }
    }

    [Flags]
    public enum RepositoryItemPermissions
    {
        None = 0,
        Read = 1,
        Write = 2
    }

    public interface IRepositoryFilter
    {
        bool IsMatch(RepositoryItem item);
    }

    public abstract class RepositoryItem
    {
        protected RepositoryItem(string path, RepositorySettings settings)
        {
            ItemPath = path ?? string.Empty;
            Settings = settings;
        }

        protected string ItemPath { get; private set; }

        public RepositorySettings Settings { get; private set; }

        public string Name
        {
            get { return Seagull.Repository.Path.GetDirectoryName(ItemPath) ?? string.Empty; }
        }

        /// <summary>
        /// The absolute path; "" for an empty path.
        /// </summary>
        public string FullName
        {
            get { return string.IsNullOrWhiteSpace(ItemPath) ? string.Empty : System.IO.Path.GetFullPath(ItemPath); }
        }

        public abstract bool Exists(CancellationToken cancelToken = default(CancellationToken));
    }

    /// <summary>
    /// File times and size, read fresh on each access.
    /// </summary>
    public class RepositoryFileInfo
    {
        private readonly string _path;

        internal RepositoryFileInfo(string path)
        {
            _path = path;
        }

        public long Length
        {
            get { return new FileInfo(_path).Length; }
        }

        public DateTime CreationTime
        {
            get { return File.GetCreationTime(_path); }
            set { File.SetCreationTime(_path, value); }
        }

        public DateTime LastWriteTime
        {
            get { return File.GetLastWriteTime(_path); }
            set { File.SetLastWriteTime(_path, value); }
        }

        public DateTime LastAccessTime
        {
            get { return File.GetLastAccessTime(_path); }
            set { File.SetLastAccessTime(_path, value); }
        }
    }

    public class RepositoryFile : RepositoryItem
    {
        private FileStream _lock;

        public RepositoryFile(string path, RepositorySettings settings) : base(path, settings) { }

        public static RepositoryFile FromPath(string path, RepositorySettings settings)
        {
            return new RepositoryFile(path, settings);
        }

        public string TargetName
        {
            get { return FullName; }
        }

        public RepositoryFileInfo FileInfo
        {
            get { return new RepositoryFileInfo(FullName); }
        }

        public override bool Exists(CancellationToken cancelToken = default(CancellationToken))
        {
            cancelToken.ThrowIfCancellationRequested();
            return File.Exists(FullName);
        }

        /// <summary>
        /// A folder of the same name also takes the name.
        /// </summary>
        public bool ExistsOrReserved(CancellationToken cancelToken)
        {
            return Exists(cancelToken) || Directory.Exists(FullName);
        }

        /// <summary>
        /// Holds the file open for exclusive use until Unlock; false when it is in use.
        /// </summary>
        public bool Lock()
        {
            try
            {
                _lock = new FileStream(FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void Unlock()
        {
            if (_lock != null)
            {
                _lock.Dispose();
                _lock = null;
            }
        }

        public RepositoryItemPermissions GetPermissions()
        {
            var permissions = RepositoryItemPermissions.None;
            if (CanOpen(FileAccess.Read))
                permissions |= RepositoryItemPermissions.Read;
            if (CanOpen(FileAccess.Write))
                permissions |= RepositoryItemPermissions.Write;
            return permissions;
        }

        private bool CanOpen(FileAccess access)
        {
            try
            {
                using (new FileStream(FullName, FileMode.Open, access, FileShare.ReadWrite))
                    return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public byte[] ReadAllBytes(CancellationToken cancelToken = default(CancellationToken))
        {
            cancelToken.ThrowIfCancellationRequested();
            return File.ReadAllBytes(FullName);
        }

        public string ReadAllText(Encoding encoding, CancellationToken cancelToken, bool detectEncodingFromByteOrderMarks)
        {
            cancelToken.ThrowIfCancellationRequested();
            using (var reader = new StreamReader(FullName, encoding, detectEncodingFromByteOrderMarks))
                return reader.ReadToEnd();
        }

        // The writers do not create a missing folder.
        public void WriteAllBytes(byte[] bytes, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            File.WriteAllBytes(FullName, bytes);
        }

        public void AppendBytes(byte[] bytes, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            using (var stream = new FileStream(FullName, FileMode.Append, FileAccess.Write))
                stream.Write(bytes, 0, bytes.Length);
        }

        public void WriteAllText(string contents, Encoding encoding, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            File.WriteAllText(FullName, contents, encoding);
        }

        public void AppendText(string contents, Encoding encoding, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            File.AppendAllText(FullName, contents, encoding);
        }

        public void Delete()
        {
            File.Delete(FullName);
        }
    }

    public class RepositoryFolder : RepositoryItem
    {
        public RepositoryFolder(string path, RepositorySettings settings) : base(path, settings) { }

        public static RepositoryFolder FromPath(string path, RepositorySettings settings)
        {
            return new RepositoryFolder(path, settings);
        }

        /// <summary>
        /// Creates the folder and any missing parents.
        /// </summary>
        public static RepositoryFolder NewFolder(string path, RepositorySettings settings)
        {
            var folder = new RepositoryFolder(path, settings);
            folder.Create();
            return folder;
        }

        public override bool Exists(CancellationToken cancelToken = default(CancellationToken))
        {
            cancelToken.ThrowIfCancellationRequested();
            return Directory.Exists(FullName);
        }

        public void Create()
        {
            Directory.CreateDirectory(FullName);
        }

        /// <summary>
        /// Throws when the folder is missing or cannot be listed.
        /// </summary>
        public void Refresh(CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            using (var entries = Directory.EnumerateFileSystemEntries(FullName).GetEnumerator())
                entries.MoveNext();
        }

        public RepositoryFileCollection GetFiles()
        {
            return GetFiles(null, CancellationToken.None);
        }

        /// <summary>
        /// The files directly in this folder that pass the filter.
        /// </summary>
        public RepositoryFileCollection GetFiles(IRepositoryFilter filter, CancellationToken cancelToken)
        {
            var files = new RepositoryFileCollection();
            foreach (var path in Directory.EnumerateFiles(FullName))
            {
                cancelToken.ThrowIfCancellationRequested();
                var file = new RepositoryFile(path, Settings);
                if (filter == null || filter.IsMatch(file))
                    files.Add(file);
            }
            return files;
        }

        public RepositoryFolderCollection GetFolders()
        {
            var folders = new RepositoryFolderCollection();
            foreach (var path in Directory.EnumerateDirectories(FullName))
                folders.Add(new RepositoryFolder(path, Settings));
            return folders;
        }
    }

    public class RepositoryFileCollection : List<RepositoryFile> { }

    public class RepositoryFolderCollection : List<RepositoryFolder> { }
}
