/*
 * A plain key/value pair of strings with no behaviour of its own.
 */
using System.Xml.Serialization;
using Seagull.Framework;

namespace Seagull.Integrations
{
  public class Parameter
  {
    public string Key { get; set; }
    public string Value { get; set; }
  }
}
