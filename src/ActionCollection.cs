/*
 * A list of integration actions whose string indexer returns the first action whose Name matches
 * exactly, or null when none does.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Seagull.Framework.Extensions;
using System.Net.NetworkInformation;

namespace Seagull.Integrations
{
  public class ActionCollection:List<IntegrationAction>
  {
    public IntegrationAction this[string name]
    {
      get
      {
        foreach (IntegrationAction action in this)
          if (action.Name == name)
            return action;
        return null;
      }
    }
  }
}
