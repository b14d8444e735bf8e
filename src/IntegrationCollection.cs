/*
 * A list of integrations with a name indexer that returns the first integration whose Name equals
 * the string, or null.
 */
using Seagull.Framework;
using System.Collections.Generic;

namespace Seagull.Integrations
{
  public class IntegrationCollection : List<Integration>
  {
    public IntegrationAction this[string name]
    {
      get
      {
        foreach(Integration currentIntegration in this)
        {
          if (currentIntegration.Name == name)
            return currentIntegration;
        }
        return null;
      }
    }
  }
}
