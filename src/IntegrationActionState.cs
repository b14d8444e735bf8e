using System;
using System.Xml;
using System.Xml.Serialization;
using Seagull.Framework;
using Seagull.Framework.Serialization;
using Seagull.Framework.Utility;

namespace Seagull.Integrations
{
    /// <summary>
    /// 表示操作的状态以及这个状态所设定的变量和字段。
    /// </summary>
    /// <remarks>
    /// 根据当前类的定义，操作可以持久化，状态中最重要数据是变量和字段。
    /// 操作暂时并不一定支持持久化，取决于实际操作类的实现，除非后续有改进。
    /// </remarks>
    [Serializable]
    [XmlRoot("IntegrationActionState")]
    public class IntegrationActionState
    {
        /// <summary>
        /// 创建当前类的新实例。
        /// </summary>
        public IntegrationActionState()
        {
            // Both collections start empty, so Fields and State are not null on a new instance.
            Fields = new VariableDictionary();
            State = new VariableDictionary();
        }

        /// <summary>
        /// 获取或设置操作持久化后的 Xml 数据。
        /// </summary>
        [XmlElement]
        public SerializableString IntegrationActionPropertiesXml { get; set; }

        /// <summary>
        /// 获取或设置操作字段集合。
        /// </summary>
        [XmlElement]
        public VariableDictionary Fields { get; set; }

        /// <summary>
        /// 获取或设置操作状态集合。
        /// </summary>
        [XmlElement]
        public VariableDictionary State { get; set; }

        /// <summary>
        /// 将操作属性状态转换为 Xml 字符串传输的形式。
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // The result can be read back with FromXML<IntegrationActionState>.
            return Serializer.ToString(this);
        }

        /// <summary>
        /// 将操作状态从 Xml 字符串中还原为对象。
        /// </summary>
        /// <typeparam name="T">状态对象的类型。</typeparam>
        /// <param name="xml">Xml 字符串。</param>
        /// <returns></returns>
        public static T FromXML<T>(string xml) where T : new()
        {
            // Null and empty strings are rejected here; whitespace-only text still reaches the
            // serializer.
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("The xml string must not be empty or null.");
            }
            // T need not be IntegrationActionState; any type with a parameterless constructor is
            // accepted.
            return Serializer.FromString<T>(xml);
        }
    }
}
