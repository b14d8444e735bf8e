/*
 * A list of email trigger error codes that can count how many of its entries equal a given code.
 * For example, the list [A, B, A] gives 2 for A.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Seagull.Data.Core;
using Seagull.Performance;
using Seagull.Performance.APM;
using Seagull.Performance.IPC;
using Seagull.Services.Services;

namespace Seagull.Integrations.Integrations
{
    class EmailTriggerIntegrationErrorCodeList : List<EmailTriggerIntegrationErrorCode>
    {
        internal int GetErrorCount(EmailTriggerIntegrationErrorCode errorCheck)
        {
            return this.Count(errorCode => errorCode == errorCheck);
        }
    }
}
