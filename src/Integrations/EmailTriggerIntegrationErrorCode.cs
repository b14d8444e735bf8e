/*
 * Internal error codes for the email trigger integration, declared without the Serializable and
 * XmlEnum attributes that the public enums here carry.
 */
namespace Seagull.Integrations.Integrations
{
    internal enum EmailTriggerIntegrationErrorCode
    {
        /// <summary>
        /// Connecting to Server TimeOut.
        /// </summary>
        Pop3ConnectingToServerTimeout,
        Pop3ConnectionError,
        Pop3AuthenticationFailed,
        RetrieveMessagesFailed,
        Pop3UpdateStateFailed,
        Pop3DeleteMailFailed,
        Pop3ConnectionKickOff,
        SaveFileFailure,
        SendEmailFailure,
        /// <summary>
        /// Values are implicit and start at zero, so Empty is 9; inserting a member earlier shifts
        /// every later value.
        /// </summary>
        Empty,
    }
}
