/*
 * Models a container action that holds an ordered list of child IntegrationActions and runs them,
 * either one after another or all at once, for a number of loop iterations. ReadXml and WriteXml
 * convert the group and its children to and from XML by hand, and each child element's name is
 * resolved back to a type on load. The Run and RunSynchronously overloads each build or refresh an
 * ActionGroupResponse on an ActionContext and then hand off to the base class, which reaches
 * RunAction and then OnRun. OnRun makes one task per child from a cloned context, merges each
 * finished child's context back into the group's context, and follows goto requests carried in
 * NextActionList: break, continue, or a jump to a sibling or an outer group. Validation, cancel
 * reset, error reset, performance counters and cloning all recurse into the children.
 */
namespace Seagull.Integrations
{
    using System.Text;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Reflection;
    using BtSystem.Support;
    using Seagull.Framework;
    using Seagull.Framework.Collections;
    using Seagull.Framework.Exceptions;
    using Seagull.Framework.Serialization;
    using Seagull.Integrations.Actions;
    using Seagull.Integrations.Properties;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Security.Permissions;
    using System.Threading;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    /// <summary>
    /// Because the class implements IXmlSerializable, XmlSerializer calls ReadXml and WriteXml
    /// instead of using the Xml attributes on the properties. Those attributes only document the
    /// format that the two methods produce and accept by hand.
    /// </summary>
    [XmlRoot("ActionGroup")]
    [Serializable]
    public class ActionGroup : IntegrationAction,
                               IXmlSerializable, 
                               IEnumerable<IntegrationAction>
    {
        /// <summary>
        /// The name the root group carries. WriteXml leaves it out of the Name attribute, so when
        /// the root is read back its Name is empty.
        /// </summary>
        public const string RootActionGroupCultureInvariantName = "Actions";
        /// <summary>
        /// Element names that WriteXml emits and that ReadXml's switch matches. The Actions tag has
        /// the same text as the root group name.
        /// </summary>
        private const string TagActions = "Actions";
        private const string TagVariables = "Variables";
        private const string TagDescription = "Description";
        private const string TagCredentials = "Credentials";
        private const string TagConditionExpression = "ConditionExpression";

        /// <summary>
        /// Sets up the defaults and the empty Actions list that WriteXml, Add and the indexers rely
        /// on being non-null.
        /// </summary>
        public ActionGroup()
        {
            InitializeProperties_ActionGroup();
        }

        /// <summary>
        /// Sets the same defaults that WriteXml treats as implicit. It replaces Actions with a new
        /// empty list, so calling it on a populated group drops every child without clearing their
        /// Parent links.
        /// </summary>
        public void InitializeProperties_ActionGroup()
        {
            this.RunMethod = ActionGroupRunMethod.Sequential;
            this.LoopIterations = 1;
            this.Actions = new List<IntegrationAction>();
        }

        #region PUBLIC: XML Serialization
        [XmlAttribute]
        [DefaultValue(ActionGroupRunMethod.Sequential)]
        public ActionGroupRunMethod RunMethod { get; set; }

        /// <summary>
        /// The default CheckLoopCondition runs iterations 1 through this value. For example, 3 runs
        /// iterations 1, 2 and 3. OnRun reports zero or a negative value as an error and runs
        /// nothing.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(1)]
        public int LoopIterations { get; set; }

        /// <summary>
        /// Returning null is the value IXmlSerializable expects when no schema is supplied.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return (null);
        }

        /// <summary>
        /// The caller has already opened the group's element. Every attribute, including those from
        /// OnSerializeWriteDerivedXmlAttributes, must be written before the first child element,
        /// because XmlWriter rejects attributes once element content has started.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            if (!string.IsNullOrEmpty(this.Name) && this.Name != RootActionGroupCultureInvariantName)
                writer.WriteAttributeString("Name", this.Name);

            // An empty GUID is not written. ReadXml then assigns a fresh Guid.NewGuid(), so such a
            // group comes back with a new identity on every load.
            if (this.GUID != Guid.Empty)
                writer.WriteAttributeString("ID", this.GUID.ToString());

            writer.WriteAttributeString("RunMethod", this.RunMethod.ToString());

            // Only values above 1 are written. Zero or a negative value is dropped and is read
            // back as the default of 1.
            if (this.LoopIterations > 1)
                writer.WriteAttributeString("LoopIterations", this.LoopIterations.ToString());

            // Attributes that match ReadXml's defaults are omitted: MessagingEnabled true,
            // MinimumMessageLevel Error, RunType Always, the three flags false, and Timeout -1.
            if (!this.MessagingEnabled)
                writer.WriteAttributeString("MessagingEnabled", "false");

            if (this.MinimumMessageLevel != ActionMessageLevel.Error)
                writer.WriteAttributeString("MinimumMessageLevel", this.MinimumMessageLevel.ToString());

            if (this.RunType != ActionRunType.Always)
            {
                // If the enum member has an XmlEnumAttribute with a non-empty Name, that name is
                // written instead of the member name. If the member has no such attribute,
                // indexing [0] throws, and the empty catch keeps the plain member name.
                var runTypeText = this.RunType.ToString();

                try
                {
                    var xmlEnumAttribute = (XmlEnumAttribute)typeof(ActionRunType).GetField(Enum.GetName(typeof(ActionRunType), this.RunType))
                                                                                   .GetCustomAttributes(typeof(XmlEnumAttribute), false)[0];

                    if (!string.IsNullOrEmpty(xmlEnumAttribute.Name))
                        runTypeText = xmlEnumAttribute.Name;
                }
                catch
                {
                }

                writer.WriteAttributeString("RunType", runTypeText);
            }

            if (this.IgnoreErrors)
                writer.WriteAttributeString("IgnoreErrors", "true");

            if (this.ReturnVariablesInResponse)
                writer.WriteAttributeString("ReturnVariablesInResponse", "true");

            if (this.ShowStackTraceOnError)
                writer.WriteAttributeString("ShowStackTraceOnError", "true");

            if (this.Timeout != -1)
                writer.WriteAttributeString("Timeout", this.Timeout.ToString());

            // Hook for derived groups to add their own attributes. It must stay before the
            // Credentials element.
            OnSerializeWriteDerivedXmlAttributes(writer);

            // Credentials are written only when ActionCredentialsExtension.IsValid accepts them,
            // so incomplete credentials are not saved.
            if (ActionCredentialsExtension.IsValid(this.Credentials))
                Serializer.WriteObject(writer, this.Credentials, TagCredentials);

            if (!string.IsNullOrEmpty(this.Description))
                writer.WriteElementString(TagDescription, this.Description);

            // The Actions element is left out when there are no children. Each child is written by
            // Serializer.WriteObject, and ReadXml later treats each child element's name as a type
            // name to resolve.
            if (this.Actions.Count > 0)
            {
                writer.WriteStartElement(TagActions);

                foreach (var action in this.Actions)
                {
                    Serializer.WriteObject(writer, action);
                }

                writer.WriteEndElement();
            }

            // Variables are written only when the dictionary holds at least one entry.
            if (this.Private_VariableDictionary.Dictionary.Count > 0)
                Serializer.WriteObject(writer, this.Private_VariableDictionary, TagVariables);

