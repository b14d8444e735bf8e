/*
 * Represents data as a set of key/value variables and renders them as a URL-encoded query string,
 * with optional variable substitution. It keeps no single value: Value and ValueBytes read as
 * null, and setting either throws.
 */
using System;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using Seagull.Framework.Serialization;

namespace Seagull.Integrations
{
    [Serializable]
    public class WebUrlDataSystem : DataSystem
    {
        #region Public Overrided Properties

        public override byte[] ValueBytes
        {
            get { return null; }
            // No raw value is stored, so assignment is rejected.
            set { throw new InvalidOperationException("Set 'ValueByates' is not supported in WebUrlDataTarget"); }
        }

        public override SerializableString Value
        {
            get { return null; }
            set { throw new InvalidOperationException("Set 'Value' is not supported in WebUrlDataTarget"); }
        }

        #endregion

        #region Public Overrided Methods

        /// <summary>
        /// Throws on the first variable whose value is null and names its key. Keys are not
        /// checked.
        /// </summary>
        public override void Validate()
        {
            foreach (var variable in Variables)
            {
                if (variable.Value == null)
                {
                    throw new Exception(string.Format("Null value is not allowed for variable '{0}'.", variable.Key));
                }
            }
        }

        /// <summary>
        /// Level 0 uses the text as it stands, level 1 substitutes once and level 2 twice; any
        /// other level throws. For example, a→"x y" and b→"1" give "a=x+y&amp;b=1", because
        /// UrlEncode turns a space into '+'.
        /// </summary>
        public override string ToStringValue(VariableDictionary variableDictionary, int variableSubstituteLevel, System.Threading.CancellationToken cancelToken)
        {
            if (variableSubstituteLevel < 0 || variableSubstituteLevel > 2)
            {
                throw new ArgumentOutOfRangeException("variableSubstituteLevel");
            }

            StringBuilder stringBuilder = new StringBuilder();
            foreach (var variable in Variables)
            {
                string key = variable.Key;
                string value = variable.Value;

                // With a null dictionary, keys and values are used unchanged at every level.
                if (variableDictionary != null && variableSubstituteLevel > 0)
                {
                    key = variableSubstituteLevel == 2 ? variableDictionary.SubstituteTwice(key) : variableDictionary.Substitute(key);
                    value = variableSubstituteLevel == 2 ? variableDictionary.SubstituteTwice(value) : variableDictionary.Substitute(value);
                }

                var format = (stringBuilder.Length == 0 ? "" : "&") + "{0}={1}";
                stringBuilder.AppendFormat(format, HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(value));
            }

            return stringBuilder.ToString();
        }

        #endregion

        /// <summary>
        /// Starts with an empty dictionary, so Validate and ToStringValue can enumerate it without
        /// a null check.
        /// </summary>
        public WebUrlDataSystem()
        {
            Variables = new SerializableStringDictionary();
        }

        #region Public Properties

        [XmlElement]
        public SerializableStringDictionary Variables { get; set; }

        #endregion

    }
}
