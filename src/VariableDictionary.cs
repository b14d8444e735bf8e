/*
 * Holds run variables and looks names up across four sources: runtime values computed on demand,
 * this dictionary, a shared WcfDomainCache and environment variables. SYSTEM:, GLOBAL: and LOCAL:
 * prefixes pick a single source. Writes go here or, under GLOBAL:, to the shared cache; SYSTEM:
 * and runtime names are read-only. The substitution methods wrap the base ones. They rewrite
 * legacy names, add temporary legacy-named copies and remove them afterwards. Some also set aside
 * one-level-only variables, inserting their values in a separate final pass and restoring them
 * when done.
 */
#region using

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Xml.Serialization;
using Seagull.Framework.Collections;
using Seagull.Framework.Services.Host;
using Seagull.Integrations.Properties;
using Seagull.Framework.Serialization;
using Seagull.Framework;
using Seagull.Framework.Templates;

#endregion using

namespace Seagull.Integrations
{
    public class VariableDictionary : DynamicConcurrentDictionary
    {
        const string _sSystem = "SYSTEM";
        const string _sGlobal = "GLOBAL";
        const string _sLocal = "LOCAL" ;
 

        /// <summary>
        /// For back compatibility of xml data, we require a constructor that uses a different 
        ///  xml tag name when deserializing the dictionary.
        /// </summary>
        public VariableDictionary(string itemXmlTagName) : base(itemXmlTagName) { }

        public VariableDictionary() {}

        /// <summary>
        /// If set to true, then a KeyNotFoundException will be thrown when a dynamic member lookup
        ///  names a variable that is not found.
        /// </summary>
        public bool ThrowExceptionIfNameNotFound { get; set; }
        
        [XmlIgnore]
        public override object this[string variableName]
        {
            get
            {
                // An empty or null name throws; a name found nowhere reads as null.
                if (string.IsNullOrEmpty(variableName))
                    throw new ArgumentOutOfRangeException();

                object value;
                return TryGetValue(variableName, out value)? value : null;  
            }
            set
            {
                if (string.IsNullOrEmpty(variableName))
                    throw new ArgumentOutOfRangeException();

                string prefix;

                // A recognised prefix routes the write and is stripped: "Global:Count" stores
                // Count in the shared cache, "LOCAL:Count" stores it here. Other names fall
                // through unchanged.
                if ((prefix = ExtractVariablePrefix(ref variableName)) != null)
                {
                    switch(prefix)
                    {
                        case _sSystem:
                            throw new InvalidOperationException(string.Format(Resources.Msg_VariableDictionary_VariableIsReadOnly, _sSystem + ":" + variableName));
                        case _sGlobal:
                            WcfDomainCache.SetValue(variableName, value);                            
                            return;
                        case _sLocal:
                            this.Dictionary[variableName] = value;
                            return;
                    }
                }
            
                string runTimeVarValue;
       
                // Unprefixed writes to runtime names are refused, since unprefixed reads always
                // return the computed value first.
                if (GetRunTimeVariableValue(variableName, out runTimeVarValue))
                    throw new InvalidOperationException(string.Format(Resources.Msg_VariableDictionary_VariableIsReadOnly, variableName));  
                
                this.Dictionary[variableName] = value;
            }
        }

        public override  bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Always reports success to the binder: a missing name throws KeyNotFoundException or
            // yields the default of the requested type.
            if (!TryGetValue(binder.Name, out result))
            {
                if (ThrowExceptionIfNameNotFound)
                    throw new KeyNotFoundException(string.Format(Resources.Msg_VariableNotFound, binder.Name));
                else
                    result = GetDefault(binder.ReturnType);
            }
            return true;            
        }