            // Derived groups write extra child elements here, between Variables and
            // ConditionExpression. On load they come back through ReadMore.
            WriteMore(writer);

            // The condition expression is saved only for the two condition run types. An
            // expression set on a group with any other RunType is not written.
            if (this.RunType == ActionRunType.UseSingleLineCondition || this.RunType == ActionRunType.UseMultiLineCondition)
            {
                if (this.ConditionExpression != null)
                    Serializer.WriteObject(writer, this.ConditionExpression, TagConditionExpression);
            }
        }

        /// <summary>
        /// Reads the attributes first, then walks the child elements until it reaches the end tag
        /// whose name matches the opening element. The reader is left just past that end tag.
        /// Elements that are not recognised go to ReadMore, or are skipped when ReadMore declines
        /// them.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // The opening element's name is captured so the loop below can recognise the matching
            // end tag.
            var elementName = reader.Name;

            reader.MoveToContent();

            this.Name = reader.GetAttribute("Name");

            if (this.Name == null)
                this.Name = string.Empty;

            // A missing or unparsable ID becomes a new random GUID rather than Guid.Empty.
            this.GUID = ReadGuidAttribute(reader, "ID", Guid.NewGuid());

            var runMethod = reader.GetAttribute("RunMethod");

            // Unlike RunType, an unknown RunMethod name is not caught here: Enum.Parse throws and
            // the whole read fails.
            if (string.IsNullOrEmpty(runMethod))
                this.RunMethod = ActionGroupRunMethod.Sequential;
            else
                this.RunMethod = (ActionGroupRunMethod)Enum.Parse(typeof(ActionGroupRunMethod), runMethod);

            // Missing or malformed integers and booleans fall back to the defaults given here,
            // through the helper readers below.
            this.LoopIterations = ReadIntegerAttribute(reader, "LoopIterations", 1);
            this.MessagingEnabled = ReadBooleanAttribute(reader, "MessagingEnabled", true);

            // The texts "UseConditionVariable" and "UseConditionExpression" map to the single-line
            // and multi-line condition types. Any other text is parsed as a member name, and text
            // that does not parse falls back to Always instead of failing.
            var runType = reader.GetAttribute("RunType");

            if (runType == null)
            {
                this.RunType = ActionRunType.Always;
            }
            else if (runType == "UseConditionVariable")
            {
                this.RunType = ActionRunType.UseSingleLineCondition;
            }
            else if (runType == "UseConditionExpression")
            {
                this.RunType = ActionRunType.UseMultiLineCondition;
            }
            else
            {
                try
                {
                    this.RunType = (ActionRunType)Enum.Parse(typeof(ActionRunType), runType);
                }
                catch
                {
                    this.RunType = ActionRunType.Always;
                }
            }

            this.IgnoreErrors = ReadBooleanAttribute(reader, "IgnoreErrors", false);
            this.ReturnVariablesInResponse = ReadBooleanAttribute(reader, "ReturnVariablesInResponse", false);
            this.ShowStackTraceOnError = ReadBooleanAttribute(reader, "ShowStackTraceOnError", false);
            this.Timeout = ReadIntegerAttribute(reader, "Timeout", -1);

            // An unknown level name makes Enum.Parse throw, which aborts the read.
            var minimumMessageLevel = reader.GetAttribute("MinimumMessageLevel");

            if (string.IsNullOrEmpty(minimumMessageLevel))
                this.MinimumMessageLevel = ActionMessageLevel.Error;
            else
                this.MinimumMessageLevel = (ActionMessageLevel)Enum.Parse(typeof(ActionMessageLevel), minimumMessageLevel);

            // Derived attributes are read while the reader still sits on the start element, before
            // it moves into the content.
            OnSerializeReadDerivedXmlAttributes(reader);

            // A self-closing group element has no children: consume it and stop.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            // Step from the start tag to its first child node.
            reader.Read();

            while (!reader.EOF)
            {
                // Nested elements with the same name never reach this test, because each case
                // consumes its whole element. So the first matching end tag found here belongs to
                // this group.
                if (reader.Name == elementName && reader.NodeType == XmlNodeType.EndElement)
                {
                    reader.Read();
                    return;
                }

                // Every case must move the reader past its element; otherwise the loop would see
                // the same node again.
                switch (reader.Name)
                {
                    case TagActions:
                        // Step inside the Actions element. Each pass of the inner loop consumes
                        // exactly one child element.
                        reader.Read();

                        while (!reader.EOF)
                        {
                            // IsStartElement first skips whitespace and comments. Any other node,
                            // normally the Actions end tag, ends the child list: it is consumed
                            // and control returns to the outer switch.
                            if (!reader.IsStartElement())
                            {
                                if (!reader.IsEmptyElement)
                                    reader.ReadEndElement();

                                break;
                            }

                            // The assembly's simple name is used as a namespace prefix. For an
                            // element named Foo in an assembly named A, the lookups are A.Foo,
                            // then A.Actions.Foo, A.Integrations.Foo and A.Triggers.Foo, and
                            // finally Serializer.FindType("Foo").
                            var actionTypeName = reader.Name;
                            var assemblyName = typeof(ActionGroup).Assembly.GetName().Name;
                            var actionType = Type.GetType(assemblyName + "." + actionTypeName);

                            if (actionType == null)
                                actionType = Type.GetType(assemblyName + ".Actions." + actionTypeName);

                            if (actionType == null)
                                actionType = Type.GetType(assemblyName + ".Integrations." + actionTypeName);

                            if (actionType == null)
                                actionType = Type.GetType(assemblyName + ".Triggers." + actionTypeName);

                            if (actionType == null)
                                actionType = Serializer.FindType(actionTypeName);

                            if (actionType != null)
                            {
                                // AddDeserializedAction consumes the child element through
                                // ReadOuterXml, which moves the reader to the next sibling.
                                AddDeserializedAction(actionType, reader);
                            }
                            else
                            {
                                // The element's full XML is put into the message. Reading it also
                                // consumes it, but the throw aborts the whole ReadXml anyway.
                                var actionXml = reader.ReadOuterXml();
                                var message = string.Format(Resources.Msg_ActionTypeNotFound, actionTypeName, actionXml);

                                throw new InvalidOperationException(message);
                            }
                        }
                        break;
                    case TagVariables:
                        this.Private_VariableDictionary = Serializer.ReadObjectRoot<VariableDictionary>(reader, TagVariables);
                        break;
                    case TagDescription:
                        this.Description = reader.ReadElementContentAsString();
                        break;
                    case TagCredentials:
                        this.Credentials = Serializer.ReadObjectRoot<ActionCredentials>(reader, TagCredentials);
                        break;
                    case TagConditionExpression:
                        this.ConditionExpression = Serializer.ReadObjectRoot<ActionConditionExpression>(reader, TagConditionExpression);
                        break;
                    default:
                        // ReadMore returns true only after it has consumed the element. Otherwise
                        // ReadOuterXml skips the element so that the loop keeps moving.
                        if (!ReadMore(reader))
                            reader.ReadOuterXml();
                        break;
                }
            }
        }

        /// <summary>
        /// Default hooks do nothing. Derived groups override them in pairs so that what WriteXml
        /// adds is what ReadXml reads.
        /// </summary>
        protected virtual void OnSerializeReadDerivedXmlAttributes(XmlReader reader)
        {
        }

        protected virtual void OnSerializeWriteDerivedXmlAttributes(XmlWriter writer)
        {
        }

        /// <summary>
        /// Contract for overrides: return true only after advancing the reader past the current
        /// element, and false without touching it.
        /// </summary>
        protected virtual bool ReadMore(XmlReader reader)
        {
            return (false);
        }

        protected virtual void WriteMore(XmlWriter writer)
        {
        }

        /// <summary>
        /// The child type is known only at run time, so the generic
        /// IntegrationAction.FromXML&lt;T&gt;(string) is built with MakeGenericMethod and invoked
        /// through reflection on the element's outer XML. An exception inside FromXML reaches the
        /// caller wrapped in a TargetInvocationException.
        /// </summary>
        private void AddDeserializedAction(Type type, XmlReader reader)
        {
            var normalization = false;
            var whitespaceHandling = WhitespaceHandling.All;
            var textReader = reader as XmlTextReader;

            // For an XmlTextReader, normalization is switched off and all whitespace is kept, so
            // ReadOuterXml returns the child's text unaltered. The finally block restores both
            // settings even when FromXML throws.
            if (textReader != null)
            {
                normalization = textReader.Normalization;
                whitespaceHandling = textReader.WhitespaceHandling;
                textReader.Normalization = false;
                textReader.WhitespaceHandling = WhitespaceHandling.All;
            }

            try
            {
                var actionXml = reader.ReadOuterXml();
                MethodInfo fromXmlMethod = typeof(IntegrationAction).GetMethod("FromXML");
                MethodInfo typedFromXmlMethod = fromXmlMethod.MakeGenericMethod(new Type[] { type });
                var parameters = new object[] { actionXml };
                var result = typedFromXmlMethod.Invoke(null, parameters);
                var action = result as IntegrationAction;

                // A null result, or one that is not an IntegrationAction, is dropped without
                // error. Otherwise Add sets the child's parent links and log fields.
                if (action != null)
                    this.Add(action);
            }
            finally
            {
                if (textReader != null)
                {
                    textReader.Normalization = normalization;
                    textReader.WhitespaceHandling = whitespaceHandling;
                }
            }
        }

        /// <summary>
        /// Protected so derived groups can use it in OnSerializeReadDerivedXmlAttributes. A missing
        /// attribute, or one that bool.Parse rejects such as "yes", yields defaultValue.
        /// </summary>
        protected bool ReadBooleanAttribute(XmlReader reader, string name, bool defaultValue)
        {
            var value = defaultValue;
            var attribute = reader.GetAttribute(name);

            if (attribute != null)
            {
                try
                {
                    value = bool.Parse(attribute);
                }
                catch
                {
                    value = defaultValue;
                }
            }

            return (value);
        }

        /// <summary>
        /// Any parse failure yields defaultValue. For example, "99999999999" overflows int, the
        /// OverflowException is caught, and defaultValue comes back.
        /// </summary>
        private int ReadIntegerAttribute(XmlReader reader, string name, int defaultValue)
        {
            var value = defaultValue;
            var attribute = reader.GetAttribute(name);

            if (attribute != null)
            {
                try
                {
                    value = int.Parse(attribute);
                }
                catch
                {
                    value = defaultValue;
                }
            }

            return (value);
        }

        /// <summary>
        /// A missing or unparsable GUID yields defaultValue. ReadXml passes a fresh Guid.NewGuid()
        /// as that default.
        /// </summary>
        private Guid ReadGuidAttribute(XmlReader reader, string name, Guid defaultValue)
        {
            var value = defaultValue;
            var attribute = reader.GetAttribute(name);

            if (attribute != null)
            {
                try
                {
                    value = Guid.Parse(attribute);
                }
                catch
                {
                    value = defaultValue;
                }
            }

            return (value);
        }
        #endregion

        #region PUBLIC: Properties
        /// <summary>
        /// List order is run order for sequential groups. GetChildRunActionList also uses each
        /// child's index here to resume at a goto target.
        /// </summary>
        [XmlArray(TagActions)]
        public List<IntegrationAction> Actions { get; set; }

        [XmlIgnore]
        public IntegrationAction this[int index]
        {
            // Plain list indexing, so an index outside 0 to Count-1 throws
            // ArgumentOutOfRangeException.
            get { return this.Actions[index]; }
        }

        [XmlIgnore]
        public IntegrationAction this[string actionName]
        {
            // Returns the first direct child whose Name matches exactly and case-sensitively.
            // Nested groups are not searched, and null means no match.
            get
            {
                foreach (var action in this.Actions)
                {
                    if (action.Name == actionName)
                        return (action);
                }

                return (null);
            }
        }

        [XmlIgnore]
        public int Count
        {
            get { return this.Actions.Count; }
        }

        [XmlIgnore]
        public override ActionResponse Response
        {
            // Recomputed on each read from Result, or from the current status when no run result
            // exists yet.
            get => (GetResponse(null));
        }

        [System.Xml.Serialization.XmlIgnore]
        public object IntegrationLogFields
        {
            // Exposes the same dictionary as IntegrationLogFieldsDictionary, typed as object.
            get { return (_integrationlogFieldsDictionary); }
        }

        [System.Xml.Serialization.XmlIgnore]
        public DynamicConcurrentDictionary IntegrationLogFieldsDictionary
        {
            get => (_integrationlogFieldsDictionary);
            // Replacing the dictionary does not touch children already added. Add copies only from
            // whichever dictionary is current at the time of the call.
            set => _integrationlogFieldsDictionary = value;
        }

        [XmlIgnore]
        public bool Enabled
        {
            // Only RunType Never counts as disabled. Setting Enabled to true forces Always, so a
            // group with a condition run type loses it; setting false forces Never.
            get { return(this.RunType != ActionRunType.Never); }
            set { this.RunType = (value == true) ? ActionRunType.Always : ActionRunType.Never; }
        }

        [XmlIgnore]
        public bool RunSuccessfully
        {
            get
            {
                // An empty group counts as successful unless it was canceled. A non-empty group
                // counts only when Status is RanToCompletion.
                return ((this.Count == 0 && this.Status != IntegrationActionStatus.Canceled) ||
                        (this.Status == IntegrationActionStatus.RanToCompletion));
            }
        }
        #endregion
        #region P.R.I.V.A.T.E   P.R.O.P.E.R.T.I.E.S

        /// <summary>
        /// Held by Validate so that concurrent validations of the same group instance run one at a
        /// time.
        /// </summary>
        private object _validateLockObject = new object();
        /// <summary>
        /// Add casts each value to Func&lt;string&gt;, so only entries of that type reach children
        /// with a value.
        /// </summary>
        private DynamicConcurrentDictionary _integrationlogFieldsDictionary  = new VariableDictionary();
        #endregion
        #region PUBLIC: Methods

        public void Add(IntegrationAction action)
        {
            // -1 lies outside the insert range, so this overload always appends.
            var actionPosition = -1;

            this.Add(action, actionPosition);
        }

        /// <summary>
        /// Links the child to this group, pushes the group's log fields down to it, and inserts it.
        /// Example: with 3 children, position 3 inserts at the end, while 5 or -1 fall through to
        /// Add. Both end up last.
        /// </summary>
        public void Add(IntegrationAction action,
                        int position)
        {
            if (action == null)
                throw (new ArgumentNullException(nameof(action)));

            action.ParentGUID = this.GUID;
            action.Parent = this;

            // carry through the IntegrationLogFields from the group
            foreach (var item in IntegrationLogFieldsDictionary.Dictionary)
            {
                // The as cast gives null for any value that is not a Func<string>, so the child
                // receives the field with a null value.
                action.SetLogField(item.Key, item.Value as Func<String>);
            }

            // The flag is only ever pushed as true. A child that already has it set keeps it even
            // when the group's flag is false.
            if (this.ReturnVariablesInResponse)
            {
                action.ReturnVariablesInResponse = this.ReturnVariablesInResponse;
            }

            if (position >= 0 && position <= Actions.Count)
                this.Actions.Insert(position, action);
            else
                this.Actions.Add(action);
        }
        
        public void Remove(IntegrationAction action)
        {
            // Null, or an action that is not a direct child, is ignored. Only a real removal
            // clears the child's Parent and ParentGUID.
            if (action == null || !Actions.Contains(action))
                return;

            Actions.Remove(action);
            action.Parent = null;
            action.ParentGUID = Guid.Empty;
        }

        public bool Replace(IntegrationAction newAction)
        {
            var actionReplaced = false;
            
            // Matches a direct child by GUID, not by reference, and overwrites that slot in place.
            // It returns false when no direct child has the GUID.
            var oldActionIndex = Actions.FindIndex(action => action.GUID == newAction.GUID);

            if (oldActionIndex >= 0)
            {
            Actions[oldActionIndex] = newAction;
                actionReplaced = true;
            }

            return (actionReplaced);
        }

        public virtual bool CanAcceptNewChild(IntegrationAction newChildAction)
        {
            // The base rule accepts any non-null child. Derived groups can narrow it.
            return (newChildAction != null);
        }

        /// <summary>
        /// Searches depth-first through the children in list order and returns the first match.
        /// Only when no child subtree matches does it fall back to the base lookup.
        /// </summary>
        public override IntegrationAction Find(Guid actionGUID)
        {
            foreach (var action in this.Actions)
            {
                var foundAction = action.Find(actionGUID);

                if (foundAction != null)
                    return foundAction;
            }

            return (base.Find(actionGUID));
        }

        /// <summary>
        /// Stores the field in both dictionaries: LogFieldsDictionary for this group, and
        /// IntegrationLogFieldsDictionary so that children added later inherit it through Add. It
        /// then pushes the field to each current child; nested groups repeat this for their own
        /// children.
        /// </summary>
        public override void SetLogField(string fieldName, Func<string> value)
        {
            LogFieldsDictionary[fieldName] = value;
            IntegrationLogFieldsDictionary[fieldName] = value;

            //add to the current actions
            foreach (var a in this)
            { 
            a.SetLogField(fieldName, value);
        }
        }
        #endregion
        #pragma warning disable 162

        public void Clear()
        {
            // Unlike Remove, this leaves each former child's Parent and ParentGUID as they were.
            this.Actions.Clear();
        }
        #region Run
        #region Task interface
        public override void Run(bool validate = true)
        {
            base.Run(validate);
        }

        public override void Run(ActionContext actionContext, bool validate = true)
        {
            // Uses a fresh ActionGroupResponse and always attaches to the parent task, so
            // cancellation of the group reaches its children.
            Run(new ActionGroupResponse(), actionContext, validate, TaskCreationOptions.AttachedToParent);
        }

        internal override void Run(CancellationToken cancelToken, ActionContext actionContext, bool validate = true, TaskCreationOptions taskCreationOptions = TaskCreationOptions.AttachedToParent)
        {
            // Whatever Response the caller put on the context is replaced by a new group response
            // filled from this group's current state.
            actionContext.Response = UpdateActionContextResponse(this, Variables, new ActionGroupResponse());
            base.Run(cancelToken, actionContext, validate, taskCreationOptions);
        }

        public void Run(IActionResponse response,
                        bool validate = true)
        {
            // A cancellation left over from an earlier run is cleared on this group and every
            // descendant, so the group can run again.
            if (this.CancelToken.IsCancellationRequested)
                this.ResetCancel();

            var actionContext = new ActionContext()
            {
                Response = UpdateActionContextResponse(this, Variables, response)
            };

            // Note: we have to execute this ActionGroup (calling base.Run) with AttachedToParent option. If ActionGroup task creation option is DetachedFromParent, than the Action inside the group would be detached from the groups CancellationToken (LinkedToken from the parent).
            // An example can be a NamedAction which is detached from the group, so the cancellation request of the group could not stop the process.

            base.Run(this.CancelToken,
                     actionContext,
                     validate,
                     TaskCreationOptions.AttachedToParent);
        }

        public void Run(IActionResponse response,
                        ActionContext groupActionContext,
                        bool validate = true,
                        TaskCreationOptions taskCreationOptions = TaskCreationOptions.AttachedToParent)
        {
            // A null context is replaced by a new one. A given context has only its Response
            // overwritten; its variables and other state are kept.
            if (groupActionContext == null)
                groupActionContext = new ActionContext();

            groupActionContext.Response = UpdateActionContextResponse(this, Variables, response);
            
            // Note: we have to execute this ActionGroup (calling base.Run) with AttachedToParent option. If ActionGroup task creation option is DetachedFromParent, than 
            // the Action inside the group would be detached from the groups CancellationToken (LinkedToken from the parent). 
            // An example can be a NamedAction which is detached from the group, so the cancellation request of the group could not stop the process.

            base.Run(this.CancelToken,
                     groupActionContext,
                     validate,
                     taskCreationOptions);
        }
        #endregion
        #region RunSynchronously interface
        public override void RunSynchronously(bool validate = true)
        {
            // Same order as the asynchronous Run(response): clear a pending cancel, build a fresh
            // context with a group response, then run on the calling thread.
            if (this.CancelToken.IsCancellationRequested)
                this.ResetCancel();

            var actionContext = new ActionContext()
                                 {
                                     Response = new ActionGroupResponse()
                                 };

            actionContext.Response = UpdateActionContextResponse(this, Variables, actionContext.Response);

            RunSynchronously(this.CancelToken,
                             actionContext,
                             validate);
        }

        /// <summary>
        /// Runs the synchronously.
        /// </summary>
        /// <param name="actionContext">The action context.</param>
        internal void RunSynchronously(ActionContext actionContext,
                                       bool validate = true)
        {
            // Keeps the caller's context, but the override it calls still replaces that context's
            // Response with a new group response.
            if (this.CancelToken.IsCancellationRequested)
                this.ResetCancel();

            RunSynchronously(this.CancelToken,
                             actionContext,
                             validate);
        }

        internal override void RunSynchronously(CancellationToken cancelToken,
                                         ActionContext actionContext,
                                         bool validate = true)
        {
            // Any Response already on the context is discarded, so a synchronous run always
            // reports into a fresh ActionGroupResponse.
            actionContext.Response = new ActionGroupResponse();
            actionContext.Response = UpdateActionContextResponse(this, Variables, actionContext.Response);

            base.RunSynchronously(cancelToken, actionContext, validate);
        }
        #endregion

        /// <summary>
        /// Runs the action from the given action state without validation.
        /// </summary>
        /// <param name="actionState">The action state. This is the test parameter.</param>
        public override void Playback(IntegrationActionState actionState)
        {
            // The context is rebuilt from the saved state and validation is skipped. Unlike
            // Run(response), no pending cancel is cleared first.
            var actionContext = ActionContext.FromActionState(actionState);

            var validate = false;
            this.Run(new ActionGroupResponse(),
                     actionContext,
                     validate,
                     TaskCreationOptions.AttachedToParent);
        }
