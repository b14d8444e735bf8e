/*
 * Turns incoming text into variables in a VariableDictionary. SaveToVariables first substitutes
 * existing variables into the text. If DataInSoapMessage is set, it then replaces the text with
 * the inner XML of the SOAP Body. It stores the resulting text under the given name, if there is
 * one, and finally parses it according to ContentDataType. The XML form is read as a
 * Variables/Variable list and the JSON form as a flat object. Each parsed entry is added as a
 * variable, with a warning logged when the name already exists. Unstructured content is only
 * stored, and ShouldSerialize reports whether either setting differs from its default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using Seagull.Integrations.Properties;
using Seagull.Framework.Extensions;
using System.Web.Script.Serialization;
using Log = Seagull.Framework.Logging.Log;

namespace Seagull.Integrations
{
    [Serializable]
    [XmlRoot("ContentData")]
    public class ContentData
    {
        /// <summary>
        /// Static, so one logger is shared by every instance and used for the overwrite warnings.
        /// </summary>
        private static Log _log = new Log();
        /// <summary>
        /// The two envelope namespaces accepted by ParseSoapContentData, for SOAP 1.1 and SOAP 1.2
        /// respectively.
        /// </summary>
        public const string Soap11URI = @"http://schemas.xmlsoap.org/soap/envelope/";
        public const string Soap12URI = @"http://www.w3.org/2003/05/soap-envelope";

        [XmlAttribute]
        [DefaultValue(ContentDataType.Unstructured)]
        public ContentDataType ContentDataType { get; set; }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool DataInSoapMessage { get; set; }

        /// <summary>
        /// Resets both settings to the values their DefaultValue attributes declare; the
        /// constructor calls it.
        /// </summary>
        public void InitializeProperties_ContentData()
        {
            ContentDataType = ContentDataType.Unstructured;
            DataInSoapMessage = false;
        }

        /// <summary>
        /// True when either setting differs from its default, for example Unstructured with
        /// DataInSoapMessage false gives false.
        /// </summary>
        public bool ShouldSerialize()
        {
            return ContentDataType != ContentDataType.Unstructured || DataInSoapMessage;
        }

        public ContentData()
        {
            InitializeProperties_ContentData();
        }

        /// <summary>
        /// Save Content Data to Variable Dictionary. 
        /// </summary>
        public void SaveToVariables(string contentData, VariableDictionary variables, string variableName)
        {
            // Null content is always ignored. An empty string is ignored only for structured
            // types, so empty Unstructured content still goes on and is stored as an empty
            // variable.
            if (contentData == null || (ContentDataType != ContentDataType.Unstructured && contentData == ""))
            {
                return;
            }

            // This check comes after the early return, so null variables with null content returns
            // quietly instead of throwing.
            if (variables == null)
            {
                throw new ArgumentNullException("variables", "[Content Data] Variable Dictionary is NULL");
            }

            
            // Substitute variables
            contentData = variables.Substitute(contentData) ?? "";
            

            // Unwrapping happens after substitution, so substituted values become part of the XML
            // that is checked. From here on, both the stored variable and the parsed data use the
            // Body's inner XML rather than the whole envelope.
            if (DataInSoapMessage)
            {
                contentData = ParseSoapContentData(contentData);
            }

            // The whole text is stored before parsing. A parsed entry with the same name comes
            // later and triggers the overwrite warning.
            if (!string.IsNullOrEmpty(variableName))
            {
                variables.Add(variableName, (object)contentData);
            }

            // Unstructured matches no case, so nothing beyond the stored text is added.
            switch (ContentDataType)
            {
                case ContentDataType.XmlVariables:
                    ParseXmlContentData(contentData, variables);
                    break;
                case ContentDataType.JsonVariables:
                    ParseJsonContentData(contentData, variables);
                    break;
            }
        }

        /// <summary>
        /// if fileContent is a XmlVariables, parse it and add to variable dictionary
        /// </summary>
        private void ParseXmlContentData(string xmlString, VariableDictionary variables)
        {
            string str = String.Empty;
            string val = String.Empty;
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            doc.XmlResolver = null;
            doc.LoadXml(xmlString);
            // The path is relative to the document, so the root element must be Variables with
            // Variable children. Any other shape yields no nodes and adds nothing.
            XmlNodeList varList = doc.SelectNodes("Variables/Variable");

            foreach (XmlNode node in varList)
            {
                val = node.ValueString();
                str = node.GetAttributeValue<string>("Name", "en-US");

                // Nodes without a Name attribute, or with an empty one, are skipped.
                if (!string.IsNullOrEmpty(str))
                {
                    if (variables.Contains(str))
                    {
                        _log.Warning(String.Format("%{0}% is overwritten when %{0}% already exists in variable dictionary.", str));
                    }

                    variables.Add(str, val);
                }
            }
        }

        /// <summary>
        /// Check content data is a soap type, read it in correct format
        /// </summary>
        private string ParseSoapContentData(string soapString)
        {
            string str = string.Empty;
            string prefix = string.Empty;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(soapString);
            XmlNode rootDoc = null;
            int i;
            // Takes the first element child of the document, skipping the XML declaration,
            // comments and similar nodes.
            for (i = 0; i < doc.ChildNodes.Count; i++)
            {
                if (doc.ChildNodes[i].NodeType == XmlNodeType.Element)
                {
                    rootDoc = doc.ChildNodes[i];
                    break;
                }
            }

            if (rootDoc == null)
            {
                throw new ArgumentException(Resources.Msg_ContentDataType_SoapNoElementNode);
            }

            string name = rootDoc.Name;
            // The root must be prefixed. For "soap:Envelope", pos is 4 and p is 5, so the local
            // part is "Envelope" and the prefix is "soap".
            int pos = rootDoc.Name.IndexOf(":");

            if (pos == -1)
            {
                throw new ArgumentException(Resources.Msg_ContentDataType_SoapFirstElementNotNamespaceQualified);
            }

            int p = pos + 1;
            string envelope = name.Substring(p, name.Length - p);

            if (envelope != "Envelope")
            {
                throw new ArgumentException(Resources.Msg_ContentDataType_SoapEnvelopeIsNotOnTheTop);
            }

            prefix = name.Substring(0, pos);
            // The prefix is resolved on the root node, and the namespace it maps to must be one of
            // the two SOAP constants.
            str = rootDoc.GetNamespaceOfPrefix(prefix);

            if (str != Soap12URI && str != Soap11URI)
            {
                throw new ArgumentException(String.Format(Resources.Msg_ContentDataType_NamespaceIsInvalid, str));
            }

            bool throwException = false;
            XmlNode body = null;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace(prefix, str);

            // One child must be the Body. With two children, the first must be prefix:Header and
            // the second is taken as the Body. More than two children are allowed only for SOAP
            // 1.1, and still only the first two are checked.
            if (rootDoc.ChildNodes.Count == 1)
            {
                body = rootDoc.ChildNodes[0];
            }
            else if (rootDoc.ChildNodes.Count == 2 || (rootDoc.ChildNodes.Count > 2 && str == Soap11URI))
            {
                if (rootDoc.ChildNodes[0].Name != prefix + ":Header")
                {
                    throwException = true;
                }

                body = rootDoc.ChildNodes[1];
            }
            else
            {
                throwException = true;
            }

            if (throwException)
            {
                throw new ArgumentException(Resources.Msg_ContentDataType_InvalidEnvelopeChild);
            }

            // The Body must use the same prefix as the envelope; a Body written with another
            // prefix for the same namespace is rejected.
            if (body.Name != prefix + ":Body")
            {
                throw new ArgumentException(Resources.Msg_ContentDataType_SoapBodyNotFound);
            }

            // Returns the payload without the Body tags. An envelope whose Body holds
            // <Variables>...</Variables> yields just that element, which the XmlVariables parse
            // can then read.
            return body.InnerXml;
        }

        /// <summary>
        /// if fileContent is a JsonVariables, parse it and add to variable dictionary
        /// </summary>
        private void ParseJsonContentData(string jsonString, VariableDictionary variables)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            
            // Expects a single JSON object whose values map to strings; each key becomes a
            // variable name.
            Dictionary<string, string> pairs = serializer.Deserialize<Dictionary<string, string>>(jsonString);

            // Entries are added in dictionary order, and each key already present is logged before
            // it is replaced.
            foreach (KeyValuePair<string, string> pair in pairs)
            {
                if (variables.Contains(pair.Key))
                {
                    _log.Warning(String.Format("%{0}% is overwritten when %{0}% already exists in variable dictionary.", pair.Key));
                }

                variables.Add(pair.Key, pair.Value);
            }
        }
    }
}
