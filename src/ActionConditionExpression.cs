/*
 * Describes a condition expression and translates its variable type list between key/type pairs
 * and a flat text form. ToVariableDataTypeString writes the pairs as text that
 * ToVariableDataTypeEnumerable can read back. IsEmptyCriteria decides whether the expression
 * counts as having no condition at all.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Seagull.Framework;
using Seagull.Framework.Utility;

namespace Seagull.Integrations
{
    /// <summary>
    /// 表示操作条件表达式。
    /// </summary>
    [Serializable]
    public class ActionConditionExpression
    {
        /// <summary>
        /// 创建当前类的新实例。
        /// </summary>
        public ActionConditionExpression()
        {
            // This matches the DefaultValue on Language, so XmlSerializer leaves the attribute out
            // for Criteria, and an instance deserialized without it still reads as Criteria.
            Language = ActionConditionLanguage.Criteria;
        }

        /// <summary>
        /// 条件表达式。
        /// </summary>
        [XmlElement]
        public string Expression { get; set; }

        /// <summary>
        /// 变量数据类型字符串。
        /// </summary>
        [XmlElement("VariableDataTypes")]
        [DefaultValue(StringUtility.EmptyString)]
        public string VariableDataTypeString { get; set; }

        /// <summary>
        /// 将 <see cref="VariableDataTypeDictionary" /> 的可枚举对象转换为字符串形式。
        /// </summary>
        public static string ToVariableDataTypeString(IEnumerable<KeyValuePair<string, VariableDataType>> variableDataTypeEnumerable)
        {
            // Distinct drops only pairs equal in both key and value. Sorting by key and then by
            // value gives the same text for the same set whatever the input order.
            var collection = variableDataTypeEnumerable.Distinct().OrderBy(pair => pair.Key).ThenBy(pair => pair.Value);
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, VariableDataType> keyValuePair in collection)
            {
                // A comma goes only between entries, so an empty input gives an empty string.
                if (sb.Length > 0) sb.Append(",");
                // Each entry is written as "(key:TypeName)". For example, keys "b" and "a" come
                // out as "(a:…),(b:…)".
                sb.Append(string.Format("({0}:{1})", keyValuePair.Key, keyValuePair.Value));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 将字符串形式转换为 <see cref="VariableDataTypeDictionary" /> 的可枚举对象。
        /// </summary>
        /// <param name="variableDataTypeString"></param>
        /// <returns></returns>
        public static IEnumerable<KeyValuePair<string, VariableDataType>> ToVariableDataTypeEnumerable(string variableDataTypeString)
        {
            // A null or whitespace string yields no pairs. Because this is an iterator, parsing
            // happens only when the caller enumerates the result.
            if (!string.IsNullOrWhiteSpace(variableDataTypeString))
            {
                var variableDataType = variableDataTypeString.Split(',');
                foreach (string text in variableDataType)
                {
                    VariableDataType vdt;
                    string key;
                    try
                    {
                        // Leading '(' and trailing ')' are trimmed before splitting on ':'. A key
                        // or value that contains ',' or ':' therefore cannot be read back.
                        string[] variableDataTypeFields = text.TrimStart('(').TrimEnd(')').Split(':');
                        // An entry that does not split into exactly two parts is skipped without
                        // an error.
                        if (variableDataTypeFields.Length != 2) continue;
                        key = variableDataTypeFields[0].RemoveEnclosingChars('%');
                        // Enum.Parse throws on a name it does not know. The catch below turns that
                        // into skipping this entry.
                        vdt = (VariableDataType)Enum.Parse(typeof(VariableDataType), variableDataTypeFields[1]);
                    }
                    catch
                    {
                        continue;
                    }
                    // Only successfully parsed entries are yielded, so malformed entries vanish
                    // silently instead of stopping the whole list.
                    yield return new KeyValuePair<string, VariableDataType>(key, vdt);
                }
            }
        }

        /// <summary>
        /// 条件表达式的语言类型。
        /// </summary>
        [DefaultValue(ActionConditionLanguage.Criteria)]
        [XmlAttribute]
        public ActionConditionLanguage Language { get; set; }

        /// <summary>
        /// 变量字典。
        /// </summary>
        [XmlIgnore]
        internal VariableDictionary VariableDictionary { get; set; }

        /// <summary>
        /// 判断条件为空值，既等效于“无条件”。
        /// </summary>
        /// <returns></returns>
        public bool IsEmptyCriteria()
        {
            // 条件表达式为空，且类型为Criteria
            if (Language == ActionConditionLanguage.Criteria)
            {
                // Other languages never count as empty, even with a blank expression.
                if (string.IsNullOrWhiteSpace(Expression)) return true;
                // The two literal forms "()" and "Not ()" are also treated as no condition.
                if (Expression == "()" || Expression == "Not ()") return true;
            }
            return false;
        }
    }
}
