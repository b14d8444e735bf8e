/*
 * Holds one named query prompt value with its prompt text and default reply as XML attributes,
 * each omitted from the XML when empty.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
	[Serializable]
	public class QueryPromptData
	{
		[DefaultValue("")]
		[XmlAttribute]
		public string Name { get; set; }

		[DefaultValue("")]
		[XmlAttribute]
		public string Value { get; set; }

		[XmlAttribute]
		[DefaultValue("")]
		public string UserPrompt { get; set; }

		[XmlAttribute]
		[DefaultValue("")]
		public string DefaultReply { get; set; }
	}
}
