// Stand-in for the document-library (Librarian) file system: a server that cannot be had here. Every file or folder
// reached through it is refused with VaultException.
using System;
using Seagull.Librarian.Core;

namespace Seagull.Librarian.Core
{
    public class VaultException : Exception
    {
        public VaultException(string message) : base(message) { }
    }
}

namespace Seagull.Repository.FileTargets
{
    [Serializable]
    public class LibrarianFileSystem : FileSystem
    {
        public bool AutoPurgeAfterDelete { get; set; }

        public override RepositoryFile GetFile(string path)
        {
            throw new VaultException(string.Format("The document library holding '{0}' is not available.", path));
        }

        public override RepositoryFolder GetFolder(string path)
        {
            throw new VaultException(string.Format("The document library holding '{0}' is not available.", path));
        }
    }
}
