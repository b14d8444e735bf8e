using System;
using System.ComponentModel;
using System.Security.Principal;
using System.Xml.Serialization;

using Seagull.Framework.Collections;
using Seagull.Integrations.Utilities;
using Seagull.Integrations.Core;
using Seagull.Integrations.Properties;
using Seagull.Repository;
using Seagull.Repository.Exceptions;
using Seagull.Repository.FileTargets;
using Seagull.Repository.FileSystems;

namespace Seagull.Integrations.Actions
{
    /* ********************************************************************************
     *
     * <RenameFileAction ...
     *      OverwriteFileOperation=""
     *  >
     *     <SourceFile Path=""
     *      ...
     *     <DestinationFile Path=""
     *      ..
     *  </RenameFileAction>
     *    
     * ********************************************************************************/
    [Serializable]
    [XmlRoot("RenameFileAction")]
    public class RenameFileAction : IntegrationAction
    {
        /* Constructor */
        public RenameFileAction()
            : base()
        {
            // XmlSerializer builds instances through this constructor, so deserialized actions
            // start with non-null file targets and the Failed overwrite rule before their
            // attributes are applied.
            InitializeProperties_RenameFileAction();
        }

        /* Override */
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            // The run-time properties must be a RenameFileAction; any other type leaves this null
            // and the first property access below throws.
            var properties = actionProperties as RenameFileAction;

            // Resolve the source
            string sourceFilePath = actionContext.Variables.SubstituteTwice(properties.SourceFile.Path);

            // Resolve the destination
            string destinationFilePath = actionContext.Variables.SubstituteTwice(properties.DestinationFile.Path);

            // Check if the the destination has unresolved variables
            if (DynamicConcurrentDictionary.HasUnresolvedVariables(destinationFilePath))
            {
                // Throw an exception
                throw new InvalidIntegrationActionException(Resources.Msg_Action_DestinationHasUnresolvedVariables, DisplayName, destinationFilePath);
            }

            // Check if the destinationFilePath has directory
            if (string.IsNullOrWhiteSpace(Path.GetFileName(destinationFilePath)))
            {
                // Throw an exception
                throw new InvalidIntegrationActionException(Resources.Msg_RenameFileAction_DestinationFileNameIsEmpty, DisplayName);
            }

            // Store the resolved source path
            properties.SourceFile.Path = sourceFilePath;

            // Resolve the source file
            FileTarget source = properties.SourceFile.ResolveFileSystem(actionContext.Variables);

            // Check if the source has unresolved variables
            if (DynamicConcurrentDictionary.HasUnresolvedVariables(source.Path))
            {
                // Throw an exception
                throw new InvalidIntegrationActionException(Resources.Msg_Action_SourceHasUnresolvedVariables, DisplayName, source.Path);
            }

            // Check if the source has directory
            if (string.IsNullOrWhiteSpace(Path.GetFileName(source.Path)))
            {
                // Throw an exception
                throw new InvalidIntegrationActionException(Resources.Msg_RenameFileAction_SourceFileNameIsEmpty, DisplayName);
            }

            // Resolve the destination
            var destination = new FileTarget()
            {
                // Make sure the destination with original destination path
                Path = Path.Combine(Path.GetDirectory(sourceFilePath), destinationFilePath),

                // Make sure the destination with the same source file system
                FileSystem = source.FileSystem
            };

            // Check for overwrite destination
            var renameRecord = FileUtility.GetOverwriteDestinationFileName(destination, properties.OverwriteFileOperation, CancelToken, actionContext.FileRenameIndexCache);
            // The overwrite rule may choose a different name from the one requested, for example a
            // numbered name under Serialize. From here on, the chosen name is used, not the
            // configured destination.
            destination.Path = renameRecord.NewName;

            // Acquire the new file path token
            actionContext.AcquiredTokenList.Add(renameRecord.NewFilePathToken);

            // Take the new destination file name
            destinationFilePath = Path.GetFileName(destination.Path);

            // Set the source's cancel token
            source.CancelToken = CancelToken;

