using System;
using System.Collections.Generic;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// This class encapsulates a condition for CaseSwitchAction.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot( "CaseActionConditionInBetween" )]
    public class CaseActionConditionInBetween : CaseActionCondition
    {
        #region Properties
        /// <summary>
        /// Bounds are kept as strings and compared with CaseActionCondition.Compare, which
        /// tryNumberComparer controls.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public string StartRange
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttribute]
        public string EndRange
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the condition type.
        /// </summary>
        public override CaseActionConditionType ConditionType
        {
            get
            {
                return CaseActionConditionType.InBetween;
            }
        }
        #endregion Properties

        #region Ctor
        /// <summary>
        /// Create an instance.
        /// </summary>
        public CaseActionConditionInBetween()
        {
            // Default range is 1 to 10.
            StartRange = "1";
            EndRange = "10";
        }

        public CaseActionConditionInBetween( string rangeStart, string rangeEnd )
        {
            StartRange = rangeStart;
            EndRange = rangeEnd;
        }
        #endregion Ctor

        /// <summary>
        /// Return arranged range values to make StartRange and EndRange as Min and Max.
        /// </summary>
        /// <param name="rangeMin">Arranged StartRange in Min value</param>
        /// <param name="rangeMax">Arranged EndRange in Max value</param>
        public void GetRangeMinMax( out string rangeMin, out string rangeMax, bool tryNumberComparer )
        {
            rangeMin = StartRange;
            rangeMax = EndRange;

            if( rangeMin != null && rangeMax != null && CaseActionCondition.Compare( rangeMin, rangeMax, tryNumberComparer ) > 0)
            {
                rangeMin = EndRange;
                rangeMax = StartRange;
            }
        }

        /// <summary>
        /// Evaluate whether the given "variableValue" satisfies the condition.
        /// </summary>
        /// <param name="variableValue">Variable value to be checked</param>
        /// <returns>True if the given "variableValue" satisfies the condition. False otherwise</returns>
        public override bool Evaluate( object variableValue, bool tryNumberComparer)
        {
            // An invalid condition never matches instead of throwing.
            if (!IsConditionValid( tryNumberComparer ))
            {
                return false;
            }

            string rangeMin;
            string rangeMax;
            GetRangeMinMax( out rangeMin, out rangeMax, tryNumberComparer);

            // Inclusive at both ends: with the range 1 to 10, both 1 and 10 satisfy the condition.
            return (CaseActionCondition.Compare( rangeMin, variableValue, tryNumberComparer ) <= 0 && 
                CaseActionCondition.Compare( variableValue, rangeMax, tryNumberComparer ) <= 0);
        }

        public override List<string> GetOperands()
        {
            // Null bounds are reported as empty strings, so the list always holds exactly two
            // items.
            return new List<string>() { (StartRange != null) ? StartRange : string.Empty, (EndRange != null ) ? EndRange : string.Empty };
        }

        public override void ValidateCondition( bool tryNumberComparer )
        {
            if (string.IsNullOrEmpty(StartRange) || string.IsNullOrEmpty(EndRange))
            {
                string rangeMin;
                string rangeMax;
                // Computes the bounds only for the error message, always with number comparison
                // enabled.
                GetRangeMinMax( out rangeMin, out rangeMax, true );
                throw new InvalidIntegrationActionException( Seagull.Integrations.Properties.Resources.Msg_CaseActionCondition_RangeIsInvalid, rangeMin, rangeMax );
            }
        }

        /// <summary>
        /// Get the string representation of the condition.
        /// </summary>
        /// <returns>The string representation of the condition.</returns>
        public override string ToString()
        {
            string rangeMin;
            string rangeMax;
            // Display text always uses number comparison, so the smaller bound is shown first.
            GetRangeMinMax( out rangeMin, out rangeMax, true );
            return string.Format( Seagull.Integrations.Properties.Resources.DefaultValue_CaseAction_DisplayName_InBetween, rangeMin, rangeMax );
        }

        public override string ToCultureInvariantRepresentation()
        {
            string rangeMin;
            string rangeMax;
            GetRangeMinMax( out rangeMin, out rangeMax, true );
            return string.Format( "Case Between {0} and {1}", rangeMin, rangeMax );
        }
    }
}
