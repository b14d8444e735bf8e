/*
 * An exception that carries an error code. Its message joins the given text and the inner
 * exception's flattened message. For example, "Login failed..." with inner "Timeout" reads "Login
 * failed. Timeout.", each part ending in one period.
 */
using System;
using Seagull.Framework.Extensions;

namespace Seagull.Integrations.Integrations
{
  class EmailTriggerIntegrationException : Exception
  {
    internal EmailTriggerIntegrationErrorCode ErrorCode { get; set; }
    internal EmailTriggerIntegrationException(EmailTriggerIntegrationErrorCode errorCode, String message, Exception ex) :
      base(string.Format("{0} {1}", message.TrimEnd('.') + ".", ex.FlattenMessage()))
    {
      ErrorCode = errorCode;
    }
    public override string Message
    {
      get
      {
        return base.Message.TrimEnd('.') + ".";
      }
    }
  }

}
