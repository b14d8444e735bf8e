using Seagull.Framework.Utility;
using System;
using System.Linq;

namespace Seagull.Integrations {
    public static class VariableDataTypeExtension {

        /// <summary>
        /// Only Decimal maps to decimal; Text and any other value, including an undefined enum
        /// value, map to string.
        /// </summary>
        public static Type ToClrType(this VariableDataType variableDataType) {

            switch (variableDataType) {

                case VariableDataType.Decimal:
                    return typeof(decimal);

                case VariableDataType.Text:
                default:
                    return typeof(string);
            }
        }
        /// <summary>
        /// The round trip does not keep the type: int becomes Decimal, which maps back to decimal.
        /// </summary>
        public static VariableDataType ToVariableDataType(this Type clrType) {

            // check if it's one of the Numeric types
            if (TypeExtensions.NumericTypes.Contains(clrType)) {
                return VariableDataType.Decimal;   // no integer type avaialble, Decimal allows more than Int16, Int32, Int64
            }

            // no data common type available to support all other types,
            // including String, Char, Byte, Boolean, Array, any UDT etc.
            return VariableDataType.Text;
        }
    }
}
