/*
 * An action group that carries its IntegrationFile, which XML serialization leaves out.
 */
using System;
using System.Xml.Serialization;

namespace Seagull.Integrations
{
  [Serializable]
  public class IntegrationFileActionGroup : ActionGroup
  {
    [XmlIgnore]
    public IntegrationFile IntegrationFile
    {
      get;set;
    }

  }
}
