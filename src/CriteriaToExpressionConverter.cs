using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using DevExpress.Data.Filtering;
using DevExpress.Data.Linq.Helpers;
using Seagull.Framework.Collections;
using Seagull.Framework.Expressions;
using Seagull.Framework.Utility;

namespace Seagull.Integrations
{
    /// <summary>
    /// Turns DevExpress criteria into LINQ expressions, substituting variable values as constants.
    /// For string variables, the relational operators are evaluated here with natural ordering.
    /// </summary>
    internal class CriteriaToExpressionConverter : CriteriaToExpressionConverterInternal
    {
        private VariableDictionary _variableValueDictionary;

        /// <summary>
        /// Used to get the type of a variable based on the name of the variable.
        /// </summary>
        private Dictionary<string, Type> _variableTypeDictionary;

        /// <summary>
        /// The action that is creating/evaluating an expression.  Used to assist in logging
        /// and to get the CLR type if variable.
        /// </summary>
        private IntegrationAction _action;

        /// <summary>
        /// The current action context.  Used to assist with logging.
        /// </summary>
        private ActionContext _actionContext;

        /// <summary>
        /// Maps <see cref="OperandValue"/> to the .NET type that was determined
        /// based on the <see cref="OperandProperty"/> that is on the opposite side
        /// <see cref="BinaryOperator"/>.  If no side of the <see cref="BinaryOperator"/>
        /// has a <see cref="OperandProperty"/> then the type isn't available.
        /// </summary>
        private Dictionary<OperandValue, Type> _operandValueTypeInfo = new Dictionary<OperandValue, Type>(Framework.Collections.ReferenceEqualityComparer.Instance);

        public CriteriaToExpressionConverter(VariableDictionary variableValueDictionary,
                                             string variableDataTypeString,
                                             IntegrationAction action,
                                             ActionContext actionContext)
            : base(null)
        {
            _variableValueDictionary = variableValueDictionary;

            _variableTypeDictionary = new Dictionary<string,Type>();
            // A variable listed twice in the type string makes Add throw ArgumentException.
            foreach (var keyValuePair in ActionConditionExpression.ToVariableDataTypeEnumerable(variableDataTypeString))
            {
                _variableTypeDictionary.Add(keyValuePair.Key, keyValuePair.Value.ToClrType());
            }

            _action = action;
            _actionContext = actionContext;
        }

        /// <summary>
        /// This overload substitutes variables in an expression with their instrinsic value if the variable exists.
        /// If the variable doesn't exist then the expression evaluates as a <see cref="ConstantExpression"/> with
        /// a null value.
        /// </summary>
        /// <remarks>
        /// This method will substitute two levels from the current variable being substitute.
        /// </remarks>
        protected override object VisitInternal(OperandProperty theOperand)
        {
            // The property is replaced by its substituted value, typed as the variable's declared
            // type. A blank name, or having no dictionary, yields an untyped null constant.
            string originalText = theOperand.PropertyName;
            if (!string.IsNullOrWhiteSpace(originalText)
                && _variableValueDictionary != null)
            {
                Type clrType = GetVariableClrType(originalText);

                // If conversion fails, the value keeps its own type. Expression.Constant then
                // throws when that type does not fit clrType, and it also throws for a null value
                // when clrType is a value type.
                // [name] and [%name%] both name the variable.
                object value = this.SubstituteToObjectValue(VariableNames.GetVariableWithTags(StringUtility.RemoveEnclosingChars(originalText, '%'), false), originalText);

                // convert the value to the custom variable data type
                value = this.ConvertToTargetType(value,clrType);

                // convert to a constant expression to push the value
                // to the lowest level.
                return Expression.Constant(value, clrType);
            }
            return Expression.Constant(null);
        }

