using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Seagull.Framework.Collections;
using Seagull.Framework.Serialization;
using Seagull.Integrations.Core;
using Seagull.Integrations.Actions;
using System.Runtime.Serialization;
using Seagull.Integrations;

namespace Seagull.Integrations
{
    /// <summary>
    /// Provides context for an action while it's running.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ActionContext
    {
        /// <summary>
        /// This is the backing store behind the dynamic Variables property; FromActionState swaps
        /// it for the state's own dictionary.
        /// </summary>
        VariableDictionary _actionVariables = new VariableDictionary();

        /// <summary>
        /// Initialize a new instance of ActionContext class.
        /// </summary>
        public ActionContext()
        {
            Response = new ActionResponse();
            Connections = new ConnectionStreamDictionary();
            FileRenameIndexCache = new Cache<string, int>(100);
        }

        /// <summary>
        /// Serializable variable collection for Serializer to use.
        /// </summary>
        [XmlElement]
        public dynamic Variables
        {
            // It is typed as dynamic, so calls such as Variables.Value and Variables.MergeFrom are
            // bound at run time through Microsoft.CSharp.
            get { return _actionVariables; }
        }

        /// <summary>
        /// Store the simple action response from action execcution. The data used by animation form.
        /// </summary>
        [XmlIgnore]
        public IActionResponse Response { get; internal set; }

        /// <summary>
        /// Gets or sets the value of the default Work variable.
        /// </summary>
        [XmlIgnore]
        public string Value
        {
            // The value is read through the dynamic store, so a missing or null Value variable
            // makes this getter throw instead of returning null.
            get { return this.Variables.Value.ToString(); }
            set { this.Variables.Value = value; }
        }

        /// <summary>
        /// Store an inner streamn dictionary .
        /// </summary>
        [XmlIgnore]
        public ConnectionStreamDictionary Connections { get; set; }

        /// <summary>
        /// Store the Cache dictionary.
        /// </summary>
        [XmlIgnore]
        public Cache<string, int> FileRenameIndexCache { get; private set; }

        private Queue<IntegrationAction> _nextActionList;
        /// <summary>
        /// Gets the list of action instance that will be executed by Scheduler after current action completed.
        /// </summary>
        [XmlIgnore]
        public Queue<IntegrationAction> NextActionList
        {
            get
            {
                // The queue is created on first access; NextAction reads the field directly, so
                // peeking never allocates one.
                if (_nextActionList == null)
                {
                    _nextActionList = new Queue<IntegrationAction>();
                }
                return _nextActionList;
            }
        }
        /// <summary>
        /// Gets the next action in line.
        /// </summary>
        [XmlIgnore]
        public IntegrationAction NextAction
        {
            // This returns null both when no queue exists yet and when the queue is empty, and
            // never dequeues.
            get { return _nextActionList == null || _nextActionList.Count <= 0 ? null : _nextActionList.Peek(); }
        }

        /// <summary>
        /// Gets or sets the <see cref="GotoAction"/> that is the source of Goto action operation.
        /// </summary>
        [XmlIgnore]
        public GotoAction SourceGotoAction { get; set; }

        /// <summary>
        /// Recreate a NextActionList list.
        /// </summary>
        /// <param name="nextAction">The next action.</param>
        public void RenewNextActionList(IntegrationAction nextAction = null)
        {
            // A new queue replaces the old one instead of clearing it, so anyone still holding the
            // previous queue keeps its items.
            _nextActionList = new Queue<IntegrationAction>();
            if( nextAction != null )
            {
                _nextActionList.Enqueue(nextAction);
            }
        }

        /// <summary>
        /// Move a NextActionList list from an existing ActionContext class instance to this ActionContext class instance.
        /// </summary>
        /// <param name="fromActionContext"></param>
        public void MoveNextActionListFrom(ActionContext fromActionContext)
        {
            // With a null source, this context's queue and goto source stay unchanged.
            if( fromActionContext != null )
            {
                // Ownership moves and nothing is copied: the queue object itself is handed over,
                // and the source field is nulled, so the source's next NextActionList call creates
                // a fresh empty queue.
                _nextActionList = fromActionContext._nextActionList;
                fromActionContext._nextActionList = null;

                // The goto source travels with the queue, so a pending Goto keeps its origin after
                // the hand-off.
                this.SourceGotoAction = fromActionContext.SourceGotoAction;
                fromActionContext.SourceGotoAction = null;
            }
        }

        /// <summary>
        /// Clone to a new ActionContext class instance without response and next action list.
        /// </summary>
        /// <returns></returns>
        public ActionContext Clone()
        {
            ActionContext newContext = new ActionContext();
            // Only variables are merged in; Response and the next-action list start fresh from the
            // constructor.
            newContext.MergeFrom(this);
            // Connections and the rename cache are shared by reference, so the clone and the
            // original use the same streams and rename indices.
            newContext.Connections = this.Connections;
            newContext.FileRenameIndexCache = this.FileRenameIndexCache;
            return newContext;
        }

        /// <summary>
        /// Overwrite variables to the specified ActionContext instance.
        /// </summary>
        public void MergeFrom(ActionContext actionContext)
        {
            // actionContext must not be null; the merge runs on the dynamic variable store.
            this.Variables.MergeFrom(actionContext.Variables);
        }

        /// <summary>
        /// Overwrite variables to the specified ActionContext instance.
        /// </summary>
        public void MergeFrom(ActionContext actionContext, ActionContext compareWithContext)
        {
            // Both contexts must be non-null; compareWithContext's variables are passed to the
            // store's two-argument merge.
            this.Variables.MergeFrom(actionContext.Variables, compareWithContext.Variables);
        }

        /// <summary>
        /// Serialize the ActionContext class instance into xml string.
        /// </summary>
        /// <returns>Xml serialized ActionContext class instance.</returns>
        public string ToXml()
        {
            return Serializer.ToString(this);
        }

        /// <summary>
        /// Deserialize the ActionContext class instance from xml string.
        /// </summary>
        /// <param name="xml">Xml serialized from ActionContext class instance.</param>
        public static ActionContext FromXML(string xml)
        {
            if( string.IsNullOrEmpty(xml) )
            {
                // Null or empty input is rejected here, before it reaches the serializer.
                throw new ArgumentException("The xml string must not be empty or null.");
            }

            return Serializer.FromString<ActionContext>(xml);
        }

        /// <summary>
        /// Convert the action state to the action context.
        /// </summary>
        /// <param name="actionState"></param>
        /// <returns></returns>
        public static ActionContext FromActionState( IntegrationActionState actionState )
        {
            // The object initializer may set the private field because it runs inside this class;
            // the state's variable store replaces the one the constructor made, and actionState
            // must not be null.
            return new ActionContext()
            {
                _actionVariables = actionState.State
            };
        }

        #region Resource Token Support

        private List<object> _acquiredTokenList;
        /// <summary>
        /// Gets the total acquired token list.
        /// </summary>
        [XmlIgnore]
        public List<object> AcquiredTokenList
        {
            get
            {
                if( _acquiredTokenList == null )
                {
                    // The list is created on first access, so ReleaseAllTokens can skip the loop
                    // when nothing was ever acquired.
                    _acquiredTokenList = new List<object>();
                }
                return _acquiredTokenList;
            }
        }

        /// <summary>
        /// Release all tokens acquired by current action.
        /// </summary>
        public void ReleaseAllTokens()
        {
            if( _acquiredTokenList != null )
            {
                // Every token in the list is released once, but the list itself is not emptied
                // here.
                foreach( object token in _acquiredTokenList )
                {
                    ResourceTokenManager.Instance.ReleaseToken(token);
                }
            }
        }

        #endregion
    }
}