        public override bool TryGetValue(string variableName, out object value)
        {
            value = null;
            try
            {
                string prefix;

                // A prefix limits lookup to one source: SYSTEM: the environment, GLOBAL: the
                // shared cache, LOCAL: this dictionary.
                if ((prefix = ExtractVariablePrefix(ref variableName)) != null)
                {
                    switch (prefix)
                    {
                        case _sSystem:
                            value = Environment.GetEnvironmentVariable(variableName);
                            return (value != null);
                        case _sGlobal:
                            return WcfDomainCache.TryGetValue(variableName, out value);                            
                        case _sLocal:
                            return this.Dictionary.TryGetValue(variableName, out value);
                    }
                }

                // Unprefixed order is runtime values, this dictionary, the shared cache, then
                // environment. A local variable therefore hides a global or environment one of the
                // same name, but never a runtime one.
                string runTimeVarValue;

                if (GetRunTimeVariableValue(variableName, out runTimeVarValue))
                {
                    value = runTimeVarValue;
                    return true;
                }

                if (this.Dictionary.TryGetValue(variableName, out value))
                    return true;
                
                if (WcfDomainCache.TryGetValue(variableName, out value))                
                    return true;
                
                value = Environment.GetEnvironmentVariable(variableName);
                return (value != null);
                
            }
            finally
            {
                // Runs on every exit, so each value handed out, found or not, passes through
                // ToNonSerializableStringObject.
                value = value.ToNonSerializableStringObject();
            }

        }
        /// <summary>
        /// This method corrects legacy variable names in the text, calls the base class's Substitute
        ///  and returns the substituted text.
        /// </summary>
        public override string Substitute(string text)
        {
            // The legacy copies live only for the base call and are removed even if it throws.
            List<string> legacyVarNames = AddLegacyVariables();
            try
            {
                return base.Substitute(VariableNames.CorrectLegacyNames(text));
            }
            finally 
            { RemoveVariables(legacyVarNames); } 
        
        }
        public override object SubstituteToObjectValue(string text)
        {
            // String-valued one-level-only variables are held out of the main pass and substituted
            // alone afterwards, only into a string result. The finally block restores them and
            // drops the legacy copies.
            DynamicConcurrentDictionary nonLocalVars = RemoveOneLevelOnlyStringValuedVariables();
            List<string> legacyVarNames = AddLegacyVariables();           
            try
            {
                object value = base.SubstituteToObjectValue(VariableNames.CorrectLegacyNames(text));
                return (value is string) ? nonLocalVars.Substitute(value as string, true) : value;
            }
            finally
            {
                RemoveVariables(legacyVarNames);
                base.MergeFrom(nonLocalVars);               
            }           
        }

