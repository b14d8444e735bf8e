/*
 * Defines the move-file action as a CopyFileAction that overrides only its name and messages. The
 * constructor runs the base initialization, then sets Name to the move default and derives
 * TypeName from it. Each overridden getter returns the matching move-specific message resource,
 * which the base class uses in place of its own.
 */
using System;
using System.Xml.Serialization;

using Seagull.Framework.Extensions;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("MoveFileAction")]
    public class MoveFileAction : CopyFileAction
    {
        public void InitializeProperties_MoveFileAction()
        {
            Name = Properties.Resources.DefaultValue_MoveFileAction_Name;
            // TypeName is derived after Name is set, so it follows the move action's name.
            TypeName = MakeActionTypeName(Name);
        }
        public MoveFileAction() : base()
        {
            this.InitializeProperties_MoveFileAction();
        }

        protected override string GetActionSucceededMessage()
        {
            return Properties.Resources.Msg_MoveFileAction_MoveFileMessage;
        }
        protected override string GetActionFailedMessage()
        {
            return Properties.Resources.Msg_MoveFileAction_FailedToMoveFile;
        }
        protected override string GetActionFailedMessageCheckPermission()
        {
            return Properties.Resources.Msg_MoveFileAction_FailedToMoveFile_CheckPermission;
        }
        protected override string GetSourceFileNameIsEmptyMessage()
        {
            return Properties.Resources.Msg_MoveFileAction_SourceFileNameIsEmpty;
        }
        protected override string GetDestinationFileNameIsEmptyMessage()
        {
            return Properties.Resources.Msg_MoveFileAction_DestinationFileNameIsEmpty;
        }
        protected override string GetMultipleSourceToTheSameDestinationMessage()
        {
            return Properties.Resources.Msg_MoveFileAction_MultipleSourceMovedToTheSameDestination;
        }

    }
}
