/*
 * Holds the result of a group of actions as a tree. Each group keeps its children's responses,
 * which may themselves be groups, along with how the group ran and how many loop iterations
 * finished. The XML attributes let the tree round-trip, with nested groups written as
 * ActionGroupResponse elements. ForEachActionResponseRecursively walks the tree depth-first,
 * visiting each group before its children.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Seagull.Integrations
{
    [Serializable]
    [XmlRoot("ActionGroupResponse")]
    public class ActionGroupResponse : ActionResponse
    {
        public ActionGroupResponse() : base()
        {
            this.ActionResponses = new List<ActionResponse>();
            // This matches DefaultValue(1) below, so XmlSerializer omits the attribute when it is
            // 1, and a document without it still reads back as 1.
            this.LoopIterationsCompleted = 1;
        }

        [XmlAttribute]
        public ActionGroupRunMethod RunMethod { get; set; }

        [XmlAttribute]
        [DefaultValue(1)]
        public int LoopIterationsCompleted { get; set; }

        [XmlArray("ActionResponses")]
        [XmlArrayItem(Type = typeof(ActionResponse), ElementName = "ActionResponse")]
        [XmlArrayItem(Type = typeof(ActionGroupResponse), ElementName = "ActionGroupResponse")]
        public List<ActionResponse> ActionResponses { get; set; }

        /// <summary>
        /// Recursively invoke a method on all responses in the response tree.
        /// </summary>
        /// <param name="doOperation">Action to perform on the node of the response tree, and all its children recursively.</param>
        public void ForEachActionResponseRecursively(Action<ActionResponse> doOperation)
        {
            if (doOperation != null)
            {
                doOperation(this);

                if (ActionResponses == null)
                {
                    return;
                }

                foreach (var actionResponse in ActionResponses)
                {
                    // A nested group is not passed to doOperation here, because its own recursive
                    // call does that first; this way each node is visited exactly once.
                    if (actionResponse is ActionGroupResponse)
                    {
                        (actionResponse as ActionGroupResponse).ForEachActionResponseRecursively(doOperation);
                    }
                    else
                    {
                        doOperation(actionResponse);
                    }
                }
            }
        }
    }
}
