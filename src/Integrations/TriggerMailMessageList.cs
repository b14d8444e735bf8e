/*
 * Filters a list of trigger mail messages by subject into a new list, keeping the source list
 * unchanged and preserving message order.
 */
using OpenPop.Pop3;
using OpenPop.Pop3.Exceptions;
using Seagull.Framework.Net;
using Seagull.Framework.Utility;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading;

using OpenPopMessage = OpenPop.Mime.Message;
using OpenPopMessageHeader = OpenPop.Mime.Header.MessageHeader;
using Properties_Resources = Seagull.Integrations.Properties.Resources;
using ThreadingTimer = System.Threading.Timer;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// GetMatchedMessages treats the subject as a regex or converts it from a wildcard pattern, and
    /// matches case-insensitively. A missing message subject is tested as an empty string. An
    /// invalid pattern makes the Regex constructor throw before any message is checked.
    /// </summary>
    internal class TriggerMailMessageList : List<TriggerMailMessage>
    {
        /// <summary>
        /// 取得符合主旨規則的郵件清單。
        /// </summary>
        /// <param name="subject">接收郵件的主旨，可使用 Wildcard 如 ORDER*。</param>
        /// <param name="useRegularExpression">主旨過濾條件欄位是否使用正規表示式。</param>
        /// <returns>符合主旨規則的郵件清單。</returns>
        internal TriggerMailMessageList GetMatchedMessages(string subject, bool useRegularExpression)
        {
            //產生檢查主旨的物件。
            var filter = new Regex(useRegularExpression ? subject : StringUtility.WildcardToRegexPattern(subject), RegexOptions.IgnoreCase);
            //搜尋符合的郵件。
            var mails = from msg in this
                        where filter.IsMatch(msg.MimeMessage.Headers.Subject ?? "")
                        select msg;
            //組合結果清單。
            var result = new TriggerMailMessageList();
            // The query is lazy, so the filter actually runs during this loop.
            foreach (var mail in mails)
            {
                result.Add(mail);
            }

            //回覆 email 清單。
            return result;
        }
    }
}
