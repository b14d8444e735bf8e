/*
 * Defines a case branch that can only sit under a SelectCaseAction: a sequential action group run
 * once, holding a CaseActionCondition. A condition whose type is None marks it as the default
 * case. The constructor sets an equals condition, IsDefaultCase swaps the condition, and the
 * ReadMore and WriteMore hooks move it to and from XML.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using DevExpress.Data.Expression;

namespace Seagull.Integrations.Actions
{
  [Serializable]
  [XmlRoot("CaseAction")]
  public class CaseAction : ActionGroup
  {
    public CaseAction()
      : base()
    {
      InitializeProperties_CaseAction();
    }

    protected override void OnValidate()
    {
      base.OnValidate();
    }

    public bool IsDefaultCase
    {
      get
      {
        return CaseActionCondition.ConditionType == CaseActionConditionType.None;
      }
      set
      {
        // The condition is replaced only on a real change, so setting the current value keeps its
        // settings. True installs a plain CaseActionCondition and false installs a
        // CaseActionConditionEquals, and either discards the earlier condition.
        if (IsDefaultCase != value)
        {
          if (value)
            CaseActionCondition = new CaseActionCondition();
          else
            CaseActionCondition = new CaseActionConditionEquals();
        }
      }
    }

    public override bool CanAcceptNewParent(ActionGroup targetActionGroup)
    {
      // The case can be moved only under a SelectCaseAction, and the base rules must also allow
      // the move.
      return targetActionGroup is SelectCaseAction && base.CanAcceptNewParent(targetActionGroup);
    }

    public void InitializeProperties_CaseAction()
    {
      Name = "Case";
      TypeName = MakeActionTypeName(Name);
      LoopIterations = 1;
      RunMethod = ActionGroupRunMethod.Sequential;
      RunType = ActionRunType.Always;
      CaseActionCondition = new CaseActionConditionEquals();
    }

    [XmlElement]
    public CaseActionCondition CaseActionCondition
    {
      get;
      set;
    }

    /// <summary>
    /// Replaces the condition only for recognized condition elements, and claims the element it read.
    /// </summary>
    protected override bool ReadMore(XmlReader reader)
    {
      if (CaseActionCondition.IsCaseActionConditionXmlElement(reader.Name))
      {
        CaseActionCondition = CaseActionCondition.FromXml(reader);
        return true;
      }
      return false;
    }

    protected override void WriteMore(XmlWriter writer)
    {
      // A null condition writes nothing, so no condition element appears in the output.
      if (CaseActionCondition != null)
        CaseActionCondition.ToXml(writer);
    }
  }
}