        protected override object VisitInternal(OperandValue theOperand)
        {
            object result = base.VisitInternal(theOperand);
            ConstantExpression constExpr = result as ConstantExpression;
            if (constExpr == null)
            {
                // Results that are not constants are passed through untouched.
                return result;
            }

            object value = constExpr.Value;
            // String literals get %variable% substitution too.
            if (value is string)
            {
                // substitute the value as a string
                value = this.SubstituteToObjectValue(value as string, constExpr.Value as string);
            }

            // A type is known only if a binary operator with the property on the left, or a string
            // function, registered this operand earlier. Otherwise the literal keeps its own type.
            Type typeToUse = _operandValueTypeInfo.ContainsKey(theOperand) ? _operandValueTypeInfo[theOperand] : null;
            if (typeToUse != null)
            {
                return Expression.Constant(this.ConvertToTargetType(value, typeToUse), typeToUse);
            }
            return Expression.Constant(value);
        }

        /// <summary>
        /// Only the pattern of a property on the left and a literal on the right is typed. With the
        /// sides reversed, the literal keeps its own type.
        /// </summary>
        protected override object VisitInternal(BinaryOperator theOperator)
        {
            OperandProperty operandProperty = theOperator.LeftOperand as OperandProperty;
            if (!ReferenceEquals(operandProperty, null)
                && !String.IsNullOrWhiteSpace(operandProperty.PropertyName))
            {
                OperandValue operandValue = theOperator.RightOperand as OperandValue;
                if (!ReferenceEquals(operandValue, null))
                {
                    Type clrType = GetVariableClrType(operandProperty.PropertyName);
                    // This registration must come before the Process call below, so that the
                    // literal is converted as the variable's type. If the same operand object is
                    // registered twice, Add throws.
                    _operandValueTypeInfo.Add(operandValue, clrType);
                    // For string variables, the four relational operators are decided here with
                    // natural ordering. For example, "item10" sorts after "item2", whereas ordinal
                    // comparison puts it first.
                    if (clrType == typeof(string))
                    {
                        switch (theOperator.OperatorType)
                        {
                            case BinaryOperatorType.Greater:
                            case BinaryOperatorType.GreaterOrEqual:
                            case BinaryOperatorType.Less:
                            case BinaryOperatorType.LessOrEqual:
                                // Process goes back through these overrides, so both sides come
                                // back already substituted and converted.
                                ConstantExpression left = base.Process(operandProperty) as ConstantExpression;
                                ConstantExpression right = base.Process(operandValue) as ConstantExpression;
                                // If either side is not a constant, evaluation drops through to
                                // the base handling.
                                if (left != null && right != null)
                                {
                                    int comparisonResult = NaturalStringComparer.InvariantCulture.Compare(left.Value as string, right.Value as string);
                                    switch (theOperator.OperatorType)
                                    {
                                        case BinaryOperatorType.Greater:
                                            return Expression.Constant(comparisonResult > 0, typeof(bool));
                                        case BinaryOperatorType.GreaterOrEqual:
                                            return Expression.Constant(comparisonResult >= 0, typeof(bool));
                                        case BinaryOperatorType.Less:
                                            return Expression.Constant(comparisonResult < 0, typeof(bool));
                                        case BinaryOperatorType.LessOrEqual:
                                            return Expression.Constant(comparisonResult <= 0, typeof(bool));
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            return base.VisitInternal(theOperator);
        }

        protected override object VisitInternal(FunctionOperator theOperator)
        {
            switch (theOperator.OperatorType)
            {
                // Every literal operand of these functions is treated as a string, so substituted
                // numbers are matched as text.
                case FunctionOperatorType.Contains:
                case FunctionOperatorType.StartsWith:
                case FunctionOperatorType.EndsWith:
                    // see if the first argument exists and instead of processing it
                    // like a OperandValue, make it as a string operand.
                    foreach (CriteriaOperator criteria in theOperator.Operands)
                    {
                        OperandValue operandValue = criteria as OperandValue;
                        if (!ReferenceEquals(operandValue, null))
                        {
                            _operandValueTypeInfo.Add(operandValue, typeof(string));
                        }
                    }
                    break;
            }
            

            return base.VisitInternal(theOperator);
        }

        private object SubstituteToObjectValue(string text,string originalOperandValueText)
        {
            // One-level, string-only variables are taken out of the dictionary during
            // substitution. References to them are resolved afterwards by RemoveVariables.
            DynamicConcurrentDictionary nonLocalVars = _variableValueDictionary.RemoveOneLevelOnlyStringValuedVariables();
            try
            {
                object tmp = _variableValueDictionary.SubstituteToObjectValue(text);
                if (tmp is string)
                {
                    tmp = RemoveVariables(tmp as string, originalOperandValueText, nonLocalVars);
                }

                return tmp;
            }
            finally
            {
                // The removed variables are merged back even when substitution or RemoveVariables
                // throws.
                _variableValueDictionary.MergeFrom(nonLocalVars);
            }
        }

        /// <summary>
        /// String targets use message-string formatting rather than ChangeType. A null value stays
        /// null, and a failed conversion returns the value unchanged.
        /// </summary>
        private object ConvertToTargetType(object value, Type targetType)
        {
            if (value != null)
            {
                if (targetType == typeof(string))
                {
                    return DynamicConcurrentDictionary.ConvertToMessageString(value);
                }
                try
                {
                    return Convert.ChangeType(value, targetType);
                }
                catch
                {
                    // if there is a type conversion issue, then just compare
                    // the values as is.  Usually this should be caught by the
                    // rules validation in action, but there are cases where 
                    // the variables change during processing that can cause the 
                    // condition to be wrong.
                }
            }
            return value;
        }

        /// <summary>
        /// Scans for %name% tokens, where a name is a letter or underscore followed by letters,
        /// digits or underscores. For example, "a%x%b" with x = "1" among the removed variables
        /// gives "a1b".
        /// </summary>
        private string RemoveVariables(string text, string originalOperandValueText, DynamicConcurrentDictionary additionalVariables)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            System.Text.RegularExpressions.Regex regexTool = new System.Text.RegularExpressions.Regex("%([a-zA-Z_][a-zA-Z0-9_]*)%");
            int textStartIndex = 0;
            var updatedText = new System.Text.StringBuilder();
            var matches = regexTool.Match(text);
            while (matches.Success)
            {
                string variableName = matches.Groups[1].Value;
                // A token that still names a variable in the main dictionary survived
                // substitution. It is treated as a self-reference and stops evaluation.
                if (_variableValueDictionary.Contains(variableName))
                {
                    // an unrecoverable error, so
                    // throw an exception
                    throw new ActionException(Properties.Resources.Msg_Condition_FoundSelfReferencingVariable, _action.DisplayName, matches.Groups[0], originalOperandValueText);
                }

                updatedText.Append(text, textStartIndex, matches.Index - textStartIndex);
                textStartIndex = matches.Index + matches.Length;
                if (additionalVariables.Contains(variableName))
                {
                    updatedText.Append(additionalVariables[variableName].ToString());
                }
                else
                {
                    // couldn't find the variable.  Just an warning and then use it as the variable name
                    _action.WriteMessage(_actionContext, ActionMessageLevel.Warning, Properties.Resources.Msg_Condition_FoundUndefinedVariable, _action.DisplayName, matches.Groups[0], originalOperandValueText);
                    updatedText.Append(matches.Groups[0].Value);
                }
                // The search resumes after the token, so inserted values are never rescanned.
                matches = regexTool.Match(text,textStartIndex);
            }
            // The text after the last token is copied as is.
            updatedText.Append(text, textStartIndex, text.Length - textStartIndex);
            return updatedText.ToString();
        }

        private Type GetVariableClrType(string variableName)
        {
            // Enclosing percent signs are stripped, so "%Count%" is looked up as "Count". A null
            // name stays null.
            variableName = variableName == null ? variableName : StringUtility.RemoveEnclosingChars(variableName, '%');

            if (string.IsNullOrWhiteSpace(variableName)
                || _variableTypeDictionary == null)
            {
                // Names that are not in the declared type list fall back to the action's own
                // lookup.
                return _action.GetVariableType(variableName);
            }
            
            if (_variableTypeDictionary.ContainsKey(variableName))
            {
                return _variableTypeDictionary[variableName];
            }

            return _action.GetVariableType(variableName);
        }
    }
}
