// Stand-in for Seagull.Repository.FileTargets (outside code, not available): file and folder targets on the local disk.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Seagull.Framework.Collections;
using Seagull.Repository.Exceptions;

namespace Seagull.Repository.FileTargets
{
    /// <summary>
    /// Where a target's files are kept. Targets reach their files only through GetFile and
    /// GetFolder.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(LocalFileSystem))]
    [XmlInclude(typeof(LibrarianFileSystem))]
    public abstract class FileSystem
    {
        private RepositorySettings _settings = new RepositorySettings();

        [XmlIgnore]
        public RepositorySettings Settings
        {
            get { return _settings; }
        }

        /// <summary>
        /// True while the file system still depends on variables.
        /// </summary>
        [XmlIgnore]
        public virtual bool IsUnresolvedFileSystem
        {
            get { return false; }
        }

        public virtual FileSystem Substitute(DynamicConcurrentDictionary variables)
        {
            return this;
        }

        public virtual FileSystem Clone()
        {
            return (FileSystem)MemberwiseClone();
        }

        public virtual RepositoryFile GetFile(string path)
        {
            return new RepositoryFile(path, Settings);
        }

        public virtual RepositoryFolder GetFolder(string path)
        {
            return new RepositoryFolder(path, Settings);
        }
    }

    [Serializable]
    public class LocalFileSystem : FileSystem
    {
    }

    [Serializable]
    public abstract class RepositoryTarget
    {
        protected RepositoryTarget()
        {
            FileSystem = new LocalFileSystem();
        }

        [XmlAttribute]
        public string Path { get; set; }

        [XmlElement]
        public FileSystem FileSystem { get; set; }

        [XmlIgnore]
        public CancellationToken CancelToken { get; set; }

        public bool ShouldSerializeFileSystem()
        {
            return !(FileSystem is LocalFileSystem);
        }

        protected T CopyResolved<T>(T copy, DynamicConcurrentDictionary variables) where T : RepositoryTarget
        {
            copy.Path = Path;
            copy.CancelToken = CancelToken;
            copy.FileSystem = FileSystem != null && FileSystem.IsUnresolvedFileSystem ? FileSystem.Substitute(variables) : FileSystem;
            return copy;
        }
    }

    [Serializable]
    public class FileTarget : RepositoryTarget
    {
        /// <summary>
        /// Made anew from the current Path on each get.
        /// </summary>
        [XmlIgnore]
        public RepositoryFile File
        {
            get { return FileSystem.GetFile(Path); }
        }

        [XmlIgnore]
        public bool Exists
        {
            get { return File.Exists(CancelToken); }
        }

        /// <summary>
        /// A copy whose file system no longer depends on variables.
        /// </summary>
        public FileTarget ResolveFileSystem(DynamicConcurrentDictionary variables)
        {
            return CopyResolved(new FileTarget(), variables);
        }

        public static bool IsPathNullOrWhiteSpace(FileTarget target)
        {
            return target == null || string.IsNullOrWhiteSpace(target.Path);
        }

        public static bool IsSamePath(FileTarget target1, FileTarget target2)
        {
            return target1 != null && target2 != null && target1.FileSystem.GetType() == target2.FileSystem.GetType()
                && string.Equals(target1.File.FullName, target2.File.FullName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Without overwrite an existing destination makes the move fail.
        /// </summary>
        public static void Move(FileTarget from, FileTarget to, bool overwrite, CancellationToken? cancelToken)
        {
            if (cancelToken.HasValue)
                cancelToken.Value.ThrowIfCancellationRequested();
            string source = from.File.FullName, destination = to.File.FullName;
            if (overwrite && System.IO.File.Exists(destination) && source != destination)
                System.IO.File.Delete(destination);
            System.IO.File.Move(source, destination);
        }

        public static void Copy(FileTarget from, FileTarget to, bool overwrite, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            System.IO.File.Copy(from.File.FullName, to.File.FullName, overwrite);
        }

        public void Move(FileTarget to, bool overwrite)
        {
            Move(this, to, overwrite, CancelToken);
        }

        /// <summary>
        /// Gives the file a new name in its own folder.
        /// </summary>
        public void Rename(string newName, bool overwrite)
        {
            Move(new FileTarget { FileSystem = FileSystem, Path = Seagull.Repository.Path.Combine(Seagull.Repository.Path.GetDirectory(Path), newName) }, overwrite);
        }

        public void Delete()
        {
            var file = File;
            if (!file.Exists(CancelToken))
                throw new RepositoryFileNotFoundException(string.Format("The file '{0}' does not exist.", Path));
            file.Delete();
        }

        /// <summary>
        /// There is no recycle bin to restore from.
        /// </summary>
        public void Undelete()
        {
            throw new NotSupportedException("A deleted file cannot be restored on this file system.");
        }

        public void Write(string contents, Encoding encoding)
        {
            File.WriteAllText(contents, encoding, CancelToken);
        }

        public string ReadString(Encoding encoding, bool detectEncodingFromByteOrderMarks)
        {
            return File.ReadAllText(encoding, CancelToken, detectEncodingFromByteOrderMarks);
        }

        public byte[] ReadBytes()
        {
            return File.ReadAllBytes(CancelToken);
        }
    }

    [Serializable]
    public class FolderTarget : RepositoryTarget
    {
        /// <summary>
        /// Made anew from the current Path on each get; an empty path gives a folder with an empty
        /// FullName.
        /// </summary>
        [XmlIgnore]
        public RepositoryFolder Folder
        {
            get { return FileSystem.GetFolder(Path); }
        }

        public bool Exists()
        {
            return Folder.Exists(CancelToken);
        }

        public FolderTarget ResolveFileSystem(DynamicConcurrentDictionary variables)
        {
            return CopyResolved(new FolderTarget(), variables);
        }

        public static bool IsPathNullOrWhiteSpace(FolderTarget target)
        {
            return target == null || string.IsNullOrWhiteSpace(target.Path);
        }

        public void Delete(bool recursive)
        {
            var path = Folder.FullName;
            if (Directory.Exists(path))
                Directory.Delete(path, recursive);
        }

        /// <summary>
        /// Lists the folder, then writes and removes a probe file that detection ignores.
        /// </summary>
        public bool HasReadWritePermissions()
        {
            try
            {
                var folder = Folder;
                folder.Refresh(CancelToken);
                var probe = new FileTarget { FileSystem = FileSystem, Path = Seagull.Repository.Path.Combine(folder.FullName, Guid.NewGuid() + "._@nOtrIggeR@_") };
                probe.File.WriteAllBytes(new byte[0], CancelToken);
                probe.File.Delete();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
