using System.Collections.Generic;

namespace Seagull.Integrations
{
    /// <summary>
    /// A trigger or action that puts a record set into a variable, with the fields it holds.
    /// </summary>
    public interface IRecordSetFieldsProvider
    {
        /// <summary>
        /// Gets the fields of this recordset provider.
        /// </summary>
        List<VariableInfo> FieldVariables { get; }

        /// <summary>
        /// Gets the variable name of the recordset of this provider.
        /// </summary>
        string RecordSetVariableName { get; }
    }
}
