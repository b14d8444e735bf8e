/*
 * Defines an integration action that builds an email from XML-serialized settings and sends it
 * over SMTP. When the action is configured, OnValidate checks the settings but skips any field
 * that still holds unresolved variables. When it runs, OnRun substitutes variables into the passed
 * properties object and revalidates every field with alwaysValidate true. It then builds a
 * MailMessage with ToMailMessage and hands it to SmtpSendEmail, which sends it with cancellation
 * support. InitializeObjectFields copies the top-level EnableSSL and BodyIsHtml attributes into
 * MailSetup and MailMessageFormat.
 */
namespace Seagull.Integrations.Actions
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Net;
  using System.Net.Mail;
  using System.Text.RegularExpressions;
  using System.Threading;
  using System.Xml.Serialization;

  using Seagull.Framework.Collections;
  using Seagull.Framework.Threading;
  using Seagull.Integrations.Integrations;
  using Seagull.Integrations.Properties;

  using BtSystem.Support.Mail;

#pragma warning disable 1591

  /// <summary>
  /// The XmlRoot name and the XmlArrayItem names below fix the element names used in saved action
  /// definitions, so renaming them changes which stored XML can be read back.
  /// </summary>
  [Serializable]
  [XmlRoot("SendEmailAction")]
  public class SendEmailAction : IntegrationAction
  {
    #region Constructors

    /// <summary>
    /// XmlSerializer builds instances through this public parameterless constructor, so the
    /// defaults set here are the values that remain for any element or attribute missing from the
    /// XML.
    /// </summary>
    public SendEmailAction()
    {
      InitializeProperties_SendEmailAction();
    }

    #endregion Constructors

    #region Fields

    internal static readonly System.Text.Encoding DefaultEncoding = System.Text.Encoding.UTF8;

    internal static readonly System.Net.Mime.TransferEncoding DefaultTransferEncoding =
                                                                System.Net.Mime.TransferEncoding.Base64;

    #endregion Fields

    #region Methods

    /// <summary>
    /// Builds an SmtpClient from the setup's server, port, timeout and SSL flag.
    /// UseDefaultCredentials is false, so the process identity is never sent. Credentials are
    /// attached only when the SMTP section requires authentication. SmtpClient.Send blocks, so it
    /// runs through CancellableAction.Run together with a delegate that disposes the client and the
    /// cancellation token.
    /// </summary>
    internal static void SmtpSendEmail(MailMessage email, MailSetup mailSetup, CancellationToken cancelToken)
    {
      var smtpClient = new SmtpClient(mailSetup.Smtp.MailServer, mailSetup.Smtp.OutgoingPort)
                       {
                         Timeout = mailSetup.Timeout,
                         EnableSsl = mailSetup.Smtp.EnableSSL,
                         UseDefaultCredentials = false
                       };
      if (mailSetup.Smtp.RequireAuthentication)
      {
        // With UsePop3Setting the POP3 user name and password are reused for SMTP login, and the
        // SMTP credential fields are ignored.
        if (mailSetup.Smtp.UsePop3Setting)
        {
          smtpClient.Credentials = new NetworkCredential(
            mailSetup.Pop3.UserName, mailSetup.Pop3.Password.Value);
        }
        else
        {
          smtpClient.Credentials = new NetworkCredential(
            mailSetup.Smtp.UserName, mailSetup.Smtp.Password.Value);
        }
      }
      CancellableAction.Run(() => smtpClient.Send(email), () => smtpClient.Dispose(), cancelToken);
    }

    /// <summary>
    /// Used only when MailMessageFormat is Auto. The content is treated as HTML if it starts with
    /// an HTML doctype, ignoring case, or if the regex finds an opening tag closed by a tag of the
    /// same name. For example, "&lt;b&gt;hi&lt;/b&gt;" matches with tag "b", while "a &lt; b" and a
    /// lone "&lt;br/&gt;" do not.
    /// </summary>
    internal static bool IsHtml(string content)
    {
      if (content.StartsWith("<!DOCTYPE html>", StringComparison.InvariantCultureIgnoreCase))
      {
        return true;
      }

      // Because "." does not cross newlines, the text between a matching tag pair must sit on one
      // line apart from surrounding whitespace: "<p>\nhello\n</p>" matches, but
      // "<p>line1\nline2</p>" does not match on that pair.
      const string pattern = @"<(?'tag'\w+?).*>\s*(?'content'.*?)\s*</\k'tag'>";
      var match = Regex.Match(content, pattern);
      // A failed match leaves the tag group empty, so this returns false.
      return !string.IsNullOrWhiteSpace(match.Groups["tag"].Value);
    }

    /// <summary>
    /// Rewrites the given properties object in place. It covers the address fields, the subject,
    /// attachment names (each attachment also substitutes its own data), alternate view base URIs,
    /// and linked resource URIs, content IDs and paths. The body is not handled here; ToMailMessage
    /// resolves it against the same variables.
    /// </summary>
    void SubstituteVariables(ActionContext actionContext, SendEmailAction properties)
    {
      properties.To = actionContext.Variables.SubstituteTwice(properties.To);
      properties.From = actionContext.Variables.SubstituteTwice(properties.From);
      properties.Sender = actionContext.Variables.SubstituteTwice(properties.Sender);
      properties.CC = actionContext.Variables.SubstituteTwice(properties.CC);
      properties.BCC = actionContext.Variables.SubstituteTwice(properties.BCC);
      properties.Subject = actionContext.Variables.SubstituteTwice(properties.Subject);

      foreach (var attachmentSource in properties.Attachments)
      {
        attachmentSource.Name = actionContext.Variables.SubstituteTwice(attachmentSource.Name);
        attachmentSource.SubstituteVariables(actionContext);
      }
      foreach (var alternateBody in properties.AlternateViews)
      {
        alternateBody.BaseUri = actionContext.Variables.SubstituteTwice(alternateBody.BaseUri);
        foreach (var linkedResource in alternateBody.LinkedResources)
        {
          linkedResource.ContentLinkUri = actionContext.Variables.SubstituteTwice(linkedResource.ContentLinkUri);
          linkedResource.ContentId = actionContext.Variables.SubstituteTwice(linkedResource.ContentId);
          // A null source or empty path is left untouched here. OnValidate is where a missing
          // linked resource source gets rejected.
          if (linkedResource.Source != null && !string.IsNullOrEmpty(linkedResource.Source.Path))
          {
            linkedResource.Source.Path = actionContext.Variables.SubstituteTwice(linkedResource.Source.Path);
          }
        }
      }
    }

    /// <summary>
    /// Parses the address line only for its side effect: the result is discarded, and a
    /// FormatException becomes an InvalidIntegrationActionException naming the field. Any other
    /// exception type propagates unchanged.
    /// </summary>
    void ValidateAddresses(string line, string item, string actionName)
    {
      try
      {
        EmailAddress.ExtractAddresses(line); // validate the addresses
      }
      catch (FormatException exception)
      {
        throw new InvalidIntegrationActionException(Resources.Msg_SendEmailAction_InvalidEmailFormat,
                                                    actionName, item, exception.Message);
      }
    }

    /// <summary>
    /// Reads the properties of the instance it is called on, which OnRun ensures is the already
    /// substituted and validated properties object. Each attachment source may add several
    /// attachments, and every address line may yield several addresses.
    /// </summary>
    MailMessage ToMailMessage(ActionContext actionContext)
    {
      var mailMessage = new MailMessage();
      foreach (var alternateBody in AlternateViews)
      {
        mailMessage.AlternateViews.Add(alternateBody.ToAlternateView());
      }

      foreach (var attachmentSource in Attachments)
      {
        foreach (var attachment in attachmentSource.ToAttachments())
        {
          mailMessage.Attachments.Add(attachment);
        }
      }

      foreach (var emailAddress in EmailAddress.ExtractAddresses(BCC))
      {
        mailMessage.Bcc.Add(emailAddress);
      }
      // The body is produced only now, from the DataTarget, using the run's variables and this
      // action's cancellation token.
      mailMessage.Body = Body.ToStringValue(actionContext.Variables, CancelToken);

      mailMessage.BodyEncoding = BodyEncoding.ToSystemTextEncoding();
      foreach (var emailAddress in EmailAddress.ExtractAddresses(CC))
      {
        mailMessage.CC.Add(emailAddress);
      }
      mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.ToDeliveryNotificationOptions();
      EmailAddress.SetFromAddress(mailMessage, From, true);
      // Auto sniffs the finished body with IsHtml, so "<p>Hi</p>" is sent as HTML. Otherwise only
      // the Html format sets IsBodyHtml.
      mailMessage.IsBodyHtml = MailMessageFormat == MailMessageFormat.Auto
                                ? IsHtml(mailMessage.Body)
                                : MailMessageFormat == MailMessageFormat.Html;

      mailMessage.Priority = Priority.ToSystemMailPriority();
      // Sender is optional. It is set only when non-blank because the MailAddress constructor
      // rejects an empty string.
      if (!string.IsNullOrWhiteSpace(Sender))
      {
        mailMessage.Sender = new MailAddress(Sender);
      }
      mailMessage.Subject = Subject;
      mailMessage.SubjectEncoding = SubjectEncoding.ToSystemTextEncoding();
      foreach (var emailAddress in EmailAddress.ExtractAddresses(To))
      {
        mailMessage.To.Add(emailAddress);
      }
      return mailMessage;
    }

    /// <summary>
    /// Shared by design-time and run-time validation. With alwaysValidate false, each check is
    /// skipped while its field still contains unresolved variables. The rules are at least one
    /// recipient across To, CC and BCC, exactly one From address, at most one Sender, valid linked
    /// resource URIs, and readable linked resource files.
    /// </summary>
    void OnRunValidate(SendEmailAction properties, bool alwaysValidate)
    {
      if (alwaysValidate || !DynamicConcurrentDictionary.HasUnresolvedVariables(properties.To))
      {
        ValidateAddresses(properties.To, "To", properties.DisplayName);
        if (EmailAddress.ExtractAddresses(properties.To).Count +
            EmailAddress.ExtractAddresses(properties.CC).Count +
            EmailAddress.ExtractAddresses(properties.BCC).Count == 0)
        {
          throw new InvalidIntegrationActionException(Resources.Msg_SendEmailAction_ToCcBccAddressEmpty,
                                                      properties.DisplayName);
        }
      }
      if (alwaysValidate || !DynamicConcurrentDictionary.HasUnresolvedVariables(properties.From))
      {
        ValidateAddresses(properties.From, "From", properties.DisplayName);
        if (EmailAddress.ExtractAddresses(properties.From).Count == 0)
        {
          throw new InvalidIntegrationActionException(Resources.Msg_SendEmailAction_FromAddressEmpty,
                                                      properties.DisplayName);
        }
        if (EmailAddress.ExtractAddresses(properties.From).Count > 1)
        {
          throw new InvalidIntegrationActionException(Resources.Msg_SendEmailAction_MoreThanOneFromAddress,
                                                      properties.DisplayName);
        }
      }
      if (alwaysValidate || !DynamicConcurrentDictionary.HasUnresolvedVariables(properties.Sender))
      {
        ValidateAddresses(properties.Sender, "Sender", properties.DisplayName);
        if (EmailAddress.ExtractAddresses(properties.Sender).Count > 1)
        {
          throw new InvalidIntegrationActionException(Resources.Msg_SendEmailAction_MoreThanOneSenderAddress,
                                                      properties.DisplayName);
        }
      }
      if (alwaysValidate || !DynamicConcurrentDictionary.HasUnresolvedVariables(properties.CC))
      {
        ValidateAddresses(properties.CC, "CC", properties.DisplayName);
      }
      if (alwaysValidate || !DynamicConcurrentDictionary.HasUnresolvedVariables(properties.BCC))
      {
        ValidateAddresses(properties.BCC, "BCC", properties.DisplayName);
      }

      foreach (var attachmentSource in properties.Attachments)
      {
        attachmentSource.Validate(alwaysValidate, properties.DisplayName);
      }

      foreach (var alternateBody in properties.AlternateViews)
      {
        foreach (var linkedResource in alternateBody.LinkedResources)
        {
          try
          {
            // The URI is checked only once both the base URI and the content link are free of
            // variables, since either one can change the combined result. Any failure from
            // GetLegalUri is reported as an invalid URI.
            var hasVariable = DynamicConcurrentDictionary.HasUnresolvedVariables(alternateBody.BaseUri) ||
                              DynamicConcurrentDictionary.HasUnresolvedVariables(
                                linkedResource.ContentLinkUri);
            if (alwaysValidate || !hasVariable)
            {
              linkedResource.GetLegalUri(alternateBody);
            }
          }
          catch (Exception ex)
          {
            throw new InvalidIntegrationActionException(Resources.Msg_SendEmailAction_InvalidUri,
                                                        properties.DisplayName, ex.Message);
          }
          if (alwaysValidate || !DynamicConcurrentDictionary.HasUnresolvedVariables(linkedResource.Source.Path))
          {
            var fileSource = linkedResource.Source.DataSystem as FileDataSystem;
            if (fileSource != null)
            {
              if (!fileSource.File.Exists)
              {
                throw new InvalidIntegrationActionException(Resources.Msg_Action_InexistentFile,
                                                            properties.DisplayName, fileSource.File.Path);
              }
              try
              {
                // A NotImplementedException from GetPermissions is swallowed below, so
                // repositories that cannot report permissions pass this check. The existence check
                // still applies to them.
                if (!fileSource.File.File.GetPermissions().HasFlag(Repository.RepositoryItemPermissions.Read))
                {
                  throw new InvalidIntegrationActionException(Resources.Msg_Action_InvalidFilePermissions,
                                                              properties.DisplayName, fileSource.File.Path);
                }
              }
              catch (NotImplementedException)
              {
              }
            }
          }
        }
      }
    }

    #endregion Methods

    #region "Overrideables"

    /// <summary>
    /// Runs the design-time checks: the base rules first, then address and resource rules with
    /// variables tolerated. After that it checks that both encodings resolve, that the chosen
    /// credential section is filled in, that alternate views are text types, and that every linked
    /// resource has a source.
    /// </summary>
    protected override void OnValidate()
    {
      base.OnValidate();

      OnRunValidate(this, false);

      try
      {
        // Only called to see whether it throws for an unusable code page; the returned encoding is
        // discarded.
        BodyEncoding.ToSystemTextEncoding();
      }
      catch (Exception exception)
      {
        throw new InvalidIntegrationActionException(Resources.Msg_SendEmailAction_InvalidCodePage_BodyEncoding,
                                                    DisplayName, exception.Message);
      }
      try
      {
        SubjectEncoding.ToSystemTextEncoding();
      }
      catch (Exception exception)
      {
        throw new InvalidIntegrationActionException(Resources.Msg_SendEmailAction_InvalidCodePage_SubjectEncoding,
                                                    DisplayName, exception.Message);
      }
      // SMTP credentials are required only when authentication is on and POP3 settings are not
      // reused.
      if (MailSetup.Smtp.RequireAuthentication && !MailSetup.Smtp.UsePop3Setting)
      {
        if (string.IsNullOrEmpty(MailSetup.Smtp.UserName))
        {
          throw new InvalidIntegrationActionException(
            Resources.Msg_SendEmailAction_InvalidEmptyString_SmtpUsername, DisplayName);
        }
        if (string.IsNullOrEmpty(MailSetup.Smtp.Password.Value))
        {
          throw new InvalidIntegrationActionException(
            Resources.Msg_SendEmailAction_InvalidEmptyString_SmtpPassword, DisplayName);
        }
      }
      // POP3 credentials are required whenever UsePop3Setting is set, even if
      // RequireAuthentication is off.
      if (MailSetup.Smtp.UsePop3Setting)
      {
        if (string.IsNullOrEmpty(MailSetup.Pop3.UserName))
        {
          throw new InvalidIntegrationActionException(
            Resources.Msg_SendEmailAction_InvalidEmptyString_Pop3Username, DisplayName);
        }
        if (string.IsNullOrEmpty(MailSetup.Pop3.Password.Value))
        {
          throw new InvalidIntegrationActionException(
            Resources.Msg_SendEmailAction_InvalidEmptyString_Pop3Password, DisplayName);
        }
      }

      foreach (var alternateBody in AlternateViews)
      {
        if (!alternateBody.ContentType.IsTextType())
        {
          throw new InvalidIntegrationActionException(
            Resources.Msg_SendEmailAction_UnsupportedAlternateBodyType, DisplayName);
        }

        foreach (var linkedResource in alternateBody.LinkedResources)
        {
          if (linkedResource.Source == null)
          {
            throw new InvalidIntegrationActionException(
              Resources.Msg_SendEmailAction_EmptyLinkedResource, DisplayName);
          }
        }
      }
    }

    /// <summary>
    /// Substitution must come before validation: with alwaysValidate true, any placeholder left in
    /// place would be parsed as a literal address or URI and fail. The message is sent with the
    /// properties' MailSetup but this action's CancelToken. The success log and the base call run
    /// only after SmtpSendEmail returns without throwing.
    /// </summary>
    protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
    {
      var properties = actionProperties as SendEmailAction;
      SubstituteVariables(actionContext, properties);

      OnRunValidate(properties, true);

      SmtpSendEmail(properties.ToMailMessage(actionContext), properties.MailSetup, CancelToken);

      WriteMessage(actionContext, ActionMessageLevel.Info,
                   Resources.Msg_SendEmailAction_ExecutedSucceeded, properties.Subject, properties.To);
      return base.OnRun(actionContext, actionProperties);
    }

    /// <summary>
    /// Folds the top-level EnableSSL and BodyIsHtml attributes into their current homes. Both only
    /// ever switch a setting on, so a false value never clears an SSL flag or HTML format already
    /// set in MailSetup or MailMessageFormat.
    /// </summary>
    internal override void InitializeObjectFields()
    {
      base.InitializeObjectFields();

      if (EnableSSL) MailSetup.Smtp.EnableSSL = true;
      if (BodyIsHtml) MailMessageFormat = MailMessageFormat.Html;
    }

    #endregion "Overrideables"

    // we need to explicitly set the properties created for the class.
    #region Used Properties

    public void InitializeProperties_SendEmailAction()
    {
      // These defaults match the DefaultValue attributes below. XmlSerializer omits values equal
      // to their DefaultValue when writing, and on reading a missing value keeps what this method
      // set.
      To = string.Empty;
      From = string.Empty;
      Sender = string.Empty;
      CC = string.Empty;
      BCC = string.Empty;
      Body = new DataTarget();
      BodyEncoding = ActionTextEncoding.UnicodeUTF8;
      BodyIsHtml = false;
      MailMessageFormat = MailMessageFormat.Text;
      Subject = string.Empty;
      SubjectEncoding = ActionTextEncoding.UnicodeUTF8;
      EnableSSL = false;
      DeliveryNotificationOptions = MailDeliveryNotificationOptions.None;
      Priority = MailPriority.Normal;
      MailSetup = new MailSetup();
      Attachments = new List<MailAttachmentSource>();
      AlternateViews = new List<MailAlternateBody>();
      Name = Resources.DefaultValue_SendEmailAction_Name;
      TypeName = MakeActionTypeName(Name);
    }

    [XmlElement]
    [DefaultValue("")]
    public string To { get; set; }

    [XmlElement]
    [DefaultValue("")]
    public string From { get; set; }

    [XmlElement]
    [DefaultValue("")]
    public string Sender { get; set; }

    [XmlElement]
    [DefaultValue("")]
    public string CC { get; set; }

    [XmlElement]
    [DefaultValue("")]
    public string BCC { get; set; }

    [XmlElement]
    public DataTarget Body { get; set; }
    
    [XmlAttribute]
    [DefaultValue(ActionTextEncoding.UnicodeUTF8)]
    public ActionTextEncoding BodyEncoding { get; set; }

    /// <summary>
    /// Derived from MailMessageFormat rather than stored. Auto reads as false, and assigning false
    /// switches any format, including Auto, to Text.
    /// </summary>
    [XmlAttribute]
    [DefaultValue(false)]
    public bool BodyIsHtml
    {
      get { return MailMessageFormat == MailMessageFormat.Html; }
      set { MailMessageFormat = value ? MailMessageFormat.Html : MailMessageFormat.Text; }
    }

    /// <summary>
    /// XmlSerializer consults this method, so the attribute is written only when the format is
    /// Html.
    /// </summary>
    public bool ShouldSerializeBodyIsHtml()
    {
      return BodyIsHtml;
    }

    [XmlAttribute]
    [DefaultValue(MailMessageFormat.Text)]
    public MailMessageFormat MailMessageFormat { get; set; }

    [XmlElement]
    [DefaultValue("")]
    public string Subject { get; set; }

    [XmlAttribute]
    [DefaultValue(ActionTextEncoding.UnicodeUTF8)]
    public ActionTextEncoding SubjectEncoding { get; set; }

    [XmlAttribute]
    [DefaultValue(false)]
    public bool EnableSSL { get; set; }

    /// <summary>
    /// Never written out. Once InitializeObjectFields has copied it, the SSL choice persists
    /// through MailSetup.Smtp.EnableSSL.
    /// </summary>
    public bool ShouldSerializeEnableSSL()
    {
      return false;
    }

    [XmlAttribute]
    [DefaultValue(MailDeliveryNotificationOptions.None)]
    public MailDeliveryNotificationOptions DeliveryNotificationOptions { get; set; }

    [XmlAttribute]
    [DefaultValue(MailPriority.Normal)]
    public MailPriority Priority { get; set; }

    [XmlElement]
    public MailSetup MailSetup { get; set; }

    /// <summary>
    /// Each XmlArrayItem maps an element name to a concrete attachment type, so reading back a list
    /// with mixed attachment types depends on these names.
    /// </summary>
    [XmlArray("Attachments")]
    [XmlArrayItem("MailAttachmentFolderTarget", Type = typeof(MailAttachmentFolderTarget))]
    [XmlArrayItem("MailAttachmentDataTarget", Type = typeof(MailAttachmentDataTarget))]
    public List<MailAttachmentSource> Attachments { get; set; }

    [XmlArray("AlternateViews")]
    [XmlArrayItem("MailAlternateBody")]
    public List<MailAlternateBody> AlternateViews { get; set; }

    #endregion Used Properties
  }
}
