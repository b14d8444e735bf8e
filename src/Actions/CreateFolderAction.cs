/*
 * Creates a folder in a repository file system when the action runs, and logs a warning instead if
 * the folder already exists. Validation checks the folder path only when it holds no unresolved
 * variables and its file system is already resolved. OnRun resolves the file system, substitutes
 * variables into the path and rejects any variables that remain or an empty path. It then checks
 * whether the folder exists and creates it if not. Cancellation exceptions pass through unchanged,
 * while other failures are wrapped in InvalidIntegrationActionException with the action's display
 * name.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Seagull.Framework.Collections;
using Seagull.Repository;
using System.Threading;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents a CreateFolderAction where a folder is created.
    /// </summary>
    [Serializable]
    [XmlRoot("CreateFolderAction")]
    public class CreateFolderAction : IntegrationAction
    {
        public CreateFolderAction()
        {
            // Sets the defaults, so Folder is non-null after construction; OnValidate and OnRun
            // read Folder.Path without a null check.
            InitializeProperties_CreateFolderAction();
        }

        /// <summary>
        /// Any failure while probing the folder counts as "does not exist", so OnRun goes on to try
        /// creating it.
        /// </summary>
        private bool Exists(RepositoryFolder folder, CancellationToken cancelToken)
        {
            try
            {
                return ((RepositoryItem)folder).Exists(cancelToken);
            }
            catch (Exception err)
            {
                // Cancellation is rethrown so that a canceled run stops instead of falling through
                // to folder creation.
                if (err is OperationCanceledException)
                {
                    throw;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reading the Folder property is the whole check. The value is discarded, and any
        /// exception it raises becomes an InvalidIntegrationActionException carrying the path and
        /// the original message.
        /// </summary>
        private void ValidateRepositoryFolder(FolderTarget folderTarget)
        {
            try
            {
                var folder = folderTarget.Folder;
            }
            catch (Exception err)
            {
                throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_CreateFolderAction_InvalidFolderPath, DisplayName, folderTarget.Path, err.Message);
            }
        }

        /// <summary>
        /// Performs custom validation for the specified object during calls to Validate().
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();
            // An empty or whitespace path fails validation before any repository access happens.
            if (FolderTarget.IsPathNullOrWhiteSpace(Folder))
            {
                throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_CreateFolderAction_FolderIsEmpty, DisplayName);
            }
            // A path that still contains variables, or a file system resolved only at run time,
            // can't be checked yet; OnRun does that check after substitution.
            if (!DynamicConcurrentDictionary.HasUnresolvedVariables(Folder.Path) 
                && !Folder.FileSystem.IsUnresolvedFileSystem)
            {
                ValidateRepositoryFolder(Folder);
            }
        }

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction taskProperties)
        {
            // The run's settings come from taskProperties rather than from this instance, so every
            // read below goes through createAction or its resolved copy.
            var createAction = taskProperties as CreateFolderAction;
            FolderTarget folder = createAction.Folder.ResolveFileSystem(actionContext.Variables);
            folder.Path = ((VariableDictionary)actionContext.Variables).SubstituteTwice(folder.Path);
            // Any variable marker left after substitution means a value was missing at run time,
            // and the action fails instead of creating a literally named folder.
            if (DynamicConcurrentDictionary.HasUnresolvedVariables(folder.Path))
            {
                throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_CreateFolderAction_FolderHasUnresolvedVariables, DisplayName, folder.Path);
            }
            if (FolderTarget.IsPathNullOrWhiteSpace(folder))
            {
                throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_CreateFolderAction_FolderIsEmpty, DisplayName);
            }
            ValidateRepositoryFolder(folder);
            // Shares the action's cancellation token with the target before any repository access
            // through folder.Folder.
            folder.CancelToken = CancelToken;
            try
            {
                // An existing folder only produces a warning, so the action still reaches
                // base.OnRun and the run continues.
                if (Exists(folder.Folder, CancelToken))
                {
                    WriteMessage(actionContext, ActionMessageLevel.Warning, Seagull.Integrations.Properties.Resources.Msg_CreateFolderAction_FolderPathAlreadyExists, ((RepositoryItem)folder.Folder).FullName, DisplayName);
                }
                else
                {
                    // The new folder is created from the substituted path and the resolved file
                    // system's settings, and the message then reports the full name read back
                    // through folder.Folder.
                    RepositoryFolder.NewFolder(folder.Path, folder.FileSystem.Settings);
                    WriteMessage(actionContext, ActionMessageLevel.Info, Seagull.Integrations.Properties.Resources.Msg_CreateFolderAction_CreateFolderMessage, ((RepositoryItem)folder.Folder).FullName);
                }
            }
            catch (Exception err)
            {
                // Errors from the existence check, the creation or the messages are wrapped with
                // the folder's full name and a message trimmed of trailing whitespace.
                if (err is OperationCanceledException)
                {
                    throw;
                }
                else
                {
                    throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_CreateFolderAction_FolderPathCreationFailed, DisplayName, ((RepositoryItem)folder.Folder).FullName, err.Message.TrimEnd());
                }
            }

            return base.OnRun(actionContext, taskProperties);
        }

        /// <summary>
        /// Initializes the properties of the action with their default values.
        /// </summary>
        public void InitializeProperties_CreateFolderAction()
        {
            Folder = new FolderTarget();
            Name = Seagull.Integrations.Properties.Resources.DefaultValue_CreateFolderAction_Name;
            // The type name is derived from the default name, so it is set after Name.
            TypeName = MakeActionTypeName(Name);
        }

        /// <summary>
        /// Gets or sets the target folder that will be created if it does not exist.
        /// </summary>
        [XmlElement]
        public FolderTarget Folder { get; set; }
    }
}