/// <summary>
/// Runs the action synchronously from the given action state without validation.
/// </summary>
/// <param name="actionState">State of the action.</param>
        public override void PlaybackSynchronously(IntegrationActionState actionState)
        {
            var actionContext = ActionContext.FromActionState(actionState);

            // Runs on the calling thread with this group's CancelToken. As in Playback, a pending
            // cancellation is not reset here.
            var validate = false;
            this.RunSynchronously(this.CancelToken,
                                  actionContext,
                                  validate);
        }

        /// <summary>
        /// Collects the output variables of every enabled descendant, recursing into nested groups,
        /// and merges them into one list with IntegrationAction.UnionVariableList. A disabled group
        /// returns an empty list, and its children are not visited.
        /// </summary>
        public List<VariableInfo> GetAllActionsOutputVariableInfoList()
        {
            // collect the whole list of variables in this hierarchy
            List<VariableInfo> outputVariableInfo = new List<VariableInfo>();

            if (this.Enabled)
            {
                foreach (var action in Actions)
                {
                    if (action.Enabled)
                    {
                        if (action is ActionGroup)
                        {
                            IntegrationAction.UnionVariableList((action as ActionGroup).GetAllActionsOutputVariableInfoList(), outputVariableInfo);
                        }
                        else
                        {
                            IntegrationAction.UnionVariableList(action.GetOutputVariableInfoList(false), outputVariableInfo);
                        }
                    }
                }
            }
            return (outputVariableInfo);
        }

        /// <summary>
        /// Runs the children for each loop iteration. Inside an iteration, a do-while repeats the
        /// child run while a goto targets a sibling in this group. Break, Continue and gotos to
        /// outer targets are settled after each iteration. actionCopy supplies the settings, while
        /// this.Actions supplies the children that are actually run.
        /// </summary>
        protected override ActionContext OnRun(ActionContext actionGroupContext, IntegrationAction actionCopy)
        {
            ActionGroupResponse response;
            var actionGroupCopy = actionCopy as ActionGroup;

            if (actionGroupCopy == null)
            {
                this.WriteMessage(actionGroupContext, ActionMessageLevel.Error, Resources.Msg_ActionGroupCriticalError);
                return actionGroupContext;
            }

            // Only an empty root group is an error. An empty nested group still loops its
            // iterations without running anything.
            if (actionGroupCopy.Count == 0 && IsRootActionGroup)
            {
                this.WriteMessage(actionGroupContext, ActionMessageLevel.Error, Resources.Msg_ActionListEmpty);
                return actionGroupContext;
            }

            if (actionGroupCopy.LoopIterations <= 0)
            {
                this.WriteMessage(actionGroupContext, ActionMessageLevel.Error, Resources.Msg_ActionGroupIterationLoopError, actionGroupCopy.LoopIterations);
                return actionGroupContext;
            }

            // The context's response is reused when it is already a group response, so
            // LoopIterationsCompleted lands on the response the caller sees.
            response = (actionGroupContext.Response as ActionGroupResponse);

            if (response == null)
                response = new ActionGroupResponse();

            try
            {
                // The message level depends on whether AttachCredentials reports that it attached
                // credentials: Info when it did, Trace when it did not. The finally block detaches
                // them on every exit path.
                if (AttachCredentials(false))
                    WriteMessage(actionGroupContext, ActionMessageLevel.Info, Resources.Msg_ActionGroupRunUsingAccount, WindowsIdentity.GetCurrent().Name);
                else
                    WriteMessage(actionGroupContext, ActionMessageLevel.Trace, Resources.Msg_ActionRunUsingAccount, WindowsIdentity.GetCurrent().Name);

                // The copy's CheckLoopCondition decides each iteration. With the default rule and
                // LoopIterations 2, iterations 1 and 2 run, and the test fails at 3.
                for (var iterationRun = 1; actionGroupCopy.CheckLoopCondition(iterationRun, actionGroupContext); iterationRun++)
                {
                        // The iteration number is set on the shared context before the cancel
                        // check, so children can read which pass they are in.
                        actionGroupContext.Variables.LoopIteration = iterationRun;
                        ThrowIfCanceled();

                    if (actionGroupCopy.Count > 0)
                    {
                        // The do-while repeats while the pending goto target is a direct child of
                        // this group. So a goto to a sibling restarts the child run from that
                        // sibling within the same iteration.
                        do
                        {
                            // Taken before the run list is built: -1 means no goto is pending, or
                            // the target lives outside this group.
                            var actionGroupContextNextActionIndex = this.Actions.IndexOf(actionGroupContext.NextAction);

                            var actionRunList = GetChildRunActionList(actionGroupContext, actionGroupCopy);

                            // Each child gets its own clone of the group context, so parallel
                            // tasks do not write into one shared context.
                            var taskList = CreateTplTasks(actionRunList,
                                                          CancelToken,
                                                          actionGroupContext);

                            if (taskList == null || taskList.Count == 0)
                                break;

                            // XNOR: (Is in the actionGroup.Actions) equivalent (Object that contains the NextAction list)
                            // NOTE: Object that contains the NextAction list property is the ActionGroupContext (PARENT).
                            if (actionGroupContextNextActionIndex != -1)
                                ((ActionContext)taskList[0].AsyncState).MoveNextActionListFrom(actionGroupContext);

                        switch (actionGroupCopy.RunMethod)
                        {
                            // All tasks start at once. WaitAll throws OperationCanceledException
                            // when CancelToken fires, and throws AggregateException when any task
                            // faulted or was canceled.
                            case ActionGroupRunMethod.Parallel:

                                // Kicking of the Children in this group to run simultaneously 
                                foreach (var item in taskList)
                                {
                                        // task cancelling is handled in child task
                                        item.Start();
                                }

                                System.Threading.Tasks.Task.WaitAll(taskList.ToArray(), CancelToken);

                                {
                                    // Each component should have received a copy of the ActionGroupContext
                                    // (either at the beginning of the LoopIteration or after a taskList Sequential Run)
                                    // Each Action run in it's own thread in the TPL, and needs to keep the instance of the ActionGroupContext the same. Unfortunetly we cant copy
                                    // ActionGroup ActionGroupContext (a reference copy), but each taskList item received a clone of the ActionGroupContext.
                                    // The thread can change the values of the ActionGroupContexts property, so we need to merge them.

                                    // The clone of the original action group context needed to merge the taskList ActionGroupRunContexts
                                    var cloneActionGroupContext = actionGroupContext.Clone();

                                    // Only completed tasks are merged, each into the group
                                    // context, with the clone taken before any merge passed as the
                                    // second argument. Faulted tasks have already surfaced through
                                    // WaitAll.
                                    foreach (var action in taskList)
                                    {
                                        // We need to be sure the action is run to completion.
                                        if (action.Status == TaskStatus.RanToCompletion)
                                        {
                                            // Result does not block here because the status is
                                            // already RanToCompletion.
                                            var taskActionGroupContext = action.Result;

                                            actionGroupContext.MergeFrom(taskActionGroupContext, cloneActionGroupContext);

                                            var actionGroupNextAction = taskActionGroupContext.NextAction;

                                            // NOTE: Only 1 action child can request for goto because this is a Parallel Run.
                                            // If Goto called it is because the child action called it and we need to transfer NextAction from the last (unique) action to the 
                                            // Parent ActionGroupContext. We call are moving the child ActionGroupRunContext NextAction and NextActionList to the parent ActionGroup.
                                            if (actionGroupNextAction != Seagull.Integrations.Actions.GotoAction.Break &&
                                                actionGroupNextAction != Seagull.Integrations.Actions.GotoAction.Continue &&
                                                actionGroupNextAction != null)
                                            {
                                                // Checking if both child actions are calling the same action as destination (they can be null or the same).
                                                if (actionGroupContext.NextAction != null && 
                                                    !actionGroupContext.NextActionList.SequenceEqual(taskActionGroupContext.NextActionList))
                                                {
                                                    // Two parallel children asking for gotos with
                                                    // different target lists cannot both be honoured, so
                                                    // the run stops. The message names both source
                                                    // GotoActions, or uses empty text where a source is
                                                    // missing.
                                                    throw new Seagull.Framework.Exceptions.ActionException(Resources.Msg_ActionGroup_TwoGotoActionRunInParallelDifferentTarget,
                                                                                                           new object[] { actionGroupContext.SourceGotoAction != null ? actionGroupContext.SourceGotoAction.DisplayName : string.Empty, 
                                                                                                                          taskActionGroupContext.SourceGotoAction != null ? taskActionGroupContext.SourceGotoAction.DisplayName : string.Empty});
                                                }

                                                actionGroupContext.MoveNextActionListFrom(taskActionGroupContext);
                                            }
                                        }
                                    }
                                }

                                break;
                            // Tasks run one by one on the calling thread. Each first receives the
                            // group context's current state through MergeFrom, so it sees the
                            // changes made by earlier siblings.
                            case ActionGroupRunMethod.Sequential:

                                foreach (Task<ActionContext> taskItem in taskList)
                                {
                                    if (taskItem.AsyncState != null)
                                    {
                                        var taskActionGroupContext = taskItem.AsyncState as ActionContext;

                                        if (taskActionGroupContext != null)
                                            taskActionGroupContext.MergeFrom(actionGroupContext);
                                    }

                                    ThrowIfCanceled();
                                    // Task.RunSynchronously runs the task inline. Wait then
                                    // rethrows a fault as an AggregateException, which stops the
                                    // remaining siblings.
                                    taskItem.RunSynchronously();

                                    if (taskItem.Status == TaskStatus.Canceled)
                                        ThrowIfCanceled();

                                    // this wait blocks otherwise the taskitem runsynchronously does not block.
                                    taskItem.Wait();

                                    // If action succeeds, update the actionGroupContext with the values of the last action executed
                                    // Otherwise the actionGroupContext values gets lost (they don't point to the same variableBag)
                                    if (taskItem.Status == TaskStatus.RanToCompletion)
                                    {
                                        var runResult = taskItem.Result;

                                        // The group context takes in the finished child's changes,
                                        // so the next sibling starts from them.
                                        actionGroupContext.MergeFrom(taskItem.Result);

                                        var taskActionGroupNextAction = runResult.NextAction;

                                        // If a goto was requested, move the next action list to the group context and stop this run
                                        if (taskActionGroupNextAction != null)
                                        {
                                            actionGroupContext.MoveNextActionListFrom(runResult);
                                            // A goto from a child stops the remaining siblings in
                                            // this pass. The do-while then checks whether the
                                            // target lies in this group.
                                            break;
                                        }
                                    }
                                }

                                break;
                            default:
                                // An unrecognised run method runs no children and is reported only
                                // at Trace level.
                                WriteMessage(actionGroupContext, ActionMessageLevel.Trace, "Unknown RunMethod {0} used in ActionGroup.", RunMethod.ToString());
                                break;
                        }
                    }
                while (this.Actions.Contains(actionGroupContext.NextAction));
                    }

                    // Recorded after every iteration, so after a Break it holds the iteration in
                    // which the Break happened.
                    response.LoopIterationsCompleted = iterationRun;

                    // 2 Behaviours : when it is a Parallel Run, the GotoAction will never be called inside the children actions (but we need to handle it to quit the loop).
                    // The Goto action is called in the actions over the same level ANd in the parent GroupAction.

                    if (actionGroupContext.NextAction != null)
                    {
                        // Break removes its marker and leaves the iteration loop. Continue removes
                        // its marker and goes on to the next iteration. Any other target outside
                        // this group leaves the loop so that an enclosing group can handle it.
                        if (actionGroupContext.NextAction == Seagull.Integrations.Actions.GotoAction.Break)
                        {
                            actionGroupContext.NextActionList.Dequeue();
                            break;
                        }
                        else if (actionGroupContext.NextAction == Seagull.Integrations.Actions.GotoAction.Continue)
                        {
                            // In a Continue action, there is no behaviour except dequeue the action and let the loop and the method ended.
                            // The check is made when should not happen a goto to another place (NextAction will not be null after the dequeue)
                            actionGroupContext.NextActionList.Dequeue();
                        }
                        // if the actionGroupContext.NextAction is not in the action group, it is in a parent actionGroup - let it fly
                        else if (!this.Actions.Contains(actionGroupContext.NextAction))
                            break;
                    }
                }
            }
            catch (AggregateException aggregateEx)
            {
                // A StopActionException with an empty message, inside a group with no parent or
                // whose parent is an Integration, ends the run quietly and returns the context.
                // Every other AggregateException is rethrown unchanged.
                var stopActionException = StopActionException.GetStopActionException(aggregateEx);

                if (stopActionException != null)
                {
                    if (string.IsNullOrEmpty(stopActionException.Message))
                    { 
                        // First check if the ActionGroup is an Integration
                        if (this.Parent == null || this.Parent is Integration)
                        {
                            // NOTE: this is the tricky part of the StopActionException (this case represents a StopIntegration). If the exception has an empty message, the StopIntegration ocured, so we don't need an error message
                            return actionGroupContext;
                        }
                    }
                }

                throw;
            }
            finally
            {
                DetachCredentials(false);
            }

            return actionGroupContext;
        }

        /// <summary>
        /// With no goto target in this group, every child runs. With a target, Parallel runs only
        /// the target, and Sequential runs from the target to the end. For example, 5 children with
        /// a goto to index 2 run children 2, 3 and 4. A SelectCaseAction runs only its target.
        /// </summary>
        protected virtual IEnumerable<IntegrationAction> GetChildRunActionList(ActionContext actionGroupContext, ActionGroup actionCopy)
        {
            var currentChildActionIndex = this.Actions.IndexOf(actionGroupContext.NextAction);

            if (currentChildActionIndex < 0)
                return (this.Actions);

            switch (actionCopy.RunMethod)
            {
                case ActionGroupRunMethod.Parallel:
                    return (this.Actions.GetRange(currentChildActionIndex, 1));
                case ActionGroupRunMethod.Sequential:
                default:
                    // This is an exception to specify that the Select Case statements (children of a group) will execute only a case is successfully executed
                    // If there are two valid case in the SelectCase group, the last one will run.
                    if (this is SelectCaseAction)
                        return (this.Actions.GetRange(currentChildActionIndex, 1));
                    else
                        return (this.Actions.GetRange(currentChildActionIndex, this.Actions.Count - currentChildActionIndex));
            }
        }

        protected virtual bool CheckLoopCondition(int iterationRun,
                                                  ActionContext actionContext)
        {
            // Default rule: a fixed count from LoopIterations. Derived groups override it for
            // other loop conditions.
            return (iterationRun <= this.LoopIterations);
        }

        #region Event Actions

        #region Run: OnException
        protected override void OnRunException(Exception exception,
                                               ActionContext actionContext)
        {
            // Nothing is logged when the failure follows a cancellation request.
            // AggregateException is not logged here either.
            if (this.CancelToken.IsCancellationRequested)
                return;

            if (!(exception is AggregateException))
                LogExceptions(actionContext, exception);
        }
        #endregion

        /// <summary>
        /// Overridden to do nothing when the group is canceled; RunAction still rethrows the
        /// cancellation.
        /// </summary>
        protected override void OnRunCanceled(ActionContext actionContext)
        {
        }

        #endregion
        #region AbortAction

        protected internal override void ResetCancel()
        {
            // Resets this group first, then each direct child, and nested groups recurse through
            // their own override.
            base.ResetCancel();

            foreach (var action in this.Actions)
            {
                action.ResetCancel();
            }
        }
        #endregion

        #region ResetLastErrorMessage

        public override void ResetLastErrorMessage()
        {
            // Clears the children's messages first, nested groups included, and then this group's
            // own.
            foreach (var action in this.Actions)
            {
                action.ResetLastErrorMessage();
            }

            base.ResetLastErrorMessage();
        }
        #endregion
        #region Validate

        /// <summary>
        /// Validates the group.
        /// </summary>
        protected internal override void Validate()
        {
            // A disabled group skips validation entirely. Its children are not checked, and
            // ValidationPassed and IsValidationPassedFlagSet keep their old values.
            if (!this.Enabled)
                return;

            IntegrationAction actionThatFailed;
            bool lockTaken = false;

            try
            {
                // The lockTaken pattern makes sure Monitor.Exit runs only when Enter actually
                // acquired the lock.
                System.Threading.Monitor.Enter(_validateLockObject, ref lockTaken);

                ValidationPassed = false;
                // Tracks which element was being validated: the group itself during OnValidate,
                // then each child in turn. The catch block can then name the one that failed.
                actionThatFailed = this;

                try
                {
                    // this is the start of an element's validation
                    AttachCredentials(false);
                    OnValidate();

                    // validate the children
                    foreach (var action in this.Actions)
                    {
                        // mark the action in case we fail
                        actionThatFailed = action;
                        // The first child that throws stops the remaining children from being
                        // validated.
                        action.Validate();
                    }


                    // no failure
                    actionThatFailed = null;
                    ValidationPassed = true;
                }
                catch (Exception ex)
                {
                    // Only the group's own failure is logged here. A failing child is not logged
                    // by this group.
                    if (actionThatFailed == this)
                        LogExceptions(null, ex);

                    // Directly under an Integration, the failure is wrapped with the failing
                    // element's DisplayName and LastErrorMessage. Deeper down, an
                    // InvalidIntegrationActionException passes through unchanged so the top group
                    // can wrap it, and other exceptions are wrapped with their message only.
                    if (Parent is Integration)
                    {
                        // wrap it up and rethrow
                        throw new InvalidIntegrationActionException(Resources.Msg_ValidationFailed, actionThatFailed.DisplayName, actionThatFailed.LastErrorMessage);
                    }
                    else
                    {
                        if (ex is InvalidIntegrationActionException)
                            throw;
                        else
                            throw new InvalidIntegrationActionException(ex.Message);
                    }
                }
                finally
                {
                    // Credentials are detached and the flag is set whether validation passed or
                    // failed.
                    DetachCredentials(false);
                    IsValidationPassedFlagSet = true;
                }
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(_validateLockObject);
            }
        }
        #endregion
        #region PerformanceCounters
        protected internal override void CreatePerformanceCounters(string parentPath, StringBuilder log = null)
        { 
            if (log != null)
                log.Append("------ ActionGroup Begin: Name = " + this.Name + "\n");

            // Children are registered under this group's path. With parentPath "/p" and GUID g,
            // they get "/p/g", while the group itself registers under "/p".
            var parentPathThis = parentPath + "/" + this.GUID.ToString();

            foreach (var action in this)
            {
                action.CreatePerformanceCounters(parentPathThis, log);
            }

            base.CreatePerformanceCounters(parentPath, log);

            // When a log is given, this group's begin and end markers bracket the entries its
            // children append.
            if (log != null)
                log.Append("------ ActionGroup End: Name = " + this.Name + "\n");
        }

        protected internal override List<string> GetPerformanceCounterNames()
        {
            return base.GetPerformanceCounterNames();
        }

        protected internal override void RemovePerformanceCounters()
        {
            // Clears each direct child's PerformanceCounters collection itself, rather than
            // calling the child's RemovePerformanceCounters.
            foreach (var action in this)
            {
                action.PerformanceCounters.Clear();
            }
        }

        public override void ResetPerformanceCounters()
        {
            // Children are reset first, recursively through nested groups, and then the group's
            // own counters.
            foreach (var action in this)
            {
                action.ResetPerformanceCounters();
            }

            base.ResetPerformanceCounters();
        }
        #endregion
        #region Clone
        /// <summary>
        /// Accepts either another group or an Integration, whose Actions group is used. Children
        /// are paired by index, so this group must have at least as many children as the source.
        /// With 3 source children, indexes 0 to 2 must exist here, or the indexer throws.
        /// </summary>
        internal override void OnClonePrivateFields(IntegrationAction sourceAction)
        {
            ActionGroup sourceActionGroup = null;

            if (sourceAction is ActionGroup)
                sourceActionGroup = sourceAction as ActionGroup;

            if (sourceAction is Integration)
                sourceActionGroup = (sourceAction as Integration).Actions;

            // The base method receives null when the source is neither an ActionGroup nor an
            // Integration, and the child loop is then skipped.
            base.OnClonePrivateFields(sourceActionGroup);

            if (sourceActionGroup != null)
            { 
                for (int actionIndex = 0; actionIndex < sourceActionGroup.Count; actionIndex++)
                { 
                    this[actionIndex].OnClonePrivateFields(sourceActionGroup[actionIndex]);
                }
            }
        }
        #endregion

        #region Protected

        #region GetResponse
        public ActionResponse GetResponse(IActionResponse response)
        {
            // Once a run has produced a Result, its response is returned and the argument is
            // ignored. Before that, a response is built from the argument, with a new group
            // response when it is not an ActionResponse, and the current Status is stamped on it.
            var actionContext = Result;

            if (actionContext == null)
            {
                if (!(response is ActionResponse actionResponse))
                {
                    actionResponse = UpdateActionContextResponse(this,
                                                                 Variables,
                                                                 response) as ActionResponse;
                }

                actionResponse.ActionStatus = Status;
                return (actionResponse);
            }

            return ((actionContext.Response as ActionResponse));
        }
        #endregion

        protected internal override ActionContext RunAction(ActionContext actionContext, IntegrationAction actionCopy)
        {
            // Check the ActionRunType attribute
            try
            {
                // With no goto pending, the run condition decides whether the group runs at all. A
                // group reached through a goto skips the condition and instead drops the front
                // entry of NextActionList.
                if (actionContext.NextAction == null)
                {
            if (!OnRunCheckCondition(actionContext))
                return actionContext;
                }
                else
                {
                    // In Run parallel we dont dequeue the action here, but we have to dequeue for Run sequential
                    actionContext.NextActionList.Dequeue();
                }

                actionContext = OnRun(actionContext, actionCopy);

                // Special case for the  "root" group.
                // This is because the NextAction in the group is actually the NextAction in the child action where the goto was called.
                // IsRootActionGroup will be false in the child action group where the goto was called so, the Group that call the GotoAction will honor the NextAction and ignore the NextAction list (so it will not get the upper level anymore).
                // IsRootActionGroup will only be true in the parent action of the child action group where the goto was called, this is because the NextAction getter will fill the NextActionList with the current ActionGroup.Actions, forcing it to be not null any more and don't filling the NextActionList again.
                while (IsRootActionGroup && actionContext.NextAction != null)
                {
                    // NextAction != null means the GotoAction was called.
                    actionContext.NextActionList.Clear();

                    // Actions will lock this token (ExclusiveLock = true), so the next loop can start again (Cancel) we have to release them
                    // this token are released at the end of a GroupAction execution
                    // It is only called in the "root" ActionGroup (IsRootActionGroup == true)
                    actionContext.ReleaseAllTokens();

                    // Each rerun of OnRun begins again from the first iteration allowed by
                    // CheckLoopCondition, after the tokens held by the previous pass have been
                    // released.
                    actionContext = OnRun(actionContext, actionCopy);
                }

                // Reached only when the run ends normally. Cancellation and errors go to the catch
                // blocks and are rethrown.
                OnRunEnded(actionContext);

                return (actionContext);
            }
            catch (OperationCanceledException)
            {
                OnRunCanceled(actionContext);
                throw;
            }
            catch (Exception ex)
            {
                OnRunException(ex, actionContext);
                throw;
            }
            finally
            {
                // In every outcome the response is refreshed from the copy. A group with no parent
                // also disposes the context's connections, and all tokens are released.
                actionContext.Response = UpdateActionContextResponse(actionCopy, actionContext.Variables, actionContext.Response);

                if (this.Parent == null)
                    actionContext.Connections.Dispose();

                actionContext.ReleaseAllTokens();
            }
        }

        protected internal override IActionResponse UpdateActionContextResponse(IntegrationAction action, VariableDictionary variables, IActionResponse response)
        {
            // Whatever response comes in, the result is an ActionGroupResponse. A response of any
            // other type is replaced rather than converted.
            if (!(response is ActionGroupResponse actionGroupResponse))
                actionGroupResponse = new ActionGroupResponse();

            actionGroupResponse = base.UpdateActionContextResponse(action, variables, actionGroupResponse) as ActionGroupResponse;

            if (action is ActionGroup)
                actionGroupResponse.RunMethod = (action as ActionGroup).RunMethod;

            // ActionResponses is rebuilt from this group's children, reading each child's
            // Response; for nested groups that read itself recurses. With no children the list is
            // left as it arrived.
            if (this.Actions.Count > 0)
            {
                actionGroupResponse.ActionResponses.Clear();

                foreach (var childAction in this.Actions)
                {
                    actionGroupResponse.ActionResponses.Add(childAction.Response);
                }
            }

            return (actionGroupResponse);
        }
        #endregion
        #region Public

        /// <summary>
        /// Visits in pre-order: the group, then each child, and nested groups recurse through their
        /// own ForEach. For group G holding A and group H, where H holds B, the order is G, A, H,
        /// B. A null operation visits nothing.
        /// </summary>
        public void ForEach(Action<IntegrationAction> doOperation)
        {
            if (doOperation != null)
            {
                doOperation.Invoke(this);

                if (this.Actions == null)
                    return;

                foreach (var action in this.Actions)
                {
                    if (action is ActionGroup)
                    {
                        (action as ActionGroup).ForEach(doOperation);
                    }
                    else
                    {
                        doOperation.Invoke(action);
                    }
                }
            }
        }
        #endregion
        #region Private

        private IntegrationAction FindIntegrationAction(Guid id, List<IntegrationAction> actions)
        {
            // A linear scan of the given list by GUID. It does not descend into nested groups.
            foreach (var action in actions)
            {
                if (id == action.GUID)
                    return (action);
            }

            return (null);
        }
        #endregion

        /// <summary>
        /// Builds one task per child, each with its own clone of the group context; nested groups
        /// also get a fresh group response. OnRun starts the tasks or runs them inline.
        /// </summary>
        private List<Task<ActionContext>> CreateTplTasks(IEnumerable<IntegrationAction> actionList, CancellationToken cancelToken, ActionContext groupActionContext)
        {
            var taskList = new List<Task<ActionContext>>();

            foreach (var action in actionList)
            {
                var actionContext = groupActionContext.Clone();

                // if it is a ActionGroup, we need create a new Response object for the parent
                if (action is ActionGroup)
                    actionContext.Response = UpdateActionContextResponse(action, action.Variables, new ActionGroupResponse());

                // This group's RunMethod picks the options. Parallel children attach to the parent
                // and are marked LongRunning, a TPL hint for a dedicated thread; sequential
                // children get no options.
                var newTask = action.CreateNewTplTask(cancelToken,
                                                      actionContext,
                                                      RunMethod == ActionGroupRunMethod.Parallel ? (TaskCreationOptions.AttachedToParent | TaskCreationOptions.LongRunning) :
                                                                                                   TaskCreationOptions.None);
                taskList.Add(newTask);
            }

            return (taskList);
        }

        public IEnumerator<IntegrationAction> GetEnumerator()
        {
            // Enumerates Actions directly, so adding or removing children during a foreach throws
            // InvalidOperationException.
            return (this.Actions.GetEnumerator());
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator returns the same enumerator as the generic one.
            return (GetEnumerator());
        }
        #endregion
    }
}
