/*
 * Checks that a file or folder target can be written before a save. The file and folder checks
 * first stop on cancellation with OperationCanceledException, then throw
 * InvalidIntegrationActionException with the target path when writing is not possible.
 * ValidateParentFolderWritable builds a FolderTarget for the file's parent on the same file
 * system, creates that folder when it is missing, and then runs the folder check, so the folder
 * exists once it returns.
 */
using System;
using System.IO;
using System.Threading;
using Seagull.Integrations.Properties;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Utilities
{
    /// <summary>
    /// Checks made before a file is written. Each check throws InvalidIntegrationActionException.
    /// </summary>
    public static class SaveFileUtility
    {
        public static bool IsLocalFileSystem(FileTarget fileTarget)
        {
            return fileTarget.FileSystem is LocalFileSystem;
        }

        /// <summary>
        /// The existing file must not be read-only and must open for writing.
        /// </summary>
        public static void ValidateWritable(FileTarget fileTarget, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            var path = fileTarget.File.FullName;
            // The file must already exist, because File.GetAttributes throws for a missing path
            // and this call is outside the try, so that exception is not wrapped.
            if ((System.IO.File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
                throw new InvalidIntegrationActionException(Resources.Msg_SaveFileUtitlity_UnwritableFileTarget_Readonly, fileTarget.Path);
            try
            {
                // The file is opened for writing and closed at once, which leaves its content as
                // it was; a failure such as a lock held by another process becomes the wrapped
                // message.
                using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                }
            }
            catch (Exception ex)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SaveFileUtitlity_UnwritableFileTarget, fileTarget.Path, ex.Message);
            }
        }

        public static void ValidateWritable(FolderTarget folderTarget, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            if (!folderTarget.HasReadWritePermissions())
                throw new InvalidIntegrationActionException(Resources.Msg_SaveFileUtitlity_UnwritableFolderTarget, folderTarget.Path, string.Empty);
        }

        /// <summary>
        /// Creates a missing parent folder, then checks that files can be written in it.
        /// </summary>
        public static void ValidateParentFolderWritable(FileTarget fileTarget, CancellationToken cancelToken)
        {
            // The folder uses the file's file system and token, so the parent is looked up on the
            // same storage as the file.
            var folder = new FolderTarget
            {
                Path = Seagull.Repository.Path.GetParentDirectory(fileTarget.File.FullName),
                FileSystem = fileTarget.FileSystem,
                CancelToken = cancelToken
            };
            if (!folder.Exists())
                folder.Folder.Create();
            ValidateWritable(folder, cancelToken);
        }
    }
}
