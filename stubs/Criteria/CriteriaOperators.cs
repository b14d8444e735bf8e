// Stand-in for the criteria object model of the DevExpress data library (DevExpress.Data.Filtering),
// which is not available here. Only the operators and members the integration code uses: variable
// references, literal values, the six comparisons, And/Or groups, Not, and the string functions
// Contains/StartsWith/EndsWith. CriteriaOperator.Parse/TryParse read the criteria language (CriteriaParser.cs).
using System;
using System.Collections.Generic;

namespace DevExpress.Data.Filtering
{
    public abstract class CriteriaOperator
    {
        /// <summary>
        /// Parses a criteria string. A blank string gives null. A syntax error throws a <see cref="FormatException"/>.
        /// </summary>
        public static CriteriaOperator Parse(string criteria)
        {
            return new CriteriaParser(criteria).Parse();
        }

        /// <summary>
        /// Like <see cref="Parse"/>, but gives null instead of throwing on a syntax error.
        /// </summary>
        public static CriteriaOperator TryParse(string criteria)
        {
            try
            {
                return Parse(criteria);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    /// <summary>A variable reference: <c>[name]</c> or <c>[%name%]</c>.</summary>
    public class OperandProperty : CriteriaOperator
    {
        public OperandProperty(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; set; }
    }

    /// <summary>A literal: <c>'text'</c>, a number, or <c>?</c> (a value left unspecified, null).</summary>
    public class OperandValue : CriteriaOperator
    {
        public OperandValue(object value)
        {
            Value = value;
        }

        public object Value { get; set; }
    }

    public enum BinaryOperatorType
    {
        Equal,
        NotEqual,
        Greater,
        Less,
        LessOrEqual,
        GreaterOrEqual
    }

    public class BinaryOperator : CriteriaOperator
    {
        public BinaryOperator(CriteriaOperator leftOperand, CriteriaOperator rightOperand, BinaryOperatorType type)
        {
            LeftOperand = leftOperand;
            RightOperand = rightOperand;
            OperatorType = type;
        }

        public CriteriaOperator LeftOperand { get; set; }
        public CriteriaOperator RightOperand { get; set; }
        public BinaryOperatorType OperatorType { get; set; }
    }

    public enum GroupOperatorType
    {
        And,
        Or
    }

    public class GroupOperator : CriteriaOperator
    {
        public GroupOperator(GroupOperatorType type, IEnumerable<CriteriaOperator> operands)
        {
            OperatorType = type;
            Operands = new List<CriteriaOperator>(operands);
        }

        public GroupOperatorType OperatorType { get; set; }
        public List<CriteriaOperator> Operands { get; private set; }
    }

    public enum UnaryOperatorType
    {
        Not
    }

    public class UnaryOperator : CriteriaOperator
    {
        public UnaryOperator(UnaryOperatorType type, CriteriaOperator operand)
        {
            OperatorType = type;
            Operand = operand;
        }

        public UnaryOperatorType OperatorType { get; set; }
        public CriteriaOperator Operand { get; set; }
    }

    public enum FunctionOperatorType
    {
        Contains,
        StartsWith,
        EndsWith
    }

    public class FunctionOperator : CriteriaOperator
    {
        public FunctionOperator(FunctionOperatorType type, IEnumerable<CriteriaOperator> operands)
        {
            OperatorType = type;
            Operands = new List<CriteriaOperator>(operands);
        }

        public FunctionOperatorType OperatorType { get; set; }
        public List<CriteriaOperator> Operands { get; private set; }
    }
}
