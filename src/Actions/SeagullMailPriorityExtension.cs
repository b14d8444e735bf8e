/*
 * Converts the local MailPriority enum to System.Net.Mail.MailPriority by a numeric cast, so each
 * defined member must share its underlying value with the matching system member.
 */
using Seagull.Framework.Extensions;

namespace Seagull.Integrations.Actions
{
    #region internal static class SeagullMailPriorityExtension
    /// <summary>
    /// Seagull MailPriority 擴充。
    /// </summary>
    internal static class SeagullMailPriorityExtension
    {
        /// <summary>
        /// 將 Seagull MailPriority 轉換成 System.Net.Mail.MailPriority。
        /// </summary>
        /// <param name="mailPriority">MailPriority。</param>
        /// <returns>對應的 System.Net.Mail.MailPriority。</returns>
        internal static System.Net.Mail.MailPriority ToSystemMailPriority(this MailPriority mailPriority)
        {
            try
            {
                // An undefined value throws here, and any exception falls back to Normal. For
                // example, (MailPriority)99 becomes Normal rather than an out-of-range cast.
                mailPriority.ThrowIfNotDefined<MailPriority>();
                return (System.Net.Mail.MailPriority)mailPriority;
            }
            catch
            {
                return System.Net.Mail.MailPriority.Normal;
            }
        }
    }
    #endregion
}
