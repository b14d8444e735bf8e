// Stand-in for the criteria-to-LINQ visitor of the DevExpress data library
// (DevExpress.Data.Linq.Helpers.CriteriaToExpressionConverterInternal). Process turns a criteria tree into a
// LINQ expression through the virtual VisitInternal overloads, which a subclass overrides (the integration
// code substitutes variables there). Mixed operand types are promoted (numbers to the wider type, a null
// constant to the other side's nullable type, text against non-text as text); Contains, StartsWith and
// EndsWith compare text ordinally and are false on a null argument.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using DevExpress.Data.Filtering;

namespace DevExpress.Data.Linq.Helpers
{
    using Expression = System.Linq.Expressions.Expression;

    public class CriteriaToExpressionConverterInternal
    {
        private static readonly Type[] NumericRanks =
        {
            typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };

        private readonly ParameterExpression _row;

        /// <param name="row">The object whose members <c>[name]</c> reads; null when no operand is read from an object.</param>
        public CriteriaToExpressionConverterInternal(ParameterExpression row)
        {
            _row = row;
        }

        public Expression Process(CriteriaOperator criteria)
        {
            object result;
            // Only property, value, binary, group, unary and function nodes are converted here;
            // any other node, such as an InOperator or BetweenOperator, throws
            // NotSupportedException in this stub, while the DevExpress converter translates In and
            // Between criteria.
            if (criteria is OperandProperty) result = VisitInternal((OperandProperty)criteria);
            else if (criteria is OperandValue) result = VisitInternal((OperandValue)criteria);
            else if (criteria is BinaryOperator) result = VisitInternal((BinaryOperator)criteria);
            else if (criteria is GroupOperator) result = VisitInternal((GroupOperator)criteria);
            else if (criteria is UnaryOperator) result = VisitInternal((UnaryOperator)criteria);
            else if (criteria is FunctionOperator) result = VisitInternal((FunctionOperator)criteria);
            else if (ReferenceEquals(criteria, null)) result = Expression.Constant(true);
            else throw new NotSupportedException(criteria.GetType().Name);
            return (Expression)result;
        }

        protected virtual object VisitInternal(OperandProperty theOperand)
        {
            if (_row == null)
            {
                throw new InvalidOperationException("No object to read [" + theOperand.PropertyName + "] from.");
            }
            return Expression.PropertyOrField(_row, theOperand.PropertyName);
        }

        protected virtual object VisitInternal(OperandValue theOperand)
        {
            return theOperand.Value == null ? Expression.Constant(null) : Expression.Constant(theOperand.Value);
        }

        protected virtual object VisitInternal(BinaryOperator theOperator)
        {
            Expression left = Process(theOperator.LeftOperand);
            Expression right = Process(theOperator.RightOperand);
            Promote(ref left, ref right);

            Type type = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
            switch (theOperator.OperatorType)
            {
                case BinaryOperatorType.Equal:
                    return MakeEqual(left, right);
                case BinaryOperatorType.NotEqual:
                    return Expression.Not(MakeEqual(left, right));
            }

            ExpressionType comparison;
            switch (theOperator.OperatorType)
            {
                case BinaryOperatorType.Greater: comparison = ExpressionType.GreaterThan; break;
                case BinaryOperatorType.GreaterOrEqual: comparison = ExpressionType.GreaterThanOrEqual; break;
                case BinaryOperatorType.Less: comparison = ExpressionType.LessThan; break;
                // Every other operator type lands here as less-or-equal, including Plus, Minus,
                // Multiply, Divide, Modulo and the bitwise operators, which the DevExpress
                // converter builds as arithmetic or bitwise expressions instead.
                default: comparison = ExpressionType.LessThanOrEqual; break;
            }
            if (IsNumeric(type) || type == typeof(DateTime) || type == typeof(TimeSpan))
            {
                return Expression.MakeBinary(comparison, left, right);
            }
            // Other types (text, Boolean, mixed objects) compare through the default comparer, nulls first.
            Expression compare = Expression.Call(Expression.Constant(Comparer<object>.Default), "Compare", null,
                Expression.Convert(left, typeof(object)), Expression.Convert(right, typeof(object)));
            return Expression.MakeBinary(comparison, compare, Expression.Constant(0));
        }

        protected virtual object VisitInternal(GroupOperator theOperator)
        {
            Expression result = null;
            foreach (CriteriaOperator operand in theOperator.Operands)
            {
                Expression value = ToBoolean(Process(operand));
                result = result == null ? value
                    : theOperator.OperatorType == GroupOperatorType.And ? Expression.AndAlso(result, value) : Expression.OrElse(result, value);
            }
            return result ?? Expression.Constant(true);
        }