        /// <summary>
        /// Returns true if the variable is a default runtime variable that gets its value at runtime.
        /// </summary>
        public static bool IsRunTimeVariable(string variableName)
        {
            // Lists the same twelve names that GetRunTimeVariableValue computes.
            switch (variableName)
            {
                case VariableNames.CurrentDate:
                case VariableNames.CurrentDateYear:
                case VariableNames.CurrentDateMonth:
                case VariableNames.CurrentDateDay:
                case VariableNames.CurrentTime:
                case VariableNames.CurrentTimeHour:
                case VariableNames.CurrentTimeMinute:
                case VariableNames.CurrentTimeSeconds:
                case VariableNames.DefaultPrinterName:
                case VariableNames.ComputerName:
                case VariableNames.UserName:
                case VariableNames.ApplicationName:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if the variable is a default runtime variable that gets its value at runtime and the value.
        /// </summary>
        public bool GetRunTimeVariableValue(string variableName, out string value)
        { 
            // Values are read at each call; dates and times come from DateTime.Now, with the short
            // date and long time formatted for the current culture.
            switch (variableName)
            {
                case VariableNames.CurrentDate:
                    value = DateTime.Now.ToShortDateString();
                    return true;
                case VariableNames.CurrentDateYear:
                    value = DateTime.Now.Year.ToString();
                    return true;
                case VariableNames.CurrentDateMonth:
                    value = DateTime.Now.Month.ToString();
                    return true;
                case VariableNames.CurrentDateDay:
                    value = DateTime.Now.Day.ToString();
                    return true;
                case VariableNames.CurrentTime:
                    value = DateTime.Now.ToLongTimeString();
                    return true;
                case VariableNames.CurrentTimeHour:
                    value = DateTime.Now.Hour.ToString();
                    return true;
                case VariableNames.CurrentTimeMinute:
                    value = DateTime.Now.Minute.ToString();
                    return true;
                case VariableNames.CurrentTimeSeconds:
                    value = DateTime.Now.Second.ToString();
                    return true;
                case VariableNames.DefaultPrinterName:
                    // A failed printer lookup still counts as found, with the exception message as
                    // the value; break leads to return true below.
                    try { value = PrinterHelper.GetDefaultPrinterName(); }
                    catch (Exception ex)
                    { value = ex.Message; }
                    break;  
                case VariableNames.ComputerName:
                    value = Environment.MachineName; 
                    return true;                 
                case VariableNames.UserName:
                    value = string.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName);
                    return true;                
                case VariableNames.ApplicationName:
                    value = AppDomain.CurrentDomain.FriendlyName;
                    return true;
                default:
                    // Any other name is not a runtime variable and gets an empty string.
                    value = string.Empty;
                    return false;
            }
            return true;
        }


        public string SubstituteTwice(string text)
        {
            DynamicConcurrentDictionary nonLocalVars = RemoveOneLevelOnlyStringValuedVariables();
            List<string> legacyVarNames = AddLegacyVariables();
            try
            {
                string resultText = VariableNames.CorrectLegacyNames(text);
                // Two passes expand one level of nesting. If A's value refers to B, the first pass
                // leaves B's reference and the second puts in B's value. One-level-only variables
                // are kept out of both passes and substituted once at the end.
                for (int i = 0; i < 2; i++)
                    resultText = base.Substitute(resultText);
                return nonLocalVars.Substitute(resultText);
            }
            finally
            {
                RemoveVariables(legacyVarNames);
                base.MergeFrom(nonLocalVars);
            }
        }

        public DynamicConcurrentDictionary RemoveOneLevelOnlyStringValuedVariables()
        {
            DynamicConcurrentDictionary removed_dict = new DynamicConcurrentDictionary();
            // Only string values are moved out; other types stay for normal substitution. The
            // substitution methods merge the result back in their finally blocks.
            foreach (string key in VariableNames.OneLevelOnlyVariableNames)
            {
                if (Dictionary.ContainsKey(key) &&  Dictionary[key] is string)
                {
                    object val;
                    Dictionary.TryRemove(key, out val);
                    removed_dict[key] = val as string;
                }
            }
            return removed_dict;
        }

        private string ExtractVariablePrefix(ref string variableName)
        {
            // Only text before the first colon counts, case-insensitively. "system:PATH" gives
            // SYSTEM and name PATH. "C:\temp", or a name without a colon, gives an empty prefix
            // and an unchanged name.
            int colonIndex = variableName.IndexOf(':');
            if (colonIndex < 0)
                return string.Empty;
           
            string prefix = variableName.Substring(0, colonIndex).ToUpper();
            if(prefix != _sSystem && prefix != _sGlobal && prefix != _sLocal)
                return string.Empty;

            variableName = variableName.Substring(colonIndex + 1);
            return prefix;
        } 
          
        private List<string> AddLegacyVariables()
        {
            List<string> modifiedDictElements = new List<string>();
            foreach (string sLegacyVarName in VariableNames._LegacyCompatibleToNewNamesTable.Keys)
            {               
                // Legacy names are stored without spaces. A copy is added only when the new name
                // exists and the legacy one is unset, and only added names are returned, so later
                // removal touches just these copies.
                string legacyVarName = sLegacyVarName.Replace(" ", "");
                string newVarName = VariableNames._LegacyCompatibleToNewNamesTable[sLegacyVarName];
                if (Dictionary.ContainsKey(newVarName) && !Dictionary.ContainsKey(legacyVarName))
                {
                    Dictionary[legacyVarName] = Dictionary[newVarName];
                    modifiedDictElements.Add(legacyVarName);
                }
            }
            return modifiedDictElements;
        }

        private void RemoveVariables(List<string> variablesList)
        {
            foreach (string varName in variablesList)
            {
                object value;
                Dictionary.TryRemove(varName, out value);
            }
        }
    }
}
