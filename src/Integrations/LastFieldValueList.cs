/*
 * Collects last-entered field values with lookups by variable name or field name. Each lookup
 * returns the first item whose name matches exactly and case-sensitively, or the type's default
 * when none does, so later duplicates are never found.
 */
using System;
using System.Collections.Generic;

namespace Seagull.Integrations.Integrations
{
    #region LastFieldValueList
    /// <summary>
    /// 最後一次輸入的欄位值集合。
    /// </summary>
    [Serializable]
    public class LastFieldValueList : List<LastFieldValueItem>
    {
        /// <summary>
        /// Appends a new item without checking for an existing name.
        /// </summary>
        public void Add(string variableName, string fieldName, string defaultValue)
        {
            this.Add(new LastFieldValueItem(variableName, fieldName, defaultValue));
        }

        public LastFieldValueItem FindByVariableName(string variableName)
        {
            return this.Find(x => x.VariableName == variableName);
        }

        public LastFieldValueItem FindByFieldName(string fieldName)
        {
            return this.Find(x => x.FieldName == fieldName);
        }
    }
    #endregion
}
