using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Seagull.Framework.Collections;
using Seagull.Integrations.Core;
using Seagull.Integrations.Integrations;
using Seagull.Integrations.Properties;
using Seagull.Integrations.Utilities;
using Seagull.Repository;
using Seagull.Repository.Exceptions;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// This action copies one or more files, with optional wildcards in the source or destination file names, from one folder to another.
    /// </summary>
    
    [Serializable]
    [XmlRoot("CopyFileAction")]
    public class CopyFileAction : IntegrationAction
    {
        //------------------------------------------
        // Constructor
        //------------------------------------------
        public CopyFileAction() : base()
        {
            // The constructor must set up both file targets and the default overwrite mode,
            // because OnRun and OnValidate read them without null checks.
            this.InitializeProperties_CopyFileAction();
        }

        #region "Integration Action Events"

        //------------------------------------------
        // Integration action events 
        //------------------------------------------
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            // cast to the right class
            CopyFileAction p = actionProperties as CopyFileAction;

            // source and dest should never be null,
            // if they are then the module is corrupt and something is not 
            // initializing it correctly
            FileTarget src  = p.SourceFile.ResolveFileSystem(actionContext.Variables);
            // Only the file system part of each resolved target is kept from here on; both paths
            // are replaced below with the substituted configured paths.
            FileTarget dest = p.DestinationFile.ResolveFileSystem(actionContext.Variables);

            // validate the source path
            src.Path = actionContext.Variables.SubstituteTwice(p.SourceFile.Path);

            // A variable reference still left after substitution is rejected here rather than used
            // as literal path text.
            if( DynamicConcurrentDictionary.HasUnresolvedVariables( src.Path ) ){
                    throw new InvalidIntegrationActionException( Resources.Msg_Action_SourceHasUnresolvedVariables, this.DisplayName, src.Path );
            }

            // The file name part is used as the wildcard filter, so a source that names only a
            // folder is rejected.
            if (String.IsNullOrWhiteSpace(src.Path.GetFileName()))
            {
                throw new InvalidIntegrationActionException(GetSourceFileNameIsEmptyMessage(), DisplayName);
            }



            // validate the destination path
            dest.Path = actionContext.Variables.SubstituteTwice(p.DestinationFile.Path);

            if ( DynamicConcurrentDictionary.HasUnresolvedVariables( dest.Path ) ){
                throw new InvalidIntegrationActionException( Resources.Msg_Action_DestinationHasUnresolvedVariables, this.DisplayName, dest.Path );
            }

            // the destination path, must be a fully qualified file name.  You can't move a directory of files into another directory.
            if (FileTarget.IsPathNullOrWhiteSpace(dest))
            {
                throw new InvalidIntegrationActionException( GetDestinationFileNameIsEmptyMessage(), this.DisplayName);
            }

            // check provided source path expression for file existance
            string srcDirectory = src.Path.GetDirectory();

            // Make sure that the source directory is not only spacing
            if (string.IsNullOrWhiteSpace(srcDirectory))
            {
                throw new InvalidIntegrationActionException(Resources.Msg_CopyFileAction_SourceDirectoryIsNotSpecified, DisplayName);
            }

            // These are declared outside the try so the file list can be used after it; any
            // failure while building the filter, opening the folder or listing files is reported
            // as one folder-access error carrying the inner message.
            List<string> srcFileNames;
            string fileNamePattern;
            Regex filterRegex;
            RepositoryFolder searchFolder;
            try
            {
                fileNamePattern = src.Path.GetFileName();
                filterRegex = FileDetectionUtility.GetFilterRegex(fileNamePattern, FilterType.Wildcard);
                searchFolder = RepositoryFolder.FromPath(srcDirectory, src.FileSystem.Settings);
                srcFileNames = FileDetectionUtility.GetFileList(searchFolder, filterRegex, false, null, CancelToken);
            }
            catch (Exception ex)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_Action_UnableToAccessFolder, this.DisplayName, srcDirectory, ex.Message);
            }

            // Finding no matching file is an error, not a quiet no-op.
            if (srcFileNames.Count == 0)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_Action_NoFileMatchesSourceFileName, this.DisplayName, src.Path);
            }

            string destDirectory = dest.Path.GetDirectory();
            var destResolvedName = dest.Path.GetFileName();
            // Maps each source file to its final destination path; a source whose destination is
            // itself is left out, so a file is never copied onto itself.
            var sourceToDestDictionary = new Dictionary<string, string>();

            foreach (var file in srcFileNames)
            {
                // The destination name may hold wildcards that are filled in from each source
                // name, so one destination pattern can give a different name per source.
                var formattedName = FileHelper.ResolveDestFileWildcards(file.GetFileName(), destResolvedName);
                var destPath = Path.Combine(destDirectory, formattedName);

                // When destination is duplicate and overwrite operation is Fail, throws an exception
                if (p.OverwriteFileOperation == OverwriteFileOperation.Failed && sourceToDestDictionary.Values.Contains(destPath))
                {
                    throw new InvalidIntegrationActionException(this.GetMultipleSourceToTheSameDestinationMessage(), this.DisplayName, destPath);
                }

                // Under Failed, two sources that resolve to the same destination stop the run
                // before any file is touched. Under other modes, both entries are kept and the
                // clash is handled per file by the overwrite logic below. This comparison is
                // exact, so paths that differ only in letter case count as different.
                if (file == destPath)
                {
                    this.WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_MoveFileAction_MoveTheSameFileName, this.DisplayName, file);
                }
                else
                {
                    sourceToDestDictionary[file] = destPath;
                }
            }

            src.CancelToken = CancelToken;
            dest.CancelToken = CancelToken;
            // Every destination is resolved before any transfer starts. A duplicate under Failed
            // therefore leaves no partial result, but a later failure here leaves earlier files
            // already copied or moved.
            foreach (var item in sourceToDestDictionary)
            {
                ThrowIfCanceled();
                src.Path = item.Key;
                dest.Path = item.Value;
                // The destination may be renamed according to the overwrite mode. The returned
                // token claims the new path and is released in the finally block after each file.
                var filePathRenameRecord = FileUtility.GetOverwriteDestinationFileName(dest, p.OverwriteFileOperation, CancelToken, actionContext.FileRenameIndexCache);
                dest.Path = filePathRenameRecord.NewName;
                actionContext.AcquiredTokenList.Add(filePathRenameRecord.NewFilePathToken);
                // This path is used only in messages; a destination with no directory is shown as
                // relative to the source directory.
                string destFileFullPath = string.IsNullOrWhiteSpace(destDirectory) ? Path.Combine(srcDirectory, dest.Path) : dest.Path;

                try
                {
                    // The same loop serves moves: when running as a MoveFileAction the file is
                    // moved instead. Only Replace lets the transfer overwrite an existing target.
                    if (this is MoveFileAction)
                    {
                        FileTarget.Move(src, dest, p.OverwriteFileOperation == OverwriteFileOperation.Replace, CancelToken);
                    }
                    else
                    {
                        FileTarget.Copy(src, dest, p.OverwriteFileOperation == OverwriteFileOperation.Replace, CancelToken);
                    }

                    WriteMessage(actionContext, ActionMessageLevel.Info, this.GetActionSucceededMessage(), src.Path, destFileFullPath);

                    // The rename index is advanced only after a successful transfer, so a failed
                    // file does not use up a serial number.
                    if (p.OverwriteFileOperation == OverwriteFileOperation.Serialize && filePathRenameRecord != null && filePathRenameRecord.IsRenamed)
                    {
                        FileUtility.IncrementFileRenameIndexCache(actionContext.FileRenameIndexCache, filePathRenameRecord);
                    }
                }
                catch (RepositoryException)
                {
                    // Repository errors are reported as a permission problem and name the Windows
                    // account this process runs under.
                    throw new InvalidIntegrationActionException(
                            this.GetActionFailedMessageCheckPermission(), src.Path, destFileFullPath, WindowsIdentity.GetCurrent().Name);
                }
                catch (Exception ex)
                {
                    throw new InvalidIntegrationActionException(
                            this.GetActionFailedMessage(), src.Path, destFileFullPath, ex.Message);
                }
                finally
                {
                    // The path token is released whether the transfer succeeded or threw.
                    if (filePathRenameRecord != null)
                    {
                        Core.ResourceTokenManager.Instance.ReleaseToken(filePathRenameRecord.NewFilePathToken);
                    }
                }
            }

            return base.OnRun(actionContext, actionProperties);
        }

        
        /// <summary>
        /// Design-time checks. Name and directory checks are skipped while the path holds variables
        /// or the file system is unresolved, since those can only be judged after substitution;
        /// OnRun repeats them then.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            // make sure the source file is specified
            if (FileTarget.IsPathNullOrWhiteSpace(this.SourceFile))
            {
                throw new InvalidIntegrationActionException(GetSourceFileNameIsEmptyMessage(), DisplayName);
            }

            // the source path, needs to be specified, be fully qualified, and it can't be all whitespace
            // if there are any variables then we don't know if it passes this test until the action runs

            if (!(   DynamicConcurrentDictionary.HasUnresolvedVariables( this.SourceFile.Path ) 
                ||   this.SourceFile.FileSystem.IsUnresolvedFileSystem )){

                if ( string.IsNullOrWhiteSpace(this.SourceFile.Path.GetFileName()) ){
                     throw new InvalidIntegrationActionException(GetSourceFileNameIsEmptyMessage(), DisplayName);
                }

                if (string.IsNullOrWhiteSpace(this.SourceFile.Path.GetDirectory()))
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_CopyFileAction_SourceDirectoryIsNotSpecified, DisplayName);
                }
            }

            // make sure the destination file is specified
            if (FileTarget.IsPathNullOrWhiteSpace(this.DestinationFile))
            {
                throw new InvalidIntegrationActionException(GetDestinationFileNameIsEmptyMessage(), DisplayName);
            }
        }
        #endregion

        protected virtual string GetActionSucceededMessage()
        {
            return Resources.Msg_CopyFileAction_CopyFileMessage;
        }

        protected virtual string GetActionFailedMessage()
        {
            return Resources.Msg_CopyFileAction_FailedToCopyFile;
        }

        protected virtual string GetActionFailedMessageCheckPermission()
        {
            return Resources.Msg_CopyFileAction_FailedToCopyFile_CheckPermission;
        }

        protected virtual string GetSourceFileNameIsEmptyMessage()
        {
            return Resources.Msg_CopyFileAction_SourceFileNameIsEmpty;
        }

        protected virtual string GetDestinationFileNameIsEmptyMessage()
        {
            return Resources.Msg_CopyFileAction_DestinationFileNameIsEmpty;
        }

        protected virtual string GetMultipleSourceToTheSameDestinationMessage()
        {
            return Resources.Msg_CopyFileAction_MultipleSourceCopiedToTheSameDestination;
        }

        //------------------------------------------
        // Properties
        //------------------------------------------
        public void InitializeProperties_CopyFileAction()
        {
            this.SourceFile      = new Seagull.Repository.FileTargets.FileTarget();
            this.DestinationFile = new Seagull.Repository.FileTargets.FileTarget();
            this.Name            = Resources.DefaultValue_CopyFileAction_Name;
            this.TypeName        = MakeActionTypeName(this.Name);
            // Failed matches the DefaultValue attribute, so the serializer leaves the attribute
            // out of the XML when it holds the default.
            this.OverwriteFileOperation = OverwriteFileOperation.Failed;
        }

        //------------------------------------------
        // Serializable Properties
        //------------------------------------------
        /// <summary>
        /// Gets or sets a filter that describes the source file that the action should use. 
        /// </summary>
        [XmlElement]
        public FileTarget SourceFile { get; set; }

        /// <summary>
        /// Gets or sets the path and filename of the destination file relative to the root of the repository. If this field is not specified or if it is "" the source will be copied to the same path.
        /// </summary>
        [XmlElement]
        public FileTarget DestinationFile { get; set; }

        /// <summary>
        /// A boolean view of OverwriteFileOperation that is not serialized. Only Replace reads as
        /// true, and setting false always gives Failed, so writing false over Serialize loses
        /// Serialize.
        /// </summary>
        [XmlIgnore]
        public bool Overwrite
        {
            get
            {
                return this.OverwriteFileOperation == OverwriteFileOperation.Replace;
            }
            set
            {
                this.OverwriteFileOperation = value ? OverwriteFileOperation.Replace : OverwriteFileOperation.Failed;
            }
        }

        /// <summary>
        /// Gets or sets how the existing file should be handled. 
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue( OverwriteFileOperation.Failed )]
        public OverwriteFileOperation OverwriteFileOperation { get; set; }
    }
}