            // Check if there's the same name
            if (sourceFilePath == destinationFilePath &&
                source.Exists)
            {
                // Write messge for the same name
                WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_MoveFileAction_MoveTheSameFileName, Name);
            }
            else
            {
                // Marking the initial source path
                var sourcePath = string.IsNullOrWhiteSpace(Path.GetDirectory(sourceFilePath)) ? source.File.TargetName : sourceFilePath;

                // Marking the new source path
                var destinationPath = string.IsNullOrWhiteSpace(Path.GetDirectory(destinationFilePath)) ? Path.Combine(Path.GetDirectory(sourcePath), destinationFilePath) : destinationFilePath;

                // Move Files now
                try
                {
                    // Move the file
                    source.Rename(destinationFilePath, properties.OverwriteFileOperation == OverwriteFileOperation.Replace);

                    // Write success message
                    WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_RenameFileAction_RenameFileMessage, sourcePath, destinationPath);

                    // Increment the file index if rename as serialize
                    if (properties.OverwriteFileOperation == OverwriteFileOperation.Serialize &&
                        renameRecord != null &&
                        renameRecord.IsRenamed)
                    {
                        // This runs only after Rename returned without throwing, so a failed
                        // rename never advances the cached index for this name.
                        FileUtility.IncrementFileRenameIndexCache(actionContext.FileRenameIndexCache, renameRecord);
                    }
                }
                catch (RepositoryException)
                {
                    // This catch must stay above the general one, because C# rejects a specific
                    // catch that follows a catch of Exception. Repository failures are reported as
                    // a permission problem and name the Windows account running the action.
                    throw new ActionException(Resources.Msg_RenameFileAction_FailedToRenameFile_CheckPermission, sourcePath, destinationPath, WindowsIdentity.GetCurrent().Name);
                }
                catch (Exception ex)
                {
                    // Any other failure is reported with the original exception's message text.
                    throw new ActionException(Resources.Msg_RenameFileAction_FailedToRenameFile, sourcePath, destinationPath, ex.Message);
                }
            }

            // Call original
            return base.OnRun(actionContext, actionProperties);
        }

        /* Additional Action Properties */
        [XmlElement]
        public FileTarget SourceFile
        {
            get;
            set;
        }

        [XmlElement]
        public FileTarget DestinationFile
        {
            get;
            set;
        }

        /// <summary>
        /// Not serialized. This is a boolean view over OverwriteFileOperation, so it must not be
        /// persisted separately.
        /// </summary>
        [XmlIgnore]
        public bool Overwrite
        {
            // Serialize reads as false here, the same as Failed.
            get { return OverwriteFileOperation == OverwriteFileOperation.Replace; }
            // Setting false always selects Failed, so it also discards a Serialize setting.
            set { OverwriteFileOperation = value ? OverwriteFileOperation.Replace : OverwriteFileOperation.Failed; }
        }

        /// <summary>
        /// XmlSerializer omits the attribute when the value equals this default, so this must match
        /// the value set in InitializeProperties_RenameFileAction.
        /// </summary>
        [DefaultValue(Seagull.Integrations.Actions.OverwriteFileOperation.Failed)]
        [XmlAttribute]
        public OverwriteFileOperation OverwriteFileOperation
        {
            get;
            set;
        }

        /* Override */
        protected override void OnValidate()
        {
            // Base rules run first. The file-name check below is skipped while the path has
            // unresolved variables or the file system is unresolved. OnRun repeats it after
            // substitution.
            base.OnValidate();

            // Check if source has a path
            if (Seagull.Repository.FileTargets.FileTarget.IsPathNullOrWhiteSpace(SourceFile))
            {
                // Throw an exception
                throw new InvalidIntegrationActionException(Resources.Msg_RenameFileAction_SourceFileNameIsEmpty, DisplayName);
            }

            // Check if the source has directory (file name)
            if (!DynamicConcurrentDictionary.HasUnresolvedVariables(SourceFile.Path) &&
                !SourceFile.FileSystem.IsUnresolvedFileSystem && 
                string.IsNullOrWhiteSpace(Path.GetFileName(SourceFile.Path)))
            {
                // Throw an exception
                throw new InvalidIntegrationActionException(Resources.Msg_RenameFileAction_SourceFileNameIsEmpty, DisplayName);
            }

            // Check if destination has a path
            if (Seagull.Repository.FileTargets.FileTarget.IsPathNullOrWhiteSpace(DestinationFile))
            {
                // Throw an exception
                throw new InvalidIntegrationActionException(Resources.Msg_RenameFileAction_DestinationFileNameIsEmpty, DisplayName);
            }
        }

        /* ********************************************************************
         * 
         * Conveninent methods - Constructor
         * 
         * ********************************************************************/
        public void InitializeProperties_RenameFileAction()
        {
            // Initialize source file
            SourceFile = new FileTarget();

            // Initialize destination file
            DestinationFile = new FileTarget();

            this.Name = Resources.DefaultValue_RenameFileAction_Name;
            // TypeName is derived from Name, so Name must be assigned first.
            this.TypeName = MakeActionTypeName(this.Name);
            // Failed is the starting rule, so an existing destination stops the rename unless
            // Replace or Serialize is chosen.
            this.OverwriteFileOperation = Seagull.Integrations.Actions.OverwriteFileOperation.Failed;
        }
    }
}
