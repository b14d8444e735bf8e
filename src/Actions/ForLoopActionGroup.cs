using System;
using System.Collections.Generic;

using Seagull.Framework;
using Seagull.Framework.Collections;
using Seagull.Framework.Logging;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Repeats its child actions while a decimal index moves from StartValue toward EndValue by
    /// IterationValue, and stores the index in the workflow variable named by LoopVariable. The
    /// settings are strings so they can hold variable references that are resolved at run time.
    /// </summary>
    [Serializable]
    [XmlRoot( "ForLoopActionGroup" )]
    public class ForLoopActionGroup : ActionGroup
    {
        #region Constants

        /// <summary>Default iteration value is "1".</summary>
        public const string DefaultIterationValue = "1";

        /// <summary>Default loop start value is "1".</summary>
        public const string DefaultStartValue = "1";

        /// <summary>Default loop end value is "10".</summary>
        public const string DefaultEndValue = "10";

        /// <summary>Default loop variable name is "index".</summary>
        public const string DefaultLoopVariable = "index";

        /// <summary>Default value for the increment flag is true.</summary>
        public const bool DefaultIsIncrement = true;

        /// <summary>XML attribute name for the <see cref="ForLoopActionGroup.LoopVariable"/> property.</summary>
        public const string LoopVariableAttribute = "LoopVariable";

        /// <summary>XML attribute name for the <see cref="ForLoopActionGroup.StartValue"/> property.</summary>
        public const string StartValueAttribute = "StartValue";

        /// <summary>XML attribute name for the <see cref="ForLoopActionGroup.EndValue"/> property.</summary>
        public const string EndValueAttribute = "EndValue";

        /// <summary>XML attribute name for the <see cref="ForLoopActionGroup.IterationValue"/> property.</summary>
        public const string IterationValueAttribute = "IterationValue";

        /// <summary>XML attribute name for the <see cref="ForLoopActionGroup.IsIncrement"/> property.</summary>
        public const string IsIncrementAttribute = "IsIncrement";

        #endregion

        #region ActionGroup overrides

        /// <summary>
        /// Gets a list of <see cref="VariableInfo"/>s that this action group is guaranteed to create/overwrite during execution.  This is used to determine what
        /// variables are available to downstream actions.
        /// </summary>
        /// <returns>List of <see cref="VariableInfo"/>s that this action group is guaranteed to create/overwrite during execution.</returns>
        public override System.Collections.Generic.List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            System.Collections.Generic.List<VariableInfo> list = base.GetOutputVariableInfoList( false );
            // The loop variable is only offered to downstream actions when a name is configured.
            if( !string.IsNullOrEmpty( LoopVariable ) )
            {
                list.Add( new VariableInfo( LoopVariable, typeof( Int32 ), null ) );
            }
            return list;
        }

        /// <summary>
        /// Implements running the action.
        /// </summary>
        /// <param name="actionContext">Action context.  Contains the runtime context information.</param>
        /// <param name="actionProperties">Action configuration data.  Must be a <see cref="ForLoopActionGroup"/>.</param>
        /// <returns>Result of running the action.</returns>
        /// <exception cref="InvalidIntegrationActionException"><paramref name="actionProperties"/> is not a <see cref="ForLoopActionGroup"/>,
        /// <paramref name="actionContext"/> is null, or the loop properties are invalid.</exception>
        protected override ActionContext OnRun( ActionContext actionContext, IntegrationAction actionProperties )
        {
            ForLoopActionGroup actionGroupProperties = actionProperties as ForLoopActionGroup;
            // A configuration of the wrong type and a missing context both end the run with the
            // same critical error.
            if(( actionGroupProperties == null ) || ( actionContext == null ) )
            {
                throw new InvalidIntegrationActionException( Properties.Resources.Msg_ActionGroupCriticalError );
            }

            // Cancellation is honored before any settings are resolved.
            ThrowIfCanceled();

            // Substitution runs before validation, so settings given as variables are checked as
            // numbers too. Each resolved value replaces the configured text on
            // actionGroupProperties.
            actionGroupProperties.SubstituteVariables( actionContext );
            actionGroupProperties.ValidateProperties();

            return base.OnRun( actionContext, actionGroupProperties );
        }

        /// <summary>
        /// Implements validation specific to derived classes.
        /// </summary>
        /// <exception cref="InvalidIntegrationActionException">Thrown if this action is not valid for execution.</exception>
        protected override void OnValidate()
        {
            base.OnValidate();
            // At design time variables are not resolved, so the numeric checks are skipped for any
            // value that still holds a variable reference.
            ValidateProperties();
        }

        /// <summary>
        /// Checks additional loop conditions to see if the action should be reran.
        /// </summary>
        /// <param name="iterationRun">The iteration number currently to be run.</param>
        /// <param name="actionContext">Action context object.</param>
        /// <returns>True if the group should continue execution, false to break out of the loop.</returns>
        protected override bool CheckLoopCondition( int iterationRun, ActionContext actionContext )
        {
            // On the first iteration the index comes from StartValue. After that it is read back
            // from the loop variable and moved by one step, so a child action that changes the
            // variable changes where the loop goes next. Example: start 1, end 10, step 3 runs
            // with 1, 4, 7 and 10; the next value, 13, passes the end and ends the loop.
            object indexObject;
            // Check if this is the first iteration
            decimal indexValue = 0;
            VariableDictionary concurrentDictionary = actionContext.Variables as VariableDictionary;

            // First time through loop; so use start value
            if( iterationRun == 1 )
            {
                indexValue = Convert.ToDecimal( StartValue );
            }
            // Second time through or more; so get the loop variable
            else if( concurrentDictionary.TryGetValue( LoopVariable, out indexObject ) )
            {
                try
                {
                    // Convert the loop variable into a value and then 
                    // increment or decrement it by the assigned iteration value
                    indexValue = Convert.ToDecimal( indexObject );
                    // Decimal addition that overflows throws, as does a variable value that cannot
                    // be converted. The catch below reports both cases with the value and the
                    // variable name.
                    indexValue = indexValue + GetLoopIterationValue();
                }
                catch
                {
                    // If the conversion is invalid or there's an overflow
                    throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_LoopVariableIsInvalid, DisplayName, indexObject, LoopVariable );
                }
            }
            else
            {
                // This shouldn't happen unless the variables dictionary is corrupt for some reason.  This is mostly a sanity check.
                // This shouldn't happen unless the LoopVariable has been removed during configuration.
                throw new InvalidIntegrationActionException( Properties.Resources.Msg_ActionGroupCriticalError );
            }
            
            // Next, see if to continue with another iteration.
            bool continueLoop = ( IsIncrement ) ? ( indexValue <= Convert.ToDecimal( EndValue ) ) :
                            ( indexValue >= Convert.ToDecimal( EndValue ) );

            // If we are about to iterate again, increment the variable value
            if( continueLoop )
            {
                // The value is stored only when another iteration will run. After the loop ends,
                // the variable keeps the last value the children saw (10 in the example above),
                // not the value that passed the end. For a decrement from 10 to 1 by 3 it ends
                // holding 1, not -2.
                actionContext.Variables[ LoopVariable ] = indexValue;
                WriteMessage( actionContext, ActionMessageLevel.Info, string.Format( "Action '{0}' iteration variable {1} = {2}", DisplayName, LoopVariable, indexValue ) );
            }

            // True runs another iteration and false ends the loop.
            return continueLoop;
        }

        #endregion

        protected decimal GetLoopIterationValue()
        {
            // IterationValue holds a positive size, and the direction comes only from IsIncrement.
            // IterationValue "2" with IsIncrement false gives -2.
            return ( IsIncrement ) ? Convert.ToDecimal( IterationValue ) : -Convert.ToDecimal( IterationValue );
        }

        private void ValidateProperties()
        {
            // First examine the properties for unusable values for our use
            // Check for a bad loop variable name.
            if( string.IsNullOrEmpty( LoopVariable ) )
            {
                throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_LoopVariableIsEmpty, DisplayName );
            }

            // Check for a missing start value.
            if( string.IsNullOrEmpty( StartValue ) )
            {
                throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_StartValueIsEmpty, DisplayName );
            }

            // Check for a missing end value.
            if( string.IsNullOrEmpty( EndValue ) )
            {
                throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_EndValueIsEmpty, DisplayName );
            }

            // Check for a missing iteration value.
            if( string.IsNullOrEmpty( IterationValue ) )
            {
                throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_IterationValueIsEmpty, DisplayName );
            }

            // Next examine the properties for unusable values for use as numeric values.
            // Check for a variable specified, were we can't determine ahead of time what the value would be
            if( !DynamicConcurrentDictionary.HasUnresolvedVariables( StartValue ) )
            {
                // Check for an unusable start value
                decimal startValue;
                if( !decimal.TryParse( StartValue, out startValue ) )
                {
                    throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_StartValueIsInvalid, DisplayName, StartValue );
                }
                
                // Check for an unusable end value
                decimal endValue;
                // EndValue and the direction check are only examined when StartValue is literal. A
                // start given as a variable leaves EndValue unchecked until run time.
                if( !DynamicConcurrentDictionary.HasUnresolvedVariables( EndValue ) )
                {
                    if( !decimal.TryParse( EndValue, out endValue ) )
                    {
                        throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_EndValueIsInvalid, DisplayName, EndValue );
                    }
                    // Now see if there is an appropriate loop limits for the direction
                    if( IsIncrement )
                    {
                        // A start equal to the end is allowed and runs once. Example: an increment
                        // loop from 5 to 5 runs one iteration with 5.
                        if( startValue > endValue )
                        {
                            throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_StartValueEndValueIsInvalidForIncrementLoop, DisplayName, startValue, endValue );
                        }
                    }
                    else
                    {
                        if( endValue > startValue )
                        {
                            throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_StartValueEndValueIsInvalidForDecrementLoop, DisplayName, startValue, endValue );
                        }
                    }
                }
            }
            // Check for a variable specified, where we can't determine ahead of time what the value would be
            if( !DynamicConcurrentDictionary.HasUnresolvedVariables( IterationValue ) )
            {
                // Check for an unusable iteration value
                decimal iterationValue;
                if( !decimal.TryParse( IterationValue, out iterationValue ) )
                {
                    throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_IterationValueIsInvalidVariable, DisplayName, IterationValue );
                }

                // Check for an loop iteration value must be greater than zero
                if( iterationValue <= 0 )
                {
                    throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_IterationValueIsInvalid, DisplayName, iterationValue, 0 );
                }
            }
        }

        /// <summary>
        /// Substitutes any variable names in the <see cref="IntegrationAction"/> properties with their assigned
        /// variable values.
        /// </summary>
        /// <param name="actionContext">The <see cref="ActionContext"/> containing the variables to use for substitutions.
        /// This cannot be null.</param>
        /// <exception cref="InvalidIntegrationActionException">Thrown if the name or value has a variable name that can't
        /// or doesn't resolve to a value.</exception>
        private void SubstituteVariables( ActionContext actionContext )
        {
            // Replace any variable names in the values with the actual variable values
            StartValue = actionContext.Variables.SubstituteTwice( StartValue );
            // After substitution, any variable reference that remains is an error, so
            // ValidateProperties sees only literal text at run time.
            if( DynamicConcurrentDictionary.HasUnresolvedVariables( StartValue ) )
            {
                throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_StartValueHasUnresolvedNames, DisplayName, StartValue );
            }

            EndValue = actionContext.Variables.SubstituteTwice( EndValue );
            if( DynamicConcurrentDictionary.HasUnresolvedVariables( EndValue ) )
            {
                throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_EndValueHasUnresolvedNames, DisplayName, EndValue );
            }

            IterationValue = actionContext.Variables.SubstituteTwice( IterationValue );
            if( DynamicConcurrentDictionary.HasUnresolvedVariables( IterationValue ) )
            {
                throw new InvalidIntegrationActionException( Properties.Resources.Msg_ForLoopActionGroup_IterationValueHasUnresolvedNames, DisplayName, IterationValue );
            }
        }

        #region Constructors, Destructor

        public ForLoopActionGroup()
        {
            // New instances run from 1 to 10 by 1, upward, over the variable "index".
            InitializeProperties_ForLoopActionGroup();
        }

        public void InitializeProperties_ForLoopActionGroup()
        {
            Name = "For Loop";

            LoopVariable = DefaultLoopVariable;

            StartValue = DefaultStartValue;
            EndValue = DefaultEndValue;
            IterationValue = DefaultIterationValue;
            IsIncrement = DefaultIsIncrement;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Loop index variable name.
        /// </summary>
        [DefaultValue(DefaultLoopVariable)]
        [XmlAttribute]
        public string LoopVariable
        {
            get;
            set;
        }

        /// <summary>
        /// Start value.
        /// </summary>
        [DefaultValue( DefaultStartValue )]
        [XmlAttribute]
        public string StartValue
        {
            get;
            set;
        }

        /// <summary>
        /// End value.
        /// </summary>
        [DefaultValue( DefaultEndValue )]
        [XmlAttribute]
        public string EndValue
        {
            get;
            set;
        }

        /// <summary>
        /// Iteration value for each iteration of the loop. This should be a positive number.
        /// </summary>
        [DefaultValue( DefaultIterationValue )]
        [XmlAttribute]
        public string IterationValue
        {
            get;
            set;
        }

        /// <summary>
        /// Flag to indicate if this loop increments the count or decrements it
        /// over each iteration.  Defaults to incrementing the count.
        /// </summary>
        [XmlAttribute]
        [DefaultValue( DefaultIsIncrement )]
        public bool IsIncrement
        {
            get;
            set;
        }

        /// <summary>
        /// Determines whether the IsIncrement property needs to be serialized.
        /// </summary>
        /// <returns>True if it should be serialized, false otherwise.</returns>
        public bool ShouldSerializeIsIncrement()
        { return !IsIncrement; }

        /// <summary>
        /// Implements loading the XML attributes specific to this class.
        /// </summary>
        /// <param name="reader">File reader to read from.  Extracted from <see cref="IntegrationAction.OnSerializeRead"/>.</param>
        protected override void OnSerializeReadDerivedXmlAttributes( XmlReader reader )
        {
            // GetAttribute returns null for a missing attribute, so a missing setting becomes null
            // rather than its default, and validation rejects it as empty.
            LoopVariable = reader.GetAttribute( LoopVariableAttribute );
            StartValue = reader.GetAttribute( StartValueAttribute );
            EndValue = reader.GetAttribute( EndValueAttribute );
            IterationValue = reader.GetAttribute( IterationValueAttribute );
            // A missing IsIncrement attribute means increment, which matches the writer below,
            // since it omits the attribute when the value is true.
            IsIncrement = ReadBooleanAttribute( reader, IsIncrementAttribute, DefaultIsIncrement );
        }

        /// <summary>
        /// Implements writing the XML attributes specific to this class.
        /// </summary>
        /// <param name="writer">File to write to.  Extracted from <see cref="IntegrationAction.OnSerializeWrite"/>.</param>
        protected override void OnSerializeWriteDerivedXmlAttributes( XmlWriter writer )
        {
            writer.WriteAttributeString( LoopVariableAttribute, LoopVariable );
            writer.WriteAttributeString( StartValueAttribute, StartValue );
            writer.WriteAttributeString( EndValueAttribute, EndValue );
            writer.WriteAttributeString( IterationValueAttribute, IterationValue );
            // Only a decrement loop writes IsIncrement; the reader restores true when the
            // attribute is absent.
            if( ShouldSerializeIsIncrement() )
            {
                writer.WriteAttributeString( IsIncrementAttribute, "false" );
            }
        }

        #endregion
    }
}
