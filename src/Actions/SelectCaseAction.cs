/*
 * Runs at most one of its child CaseActions, chosen by the value of a named variable. At run time
 * the variable is resolved and the non-default cases are tested in child order; the first match
 * runs, and if none matches the default case runs, if there is one. Conditions are compared as
 * numbers only when every operand, and at run time also the value, is numeric; otherwise they are
 * compared as strings. Validation requires a variable name, at least one child, CaseAction
 * children only, and conditions that are valid and do not overlap in pairs. ReadMore and WriteMore
 * handle the variable name in XML by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;

using Seagull.Integrations.Properties;

namespace Seagull.Integrations.Actions
{
	/// <summary>
	/// Describes an action group main class. 
	/// </summary>
	[Serializable]
	[XmlRoot("SelectCaseAction")]
	public class SelectCaseAction : ActionGroup
	{
		#region Constants

        /// <summary>
        /// Used by both ReadMore and WriteMore, so the element name stays the same when the action
        /// is saved and read back.
        /// </summary>
        private const string ConditionVariableNameTag = "ConditionVariableName";
		#endregion

		#region Constructors

		public SelectCaseAction()
		{
			InitializeProperties_SelectCaseAction();
		}
		#endregion

		#region Public Methods
        [XmlIgnore]
        public CaseAction DefaultCase
        {
            get
            {
                // Returns the first child CaseAction marked as default, or null when there is
                // none.
                return Actions.Find(action => action is CaseAction && (action as CaseAction).IsDefaultCase) as CaseAction;
            }
        }

        [XmlIgnore]
        public bool IsConditionVariableValid
        {
            get 
            {
                return !String.IsNullOrEmpty(ConditionVariableName);
            }
        }

        [XmlIgnore]
        public int DefaultCaseIndex
        {
            get
            {
                // Returns -1 when no child is a default case.
                return Actions.FindIndex(action => action is CaseAction && (action as CaseAction).IsDefaultCase);
            }
        }

        public List<CaseAction> GetNonDefaultCaseActions()
        {
            // Keeps the child order, and the run relies on that order to decide which case matches
            // first.
            return Actions.Where(action => action is CaseAction && !(action as CaseAction).IsDefaultCase).Select(action => action as CaseAction).ToList();
        }

        public bool AreAllConditionOperandsNumber(List<CaseAction> caseActions)
        {
            // Also returns true for an empty list, because Find then returns null.
            return caseActions.Find(action => !action.CaseActionCondition.AreAllOperandsNumber()) == null;
        }

        /// <summary>
        /// Checks run in this order, so only the first problem found is reported: missing variable
        /// name, no children, a child that is not a CaseAction, and then the case conditions.
        /// </summary>
        void ValidateProperties()
		{
            if (!IsConditionVariableValid)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SelectCaseActionConditionNameEmpty, DisplayName);
            }

            if (Count == 0)
			{
				throw new InvalidIntegrationActionException(Resources.Msg_ActionListEmpty);
			}

            var nonCaseAction = Actions.Find(action => !(action is CaseAction));
            if (nonCaseAction != null)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SelectCaseActionNonCaseActionChild, DisplayName, nonCaseAction.DisplayName);
            }

            ValidateCaseActionConditions();
		}

        public void ValidateCaseActionConditions()
        {
            var caseActions = GetNonDefaultCaseActions();
            var areAllOperandsNumber = AreAllConditionOperandsNumber(caseActions);
            // Every condition is checked with the same numeric flag. A single non-numeric operand
            // in any case therefore makes all the cases validate as string conditions. Any failure
            // is rethrown with the group and case names and the inner message.
            foreach (var action in caseActions)
            {
                try
                {
                    action.CaseActionCondition.ValidateCondition(areAllOperandsNumber);
                }
                catch (Exception ex)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_SelectCaseActionInvalidCondition, DisplayName, action.DisplayName, ex.Message);
                }
            }

            // Compares every pair once, so n cases take n(n-1)/2 checks; for example, 4 cases take
            // 6. The first overlapping pair that is found stops validation.
            for (var i = 0; i < caseActions.Count; ++i)
            {
                for (var j = i + 1; j < caseActions.Count; ++j)
                {
                    if (CaseActionCondition.CheckOverlappedCondition(areAllOperandsNumber, caseActions[i].CaseActionCondition, caseActions[j].CaseActionCondition))
                    {
                        throw new InvalidIntegrationActionException(Resources.Msg_SelectCaseActionOverlappedCondition, DisplayName, caseActions[i].DisplayName, caseActions[j].DisplayName);
                    }
                }
            }
        }

        public override bool CanAcceptNewChild(IntegrationAction newChildAction)
        {
            // Accepts only CaseActions that the base group would also accept. Once a default case
            // exists, a second default case is refused.
            return newChildAction is CaseAction && base.CanAcceptNewChild(newChildAction) && (DefaultCase == null || !(newChildAction as CaseAction).IsDefaultCase);
        }
		#endregion

		#region Protected Methods
		protected override void OnValidate()
		{
			base.OnValidate();

			ValidateProperties();
		}

		/// <summary>
		/// Performs the run action with respecting action group run method property.
		/// </summary>
		/// <param name="actionCopy">A deep copy of the action depands on actionContext.</param>
		/// <returns>The output action context of the children of the action group</returns>
		protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionCopy)
		{
			SelectCaseAction selectCaseActionCopy = actionCopy as SelectCaseAction;

			if (selectCaseActionCopy == null ||
				actionContext == null)
				throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_ActionGroupCriticalError);

            // Validation runs on the copy rather than on this instance, because the copy is the
            // one built for this context.
            selectCaseActionCopy.ValidateProperties();

			return base.OnRun(actionContext, actionCopy);
		}

        protected override IEnumerable<IntegrationAction> GetChildRunActionList(ActionContext actionContext, ActionGroup actionCopy)
        {
            // When the context already names a next action, no case is chosen here and the base
            // group's child list is used.
            if (actionContext.NextAction != null)
                return base.GetChildRunActionList(actionContext, actionCopy);

            SelectCaseAction selectCaseAction = actionCopy as SelectCaseAction;
            // The selection value is the variable name resolved through the context's variables. A
            // null result stops the run with an error.
            object conditionVariableValue = actionContext.Variables.SubstituteTwice(selectCaseAction.ConditionVariableName);

            if (conditionVariableValue == null)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SelectCaseActionConditionValueNotAvailable, DisplayName);
            }

            // The default case is the fallback. If there is no default and no condition matches,
            // the returned list is empty and no child runs.
            CaseAction caseAction = DefaultCase;
            var nonDefaultCaseActions = GetNonDefaultCaseActions();
            // Numeric comparison needs both the resolved value and every non-default operand to be
            // numbers. If either is not, every case is evaluated as a string comparison.
            var areAllOperandsNumber = CaseActionCondition.IsNumber(conditionVariableValue) && AreAllConditionOperandsNumber(nonDefaultCaseActions);

            WriteMessage(actionContext, ActionMessageLevel.Info, areAllOperandsNumber ? 
                Resources.Msg_SelectCaseAction_ConditionEvaluationWithNumbers : 
                Resources.Msg_SelectCaseAction_ConditionEvaluationWithStrings, DisplayName);
            // The first matching case in child order wins, and later cases are not evaluated.
            foreach (var action in nonDefaultCaseActions)
            {
                if (action.CaseActionCondition.Evaluate(conditionVariableValue, areAllOperandsNumber))
                {
                    caseAction = action;
                    break;
                }
            }

            var actionList = new List<IntegrationAction>();
            if (caseAction != null)
            {
                actionList.Add(caseAction);
            }

            return actionList;
        }
		#endregion

		#region Public Properties
        /// <summary>
        /// Initializes All property backing fields of the SelectCaseAction instance to their default values.
        /// </summary>
        public void InitializeProperties_SelectCaseAction()
        {
            Name = "Select Case";
            // Must follow the Name assignment, because the type name is built from Name.
            TypeName = MakeActionTypeName(Name);

            ConditionVariableName = String.Empty;
            // The group runs a single pass, in sequential order.
            LoopIterations = 1;
            RunMethod = ActionGroupRunMethod.Sequential;
        }

        /// <summary>
        /// Gets or sets the variable name of the condition that is specified in a case action.
        /// </summary>
        [XmlElement]
        [DefaultValue("")]
        public string ConditionVariableName { get; set; }
		#endregion

        /// <summary>
        /// Returns true only after it has read the ConditionVariableName element's content. For any
        /// other element it returns false without moving the reader.
        /// </summary>
        protected override bool ReadMore(XmlReader reader)
        {
            if (reader.Name == ConditionVariableNameTag)
            {
                ConditionVariableName = reader.ReadElementContentAsString();
                return true;
            }
            return false;
        }

        protected override void WriteMore(XmlWriter writer)
        {
            // An empty name is not written. When the action is read back, it stays at the empty
            // default set by the constructor.
            if (!String.IsNullOrEmpty(ConditionVariableName))
            {
                writer.WriteElementString(ConditionVariableNameTag, ConditionVariableName);
            }
        }
	}
}
