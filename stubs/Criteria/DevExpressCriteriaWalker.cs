// Stand-in for the framework's criteria walker (Seagull.Framework.Utility.DevExpressCriteriaWalker), which is
// not available here: visits every node of a criteria tree, parents before their operands.
using System;
using System.Collections.Generic;
using DevExpress.Data.Filtering;

namespace Seagull.Framework.Utility
{
    public class DevExpressCriteriaWalker
    {
        /// <summary>
        /// Called for each node with the walker, the node and the arguments given to <see cref="Walk"/>.
        /// Returning true skips the node's operands.
        /// </summary>
        public Func<DevExpressCriteriaWalker, CriteriaOperator, object[], bool> OnVisit { get; set; }

        public void Walk(CriteriaOperator criteria, params object[] args)
        {
            if (ReferenceEquals(criteria, null) || (OnVisit != null && OnVisit(this, criteria, args)))
            {
                return;
            }
            foreach (CriteriaOperator operand in GetOperands(criteria))
            {
                Walk(operand, args);
            }
        }

        private static IEnumerable<CriteriaOperator> GetOperands(CriteriaOperator criteria)
        {
            if (criteria is BinaryOperator)
            {
                return new[] { ((BinaryOperator)criteria).LeftOperand, ((BinaryOperator)criteria).RightOperand };
            }
            if (criteria is UnaryOperator)
            {
                return new[] { ((UnaryOperator)criteria).Operand };
            }
            if (criteria is GroupOperator)
            {
                return ((GroupOperator)criteria).Operands;
            }
            if (criteria is FunctionOperator)
            {
                return ((FunctionOperator)criteria).Operands;
            }
            return new CriteriaOperator[0];
        }
    }
}