        protected virtual object VisitInternal(UnaryOperator theOperator)
        {
            // Every unary operator type becomes a logical Not in this stub, including IsNull,
            // Minus, Plus and BitwiseNot, which the DevExpress converter translates as a null
            // test, a negation, an identity and a bitwise complement.
            return Expression.Not(ToBoolean(Process(theOperator.Operand)));
        }

        protected virtual object VisitInternal(FunctionOperator theOperator)
        {
            // Only two-argument functions are accepted here, and any type other than Contains
            // becomes a string method call named after the type, as with StartsWith or EndsWith;
            // the DevExpress converter also handles other functions, such as Upper, Len or Iif,
            // with their own argument counts.
            if (theOperator.Operands.Count != 2)
            {
                throw new ArgumentException(theOperator.OperatorType + " takes two arguments.");
            }
            Expression text = ToText(Process(theOperator.Operands[0]));
            Expression part = ToText(Process(theOperator.Operands[1]));
            Expression call;
            switch (theOperator.OperatorType)
            {
                case FunctionOperatorType.Contains:
                    call = Expression.GreaterThanOrEqual(
                        Expression.Call(text, "IndexOf", null, part, Expression.Constant(StringComparison.Ordinal)), Expression.Constant(0));
                    break;
                default:
                    call = Expression.Call(text, theOperator.OperatorType.ToString(), null, part, Expression.Constant(StringComparison.Ordinal));
                    break;
            }
            Expression noText = Expression.Constant(null, typeof(string));
            return Expression.AndAlso(Expression.AndAlso(Expression.NotEqual(text, noText), Expression.NotEqual(part, noText)), call);
        }

        private static Expression MakeEqual(Expression left, Expression right)
        {
            if (left.Type == typeof(object))
            {
                return Expression.Call(typeof(object), "Equals", null, left, right);
            }
            try
            {
                return Expression.Equal(left, right);
            }
            catch (InvalidOperationException)
            {
                return Expression.Call(typeof(object), "Equals", null, Expression.Convert(left, typeof(object)), Expression.Convert(right, typeof(object)));
            }
        }

        private static void Promote(ref Expression left, ref Expression right)
        {
            if (left.Type == right.Type)
            {
                return;
            }
            if (IsNullConstant(left) || IsNullConstant(right))
            {
                Type type = IsNullConstant(left) ? right.Type : left.Type;
                if (type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                {
                    type = typeof(Nullable<>).MakeGenericType(type);
                }
                left = Convert(left, type);
                right = Convert(right, type);
                return;
            }

            Type leftType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
            Type rightType = Nullable.GetUnderlyingType(right.Type) ?? right.Type;
            Type target;
            if (leftType == rightType)
            {
                target = leftType;
            }
            else if (IsNumeric(leftType) && IsNumeric(rightType))
            {
                target = Array.IndexOf(NumericRanks, leftType) > Array.IndexOf(NumericRanks, rightType) ? leftType : rightType;
            }
            else if (leftType == typeof(string) || rightType == typeof(string))
            {
                left = ToText(left);
                right = ToText(right);
                return;
            }
            else
            {
                left = Convert(left, typeof(object));
                right = Convert(right, typeof(object));
                return;
            }
            if (target.IsValueType && (left.Type != leftType || right.Type != rightType))
            {
                target = typeof(Nullable<>).MakeGenericType(target);
            }
            left = Convert(left, target);
            right = Convert(right, target);
        }

        private static Expression Convert(Expression expression, Type type)
        {
            if (expression.Type == type)
            {
                return expression;
            }
            if (IsNullConstant(expression))
            {
                return Expression.Constant(null, type);
            }
            return Expression.Convert(expression, type);
        }

        private static Expression ToText(Expression expression)
        {
            if (expression.Type == typeof(string))
            {
                return expression;
            }
            if (IsNullConstant(expression))
            {
                return Expression.Constant(null, typeof(string));
            }
            return Expression.Call(typeof(System.Convert), "ToString", null,
                Expression.Convert(expression, typeof(object)), Expression.Constant(CultureInfo.InvariantCulture, typeof(IFormatProvider)));
        }

        private static Expression ToBoolean(Expression expression)
        {
            if (expression.Type == typeof(bool))
            {
                return expression;
            }
            if (expression.Type == typeof(bool?))
            {
                return Expression.Equal(expression, Expression.Constant(true, typeof(bool?)));
            }
            throw new InvalidOperationException("A condition of type " + expression.Type.Name + " is not true or false.");
        }

        private static bool IsNullConstant(Expression expression)
        {
            ConstantExpression constant = expression as ConstantExpression;
            return constant != null && constant.Value == null;
        }

        private static bool IsNumeric(Type type)
        {
            return Array.IndexOf(NumericRanks, type) >= 0;
        }
    }
}
