using Seagull.Integrations.Actions;
using Seagull.Integrations.Core;
using Seagull.Repository;
using Seagull.Repository.FileTargets;
using Seagull.Framework.Diagnostics.TraceSwitch;
using System;
using System.IO;
using System.Text.RegularExpressions;
using Seagull.Integrations.Actions.Support;
using Seagull.Framework.Collections;
using System.Threading;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations.Utilities
{
    /// <summary>
    /// Saves action output to files under an OverwriteFileOperation policy. Renamed paths are
    /// reserved through ResourceTokenManager tokens while they are written, so concurrent saves
    /// cannot pick the same name.
    /// </summary>
    public static class FileUtility
    {
        /// <summary>
        /// If the destination names an existing folder, the source file name is appended to it. If
        /// the source path has no file name, or any step throws, the destination path stays
        /// unchanged.
        /// </summary>
        public static void RectifyDestinationPath(FileTarget sourceFile, FileTarget destinationFile, CancellationToken cancelToken)
        {
            var filename = Seagull.Repository.Path.GetFileName(sourceFile.Path);

            if (string.IsNullOrEmpty(filename))
            {
                return;
            }

            try
            {
                FolderTarget folder = new FolderTarget()
                {
                    Path = destinationFile.Path,
                    FileSystem = destinationFile.FileSystem,
                    CancelToken = cancelToken
                };

                if (folder.Exists())
                {
                    destinationFile.Path = Seagull.Repository.Path.Combine(destinationFile.Path, filename);
                }
                else
                {
                    // A trailing separator marks the destination as a folder even when it does not
                    // exist yet, so the source file name is appended to it.
                    if (destinationFile.Path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) || destinationFile.Path.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
                    {
                        destinationFile.Path = Seagull.Repository.Path.Combine(Seagull.Repository.Path.GetDirectory(destinationFile.Path), filename);
                    }
                }
            }
            catch
            {
            }
        }

        public static void CreateParentDirectory(FileTarget fileTarget)
        {
            var folder = new FolderTarget()
            {
                FileSystem = fileTarget.FileSystem,
                CancelToken = fileTarget.CancelToken
            };
            folder.Path = Seagull.Repository.Path.GetParentDirectory(fileTarget.Path);
            // The parent folder is created first so that WriteAllBytes does not fail on a missing
            // directory.
            if (!folder.Folder.Exists())
            {
                folder.Folder.Create();
            }
        }

        public static void SaveDataToFile(Byte[] data, FileTarget file, OverwriteFileOperation overwriteOperation, ActionContext actionContext, CancellationToken cancelToken)
        {
            if (data == null)
            {
                // Null data is saved as an empty file rather than rejected.
                data = new Byte[] { };
            }

            var wrapper = new DataTarget()
            {
                ValueBytes = data
            };

            SaveDataToFile(wrapper, file, overwriteOperation, actionContext, cancelToken);
        }

        public static void SaveDataToFile(DataTarget data, FileTarget destinationFile, OverwriteFileOperation overwriteOperation, ActionContext actionContext, CancellationToken cancelToken)
        {
            SaveDataToFile((string newName) =>
            {
                CreateParentDirectory(destinationFile);
                FileTarget newFileTarget = new FileTarget()
                {
                    FileSystem = destinationFile.FileSystem,
                    CancelToken = cancelToken,
                    Path = newName
                };

                newFileTarget.File.WriteAllBytes(data.ValueBytes == null ? new byte[] { } : data.ValueBytes, cancelToken);
            }, destinationFile, overwriteOperation, actionContext, cancelToken);
        }

        /// <summary>
        /// Order matters: check the Failed policy, choose and reserve a name, run the save, advance
        /// the serial cache, then release the reservation.
        /// </summary>
        public static void SaveDataToFile(System.Action<string> saveAction, FileTarget destinationFile, OverwriteFileOperation overwriteOperation, ActionContext actionContext, CancellationToken cancelToken)
        {
            if (FileTarget.IsPathNullOrWhiteSpace(destinationFile))
            {
                // null destination file get invoked when the FileTarget has not target but relies on 
                // incoming data. This is quite common. for e.g. required for file copy where the data
                // may source from a file (Source File) whilst the destination file may be set through
                // data source (Xml/ Binary data/ ...). Note: There must not be an "Open" action in the 
                // pipeline of the incoming source file or this will fail. When incoming data source is
                // an Open action, the destination file then must also be declared through the fileTarget
                // destination file path. 
                //
                // The input data must be technically a "binary" stream
                return;
            }

            // Failed checks only the file on disk. Its record carries no token, so nothing is
            // reserved for it.
            if (overwriteOperation == OverwriteFileOperation.Failed)
            {
                if (destinationFile.File.Exists(cancelToken))
                {
                    throw new InvalidIntegrationActionException(string.Format(Resources.Msg_FileUtility_DisallowedToSaveToExistingFile, destinationFile.Path));
                }
            }

            FilePathRenameRecord newDestinationFileNameRecord = GetOverwriteDestinationFileName(destinationFile, overwriteOperation, cancelToken, actionContext.FileRenameIndexCache);

            actionContext.AcquiredTokenList.Add(newDestinationFileNameRecord.NewFilePathToken);

            try
            {
                saveAction(newDestinationFileNameRecord.NewName);

                // The serial cache advances only after a successful save that used a suffixed
                // name, so a failed write does not use up a number.
                if (overwriteOperation == OverwriteFileOperation.Serialize && newDestinationFileNameRecord.IsRenamed)
                {
                    FileUtility.IncrementFileRenameIndexCache(actionContext.FileRenameIndexCache, newDestinationFileNameRecord);
                }
            }
            finally
            {
                if (newDestinationFileNameRecord != null)
                {
                    // This runs even when the save throws, so the reserved name becomes available
                    // again.
                    ResourceTokenManager.Instance.ReleaseToken(newDestinationFileNameRecord.NewFilePathToken);
                }
            }
        }

        /// <summary>
        /// Failed and Replace keep the path as given and reserve nothing. Other policies first
        /// try the original path. Serialize skips that attempt once the cache holds an index for
        /// the path, so later saves go straight to suffixed names.
        /// </summary>
        public static FilePathRenameRecord GetOverwriteDestinationFileName(FileTarget destinationFile, OverwriteFileOperation overwriteFileOperation, CancellationToken cancelToken, Cache<string, int> fileRenameIndexCache)
        {
            if (overwriteFileOperation == OverwriteFileOperation.Failed || overwriteFileOperation == OverwriteFileOperation.Replace)
            {
                var newName = destinationFile.Path;

                return new FilePathRenameRecord(oldFilePath: destinationFile.Path, newFilePath: newName, newFilePathToken: null, serialNumber: 0);
            }
            else
            {
                // test virgin release
                if (overwriteFileOperation != OverwriteFileOperation.Serialize || fileRenameIndexCache.GetOrNull(destinationFile.Path) == null)
                {
                    var virginFileToken = ResourceTokenManager.Instance.AcquireToken(destinationFile.Path, "FilePathResourceType: {C4AB9432-299F-4235-BB1B-EF5C0C6D6460}");

                    // A null token is treated as the path already being reserved elsewhere.
                    if (virginFileToken != null)
                    {
                        // tests for file existence because virgin file must not
                        // exist in the file system.
                        if (destinationFile.File.ExistsOrReserved(cancelToken))
                        {
                            ResourceTokenManager.Instance.ReleaseToken(virginFileToken);
                        }
                        else
                        {
                            return new FilePathRenameRecord(oldFilePath: destinationFile.Path, newFilePath: destinationFile.Path, newFilePathToken: virginFileToken, serialNumber: 0);
                        }
                    }
                }

                if (overwriteFileOperation == OverwriteFileOperation.Timestamp)
                {
                    return FileUtility.CreateTimeStampFileName(destinationFile, cancelToken);
                }
                else
                {
                    if (overwriteFileOperation == OverwriteFileOperation.Serialize)
                    {
                        return FileUtility.CreateSerializedSuffixFileName(destinationFile, cancelToken, fileRenameIndexCache);
                    }
                    else
                    {
                        // Any other policy value is rejected here.
                        throw new ActionException("Invalid OverwriteFileOperation property in IntegrationAction.");
                    }
                }
            }
        }

        /// <summary>
        /// Builds "name(N).ext", or "name(N)" without an extension. Example: for "label.txt" with
        /// "label(3).txt" already in the folder and no cache entry, N starts at 4. With a cache
        /// entry, the cached index is used and the folder is not scanned.
        /// </summary>
        public static FilePathRenameRecord CreateSerializedSuffixFileName(FileTarget file, CancellationToken cancelToken, Cache<string, int> fileRenameIndexCache)
        {
            var fileName = Seagull.Repository.Path.GetFileName(file.Path);
            var directory = Seagull.Repository.Path.GetDirectory(file.Path);
            var hasExtension = System.IO.Path.HasExtension(fileName);
            var extension = string.Empty;

            var fileNameWithoutExtension = string.Empty;
            if (hasExtension)
            {
                extension = System.IO.Path.GetExtension(fileName);
                fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileName);
            }

            // Stays 0 when the cache already has an index, because the scan is skipped.
            int largestIndexInFolder = 0;

            if (fileRenameIndexCache.GetOrNull(file.Path) == null)
            {
                // capture highest index number for this file in the folder
                var filePattern = new Regex(string.Format(@"{0}\((?<serialNo>\d+)\){1}$", Regex.Escape(fileNameWithoutExtension), Regex.Escape(extension)));

                var folder = new FolderTarget()
                {
                    FileSystem = file.FileSystem,
                    Path = directory
                };

                var files = FileDetectionUtility.GetFileList(folder.Folder, filePattern, false, null, cancelToken);

                files.ForEach(delegate(string candidateName)
                {
                    var match = filePattern.Match(candidateName);

                    var fileIndex = 0;

                    if (match.Success)
                    {
                        if (int.TryParse(match.Groups["serialNo"].Value, out fileIndex))
                        {
                            if (fileIndex > largestIndexInFolder)
                            {
                                largestIndexInFolder = fileIndex;
                            }
                        }
                    }
                });

                // This is the next index after the highest found; with no match it becomes 1.
                largestIndexInFolder++;
            }

            // Locking the shared cache stops two saves from reading the same starting index at
            // once.
            lock (fileRenameIndexCache)
            {
                var newFileName = string.Empty;

                // The cached index wins. Otherwise the scanned next index is used, never below 1.
                var suffixIndex = fileRenameIndexCache.GetOrNull(file.Path) != null ? (int)fileRenameIndexCache.GetOrNull(file.Path) : (largestIndexInFolder > 1 ? largestIndexInFolder : 1);

                // Each name that is already reserved or exists on disk moves on to the next index.
                // The loop ends only when a name is both reserved here and absent.
                while (true)
                {
                    newFileName = hasExtension ?
                        string.Format("{0}({1}){2}", fileNameWithoutExtension, suffixIndex, extension) :
                        string.Format("{0}({1})", fileName, suffixIndex);

                    FileTarget test = new FileTarget()
                    {
                        FileSystem = file.FileSystem,
                        Path = Seagull.Repository.Path.Combine(directory, newFileName),
                        CancelToken = cancelToken
                    };

                    var newFilePathToken = ResourceTokenManager.Instance.AcquireToken(test.Path, "FilePathResourceType: {C4AB9432-299F-4235-BB1B-EF5C0C6D6460}");

                    if (newFilePathToken != null)
                    {
                        // tests for file existance because lock may have been task leak (possibly due to
                        // acquire token being used for other resource types (programming error)
                        if (test.File.ExistsOrReserved(cancelToken))
                        {
                            ResourceTokenManager.Instance.ReleaseToken(newFilePathToken);
                        }
                        else
                        {
                            // The cache holds the index just handed out.
                            // IncrementFileRenameIndexCache moves it on after the save succeeds.
                            fileRenameIndexCache.Set(file.Path, suffixIndex);

                            return new FilePathRenameRecord(oldFilePath: file.Path, newFilePath: test.Path, newFilePathToken: newFilePathToken, serialNumber: suffixIndex);
                        }
                    }

                    suffixIndex++;
                }
            }
        }

        /// <summary>
        /// The cache is advanced only while it still holds this record's serial number, so a value
        /// already moved by another save is not set back. Example: cached 4 and record serial 4
        /// gives 5; cached 6 is left alone.
        /// </summary>
        public static void IncrementFileRenameIndexCache(Cache<string, int> fileRenameIndexCache, FilePathRenameRecord fileRenameRecord)
        {
            if (fileRenameRecord == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(fileRenameRecord.OldName))
            {
                return;
            }

            lock (fileRenameIndexCache)
            {
                var item = fileRenameIndexCache.GetOrNull(fileRenameRecord.OldName);
                if (item != null)
                {
                    var index = (int)item;
                    if (index == fileRenameRecord.SerialNumber)
                    {
                        fileRenameIndexCache.Set(fileRenameRecord.OldName, ++index);
                    }
                }
            }
        }

        /// <summary>
        /// Builds "name(yyyy-MM-ddTHH.mm.ss.fff).ext". The colons of the sortable time format are
        /// replaced with dots because colons cannot appear in Windows file names.
        /// </summary>
        public static FilePathRenameRecord CreateTimeStampFileName(FileTarget file, CancellationToken cancelToken)
        {
            var fileName = Seagull.Repository.Path.GetFileName(file.Path);
            var directory = Seagull.Repository.Path.GetDirectory(file.Path);
            var hasExtension = System.IO.Path.HasExtension(fileName);

            var extension = string.Empty;

            var fileNameWithoutExtension = string.Empty;
            if (hasExtension)
            {
                extension = System.IO.Path.GetExtension(fileName);
                fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileName);
            }

            while (true)
            {
                // The loop has no other exit than success, so cancellation is the only way out
                // while every candidate name is taken.
                cancelToken.ThrowIfCancellationRequested();

                var dateStamp = string.Format("({0}.{1})", DateTime.Now.ToString("s").Replace(':', '.'), DateTime.Now.ToString("fff"));

                var newFileName = hasExtension ? string.Format("{0}{1}{2}", fileNameWithoutExtension, dateStamp, extension) : string.Format("{0}{1}", fileName, dateStamp);

                FileTarget target = new FileTarget()
                {
                    FileSystem = file.FileSystem,
                    Path = Seagull.Repository.Path.Combine(directory, newFileName),
                    CancelToken = cancelToken
                };

                var newFilePathToken = ResourceTokenManager.Instance.AcquireToken(target.Path, "FilePathResourceType: {C4AB9432-299F-4235-BB1B-EF5C0C6D6460}");

                if (newFilePathToken != null)
                {
                    // tests for file existance because lock may have been task leak (possibly due to
                    // acquire token being used for other resource types (programming error)
                    if (target.File.ExistsOrReserved(cancelToken))
                    {
                        ResourceTokenManager.Instance.ReleaseToken(newFilePathToken);
                    }
                    else
                    {
                        return new FilePathRenameRecord(oldFilePath: file.Path, newFilePath: target.Path, newFilePathToken: newFilePathToken, serialNumber: 0);
                    }
                }

                // Waiting a millisecond lets the next attempt get a different stamp instead of
                // retrying the same name.
                System.Threading.Thread.Sleep(1);
            }
        }
    }
}
