/*
 * Implements a "Go To" integration action that redirects execution by replacing the queue of
 * actions to run next in the ActionContext. In Break and Continue mode it queues a shared sentinel
 * instance. In SpecifySelectCase mode it queues the CaseAction of the enclosing SelectCaseAction
 * whose condition text matches. In SpecifyTargetAction mode it queues the path of groups from the
 * closest common ancestor down to a named target. OnValidate runs the same checks before execution
 * and throws InvalidIntegrationActionException. OnRun throws ActionException and always records
 * itself as the context's SourceGotoAction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Seagull.Framework.Serialization;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("GotoAction")]
    public class GotoAction : IntegrationAction
    {
        /// <summary>
        /// Both sentinels are built the same way, so only their object identity tells Break from
        /// Continue once they sit in the next action list.
        /// </summary>
        public static readonly GotoAction Break = new GotoAction();
        public static readonly GotoAction Continue = new GotoAction();

        #region Serialization

        /// <summary>
        /// These values equal the DefaultValue attributes below, so XmlSerializer omits them from
        /// the output when they are unchanged.
        /// </summary>
        public void InitializeProperties_GotoAction()
        {
            Name = "Go To";
            TypeName = MakeActionTypeName(Name);
            Mode = GotoActionMode.SpecifyTargetAction;
            TargetActionName = string.Empty;
            TargetSelectCaseCondition = string.Empty;
        }

        [DefaultValue(GotoActionMode.SpecifyTargetAction)]
        [XmlAttribute]
        public GotoActionMode Mode { get; set; }

        [DefaultValue("")]
        [XmlAttribute]
        public string TargetActionName { get; set; }

        [XmlAttribute]
        [DefaultValue("")]
        public string TargetSelectCaseCondition { get; set; }

        /// <summary>
        /// Only the target that the current Mode uses is serialized; the other one is left out of
        /// the XML.
        /// </summary>
        public bool ShouldSerializeTargetActionName() { return Mode == GotoActionMode.SpecifyTargetAction; }

        public bool ShouldSerializeTargetSelectCaseCondition()
        {
            return Mode == GotoActionMode.SpecifySelectCase;
        }

        #endregion

        public GotoAction()
        {
            InitializeProperties_GotoAction();
        }

        #region IntegrationAction Overrides
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionCopy)
        {
            ThrowIfCanceled();

            // Mode and targets are read from the copy being run, while ancestor and target lookups
            // below walk the tree from this instance.
            var gotoAction = actionCopy as GotoAction;
            try
            {
                switch (gotoAction.Mode)
                {
                    case GotoActionMode.Break:
                        actionContext.RenewNextActionList(Break);
                        break;

                    case GotoActionMode.Continue:
                        actionContext.RenewNextActionList(Continue);
                        break;

                    case GotoActionMode.SpecifySelectCase:
                        // With no enclosing SelectCaseAction the next action list is left as it
                        // was; with no matching case, null is passed to RenewNextActionList.
                        var selectCaseAction = FindAncestor<SelectCaseAction>(this, null);
                        if (selectCaseAction != null)
                        {
                            var caseAction = FindCaseAction(selectCaseAction, gotoAction.TargetSelectCaseCondition);
                            actionContext.RenewNextActionList(caseAction);

                        }
                        break;

                    default:
                        // These checks repeat OnValidate at run time but raise ActionException
                        // rather than InvalidIntegrationActionException.
                        if (string.IsNullOrWhiteSpace(gotoAction.TargetActionName))
                        {
                            throw new ActionException(Resources.Msg_GotoAction_TargetActionNameEmpty, DisplayName);
                        }

                        if (gotoAction.TargetActionName == Name)
                        {
                            throw new ActionException(Resources.Msg_GotoAction_GotoSelf, DisplayName);
                        }

                        var targetAction = FindTargetAction(gotoAction.TargetActionName);
                        if (targetAction == null)
                        {
                            throw new ActionException(
                                Resources.Msg_GotoAction_NextActionNotFound,
                                DisplayName,
                                gotoAction.TargetActionName);
                        }

                        // The queue is cleared first, then the path is enqueued outermost group
                        // first, ending with the target.
                        actionContext.RenewNextActionList(null);

                        var nextActionList = GetNextActionList(targetAction);
                        nextActionList.ForEach((x) => actionContext.NextActionList.Enqueue(x));
                        break;
                }
            }
            finally
            {
                // Runs even when a check above throws, so the context always records which
                // GotoAction redirected it.
                actionContext.SourceGotoAction = this;
            }
            return base.OnRun(actionContext, actionCopy);
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            // Only the immediate parent is checked: Break or Continue placed directly inside a
            // parallel group is rejected, but one nested deeper is not.
            if (Mode == GotoActionMode.Break)
            {
                var parentGroup = Parent as ActionGroup;
                if (parentGroup != null && parentGroup.RunMethod == ActionGroupRunMethod.Parallel)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_GotoAction_Break_InParallelActionGroup, DisplayName);
                }
            }

            if (Mode == GotoActionMode.Continue)
            {
                var parentGroup = Parent as ActionGroup;
                if (parentGroup != null && parentGroup.RunMethod == ActionGroupRunMethod.Parallel)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_GotoAction_Continue_InParallelActionGroup, DisplayName);
                }
            }

            if (Mode == GotoActionMode.SpecifyTargetAction)
            {
                if (string.IsNullOrWhiteSpace(TargetActionName))
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_GotoAction_TargetActionNameEmpty, DisplayName);
                }

                if (TargetActionName == Name)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_GotoAction_GotoSelf, DisplayName);
                }

                var targetAction = FindTargetAction(TargetActionName);
                if (targetAction == null)
                {
                    throw new InvalidIntegrationActionException(
                        Resources.Msg_GotoAction_NextActionNotFound,
                        DisplayName,
                        TargetActionName);
                }

                // The result is discarded; the call is made so that it throws when the target sits
                // in a different branch of a parallel group.
                GetNextActionList(targetAction);
            }
            if (Mode == GotoActionMode.SpecifySelectCase)
            {
                var selectCaseAction = FindAncestor<SelectCaseAction>(this, null);

                if (selectCaseAction == null)
                {
                    throw new InvalidIntegrationActionException(
                        Resources.Msg_GotoAction_SpecifySelectCase_NotUnderSelectCase,
                        DisplayName);
                }

                if (string.IsNullOrWhiteSpace(TargetSelectCaseCondition))
                {
                    throw new InvalidIntegrationActionException(
                        Resources.Msg_GotoAction_SpecifySelectCase_EmptySelectCaseCondition,
                        DisplayName);
                }

                if (FindCaseAction(selectCaseAction, TargetSelectCaseCondition) == null)
                {
                    throw new InvalidIntegrationActionException(
                        Resources.Msg_GotoAction_SpecifySelectCase_NoMatchedSelectCaseCondition,
                        DisplayName,
                        TargetSelectCaseCondition);
                }
            }
        }
        /// <summary>
        /// In SpecifySelectCase mode, the new parent must be a SelectCaseAction or sit somewhere
        /// below one; other modes defer to the base rule.
        /// </summary>
        public override bool CanAcceptNewParent(ActionGroup newParentActionGroup)
        {
            if (Mode == GotoActionMode.SpecifySelectCase)
            {
                return newParentActionGroup is SelectCaseAction || FindAncestor<SelectCaseAction>(newParentActionGroup, null) != null;
            }
            return base.CanAcceptNewParent(newParentActionGroup);
    }

        #endregion

        #region Other methods

        /// <summary>
        /// GetNextActionList never returns null, so this is true unless that call throws, for
        /// example for a target in another parallel branch.
        /// </summary>
        public bool IsReachable(IntegrationAction targetAction)
        {
            try
            {
                return GetNextActionList(targetAction) != null;
            }
            catch
            {
                //Might not find a next action list
                return false;
            }
        }

        public IntegrationAction FindTargetAction(string actionName)
        {
            IntegrationAction targetAction = null;

            var root = GetRootActionGroup();

            if (root == null)
            {
                return null;
            }

            // Keeps the first action in ForEach order whose Name matches; later actions with the
            // same name are ignored. The result is null when there is no root or no match.
            root.ForEach(childAction =>
                {
                    if (targetAction == null && childAction.Name == actionName)
                    {
                        targetAction = childAction;
                    }
                });

            return targetAction;
        }

        public CaseAction FindCaseAction(SelectCaseAction selectCaseAction, string targetSelectCaseCondition)
        {
            if (selectCaseAction != null)
            {
                foreach (IntegrationAction action in selectCaseAction.Actions)
                {
                    var caseAction = action as CaseAction;
                    // Matches on the culture-invariant text of the condition, and the first
                    // matching CaseAction child wins.
                    if (caseAction != null && caseAction.CaseActionCondition.ToCultureInvariantRepresentation() == targetSelectCaseCondition)
                    {
                        return caseAction;
                    }
                }
            }

            return null;
        }

        private List<IntegrationAction> GetNextActionList(IntegrationAction targetAction)
        {
            // Source ancestors exclude this action but target ancestors include the target,
            // nearest first, so a target that is itself an ancestor of this action can be the
            // common ancestor.
            List<IntegrationAction> sourceAncestors = GetAncestorActions(this, false);

            List<IntegrationAction> targetAncestors = GetAncestorActions(targetAction, true);

            // Intersect keeps the order of the first sequence, so the first element is the common
            // group nearest to this action.
            var commonAncestors = sourceAncestors.Intersect(targetAncestors);

            var closestCommonAncestor = commonAncestors.FirstOrDefault() as ActionGroup;

            // With no common ancestor an empty list is returned, so OnRun queues nothing.
            if (null == closestCommonAncestor)
            {
                return new List<IntegrationAction>();
            }

            // Jumping into another branch of a parallel group is refused, but jumping to the
            // parallel group itself is allowed.
            if (closestCommonAncestor.RunMethod == ActionGroupRunMethod.Parallel && closestCommonAncestor != targetAction)
            {
                throw new InvalidIntegrationActionException(
                    Resources.Msg_GotoAction_CannotGotoAnotherActionRunInParallel,
                    DisplayName,
                    targetAction.Name);
            }

            //Take targetAction and its ancestors below closestCommonAncestor,
            //then reverse the list so that the first element is a child of closestCommonAncestor.
            var result = new List<IntegrationAction>();
            // Example: with source path Root > G1 > this and target path Root > G2 > G3 > T,
            // targetAncestors is [T, G3, G2, Root] and the common ancestor is Root at index 3, so
            // [T, G3, G2] reversed gives [G2, G3, T].
            result.AddRange(targetAncestors.Take(targetAncestors.IndexOf(closestCommonAncestor)).Reverse());

            // When the target is an ancestor of this action, IndexOf returns 0 and nothing is
            // taken, so the target alone is returned.
            if (closestCommonAncestor == targetAction)
            {
                result.Add(targetAction);
            }

            return result;
        }

        /// <summary>
        /// Get all ancestor action groups of the specified action as a list
        /// </summary>
        private List<IntegrationAction> GetAncestorActions(IntegrationAction action, bool includeSelf)
        {
            // Ordered nearest first; the walk stops at the first parent that is not an
            // ActionGroup.
            var result = new List<IntegrationAction>();
            if (includeSelf)
            {
                result.Add(action);
            }
            var parent = action.Parent as ActionGroup;
            while (parent != null)
            {
                result.Add(parent);
                parent = parent.Parent as ActionGroup;
            }
            return result;
        }

        #endregion
    }
}
