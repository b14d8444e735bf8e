/*
 * Deletes one file as an integration action. Validation checks the configured target, skipping
 * checks that need run-time values. At run time the path is resolved and substituted against the
 * run's variables, then checked again and deleted; any failure surfaces as an ActionException.
 */
#region using

using System;
using System.Xml.Serialization;

using Seagull.Framework;
using Seagull.Framework.Collections;
using Seagull.Repository;
using Seagull.Repository.FileTargets;
using System.Resources;
using Seagull.Integrations.Properties;
using Seagull.Framework.Templates;
using System.Collections.Concurrent;
using Seagull.Framework.Serialization;

#endregion using

namespace Seagull.Integrations.Actions
{
    [Serializable, XmlRoot("DeleteFileAction")]
    public class DeleteFileAction : IntegrationAction
    {
        public DeleteFileAction()
        {
            this.InitializeProperties_DeleteFileAction();
        }

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            // Settings come from the actionProperties argument, cast to this type, rather than
            // from this instance.
            DeleteFileAction properties = actionProperties as DeleteFileAction;
            FileTarget resolvedFile = properties.File.ResolveFileSystem(actionContext.Variables);
            // Two substitution passes let a variable whose value refers to another variable
            // resolve fully; anything still unresolved is rejected next.
            resolvedFile.Path = actionContext.Variables.SubstituteTwice(resolvedFile.Path);
            if (DynamicConcurrentDictionary.HasUnresolvedVariables(resolvedFile.Path))
                throw new InvalidIntegrationActionException(Resources.Msg_DeleteFileAction_FileHasUnresolvedVariables, DisplayName, resolvedFile.Path);
                 
            // A path with no file-name part, such as one ending in a separator, is rejected before
            // anything is deleted.
            if (Seagull.Repository.Path.GetFileName(resolvedFile.Path) == string.Empty)
                throw new InvalidIntegrationActionException(Resources.Msg_DeleteFileAction_FileNameIsEmpty, DisplayName);                          
                          
            resolvedFile.CancelToken = CancelToken;
            // The logged name is the target name when the path has no directory part, otherwise
            // the full resolved path.
            string fileName = (string.IsNullOrWhiteSpace(Seagull.Repository.Path.GetDirectory(resolvedFile.Path))) ? resolvedFile.File.TargetName : resolvedFile.Path;
            try
            {                
                resolvedFile.Delete();
                this.WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_DeleteFileAction_DeleteFileMessage, fileName);                
            }
            catch (Exception e)
            {
                throw new ActionException(Resources.Msg_DeleteFileAction_FailedToDeleteFile, fileName, e.Message);
            }
            return base.OnRun(actionContext, actionProperties);
        }

        protected override void OnValidate()
        {
            base.OnValidate();

            // A blank path is always an error, but the file-name check runs only once the path
            // holds no variables and its file system is resolved; otherwise OnRun repeats it on
            // the final path.
            if (FileTarget.IsPathNullOrWhiteSpace(File))
                throw new InvalidIntegrationActionException(Resources.Msg_DeleteFileAction_FileNameIsEmpty,
                                                            DisplayName);

            //path ending with "\" is valid for unresolved filesystem
            if (!DynamicConcurrentDictionary.HasUnresolvedVariables(File.Path) && !File.FileSystem.IsUnresolvedFileSystem)
                if (Seagull.Repository.Path.GetFileName(File.Path) == string.Empty)
                    throw new InvalidIntegrationActionException(Resources.Msg_DeleteFileAction_FileNameIsEmpty,
                                                                DisplayName);
        }

        [XmlElement]
        public FileTarget File { get; set; }
                                
        public void InitializeProperties_DeleteFileAction()
        {
            File = new FileTarget();

            this.Name = Resources.DefaultValue_DeleteFileAction_Name;
            // TypeName is derived from the Name set just above, so these two lines keep this
            // order.
            this.TypeName = this.MakeActionTypeName(this.Name);
        }
    }
}
