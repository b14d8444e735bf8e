/*
 * Integration tests for the email trigger and the send-email action, run against live POP3 and
 * SMTP servers whose hosts, ports and credentials come from environment variables. Each test
 * starts with an empty mailbox because the constructor drains it. A test then sends mail through
 * SmtpClient or SendEmailAction and inspects the result by reading the mailbox again with its own
 * OpenPop client. Poll drives one trigger cycle by invoking the trigger's non-public steps through
 * reflection in a fixed order: validate, connect and retrieve, match, forward, set variables,
 * save, fire actions and delete, then close. RecordAction captures what the trigger's actions saw
 * in a static list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Threading;
using OpenPop.Mime;
using OpenPop.Pop3;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Integrations;
using Seagull.Repository.FileTargets;
using Xunit;

namespace Seagull.Integrations.Tests
{
    /// <summary>
    /// Runs against the POP3 and SMTP servers that .ci/setup-mail.sh starts: every message sent
    /// through SMTP lands in the one POP3 mailbox.
    /// </summary>
    public class MailTests
    {
        /// <summary>
        /// Fails fast when a variable is missing. Because the static Address initialiser calls it,
        /// a missing address surfaces as a type initialisation failure of the whole class.
        /// </summary>
        static string Env(string name) { return Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: source .ci/setup-mail.sh"); }
        static readonly string Address = Env("SEAGULL_MAIL_ADDRESS");

        /// <summary>
        /// xUnit builds a new instance for every test, so the mailbox is emptied before each one.
        /// That lets Single and Empty assertions count only the current test's mail.
        /// </summary>
        public MailTests()
        {
            Mailbox(true);
        }

        /// <summary>
        /// Points the POP3 and SMTP sides at the test servers. The password parameter lets a test
        /// pass a wrong one while every other setting stays valid.
        /// </summary>
        static MailSetup Setup(string password = null)
        {
            var setup = new MailSetup { Timeout = 10000 };
            setup.Pop3.MailServer = Env("SEAGULL_POP3_HOST");
            setup.Pop3.IncomingPort = int.Parse(Env("SEAGULL_POP3_PORT"));
            setup.Pop3.UserName = Env("SEAGULL_MAIL_USER");
            setup.Pop3.Password.Value = password ?? Env("SEAGULL_MAIL_PASSWORD");
            setup.Pop3.EmailAddress = Address;
            setup.Smtp.MailServer = Env("SEAGULL_SMTP_HOST");
            setup.Smtp.OutgoingPort = int.Parse(Env("SEAGULL_SMTP_PORT"));
            return setup;
        }

        /// <summary>
        /// The messages in the mailbox, oldest first; deleted when asked.
        /// </summary>
        static Message[] Mailbox(bool delete = false)
        {
            // Reuses the Setup values but talks to the server through its own client,
            // independently of the code under test.
            var setup = Setup();
            var client = new Pop3Client();
            client.Connect(setup.Pop3.MailServer, setup.Pop3.IncomingPort, false, 10000);
            client.Authenticate(setup.Pop3.UserName, setup.Pop3.Password.Value);
            // POP3 numbers messages from 1, so the range runs from 1 up to the count.
            var messages = Enumerable.Range(1, client.GetMessageCount()).Select(client.GetMessage).ToArray();
            // These deletions are only marked during the session. The QuitAndUpdate command that
            // follows ends it and lets the server apply them.
            if (delete)
                for (int i = 1; i <= messages.Length; i++) client.DeleteMessage(i);
            client.SendCommand(Pop3Command.QuitAndUpdate);
            return messages;
        }

        /// <summary>
        /// Flattens a MIME tree into its non-multipart parts, recursing through nested multiparts
        /// so that text bodies inside alternative views are reached.
        /// </summary>
        static IEnumerable<MessagePart> Leaves(MessagePart part)
        {
            return part.IsMultiPart ? part.MessageParts.SelectMany(Leaves) : new[] { part };
        }

        /// <summary>
        /// A uniquely named folder per call keeps files written by different tests apart.
        /// </summary>
        static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "mailtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Finds a method by name regardless of visibility, including property getters such as
        /// get_EmailMessages. Name plus argument count must identify exactly one method, or Single
        /// throws. Rethrowing the inner exception lets callers see the method's own exception,
        /// which the wrong-password test inspects.
        /// </summary>
        static object Call(object target, string name, params object[] args)
        {
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// One poll of the trigger: the steps of OnRun and ProcessTrigger past KeepRunning, which
        /// the licence check refuses.
        /// </summary>
        static void Poll(EmailTriggerIntegration trigger, ActionContext context)
        {
            // Validation comes first and receives the context, with the trigger itself passed as
            // the second action argument.
            Call(trigger, "OnRunValidate", context, trigger, CancellationToken.None);
            // The null is wrapped in an object array so it reaches the method as one null argument
            // instead of being taken as the params array itself.
            Call(trigger, "ConnectAndRetrieveMessages", new object[] { null });
            // The flag selects regular-expression matching. Otherwise the subject is a wildcard
            // pattern, which the body test expects to match regardless of case.
            var matched = Call(Call(trigger, "get_EmailMessages"), "GetMatchedMessages", trigger.Subject, trigger.SubjectFilterType == FilterType.RegularExpression);
            foreach (TriggerMailMessage message in (IEnumerable)Call(trigger, "RemoveDeletedMessages", matched))
            {
                if (trigger.EmailDetectionAction == EmailArrivalAction.ForwardAndDelete)
                    Call(trigger, "ForwardEmail", message, new MailAddressCollection { trigger.ForwardTo }, trigger.MailSetup.Smtp.EmailAddressFrom, context);
                // The single null entry makes the body path run once through the same loop. In
                // attachment mode, the actions run once per attachment instead.
                var parts = trigger.ContentSource == MailContentSource.Attachments ? message.MimeMessage.FindAllAttachments() : new List<MessagePart> { null };
                foreach (var attachment in parts)
                {
                    // Trigger variables such as EmailSubject and EmailFrom are set again before
                    // each pass.
                    Call(trigger, "SetEmailTriggerVariables", context, message.EmailBody, message.Header);
                    if (attachment == null)
                    {
                        // The body is encoded with BodyFileEncoding before being written to
                        // BodyFile.
                        Call(trigger, "SetEventDataVariables", context, message.EmailBody);
                        Call(trigger, "SaveDataToFile", trigger.BodyFileEncoding.ToSystemTextEncoding().GetBytes(message.EmailBody), trigger.BodyFile, context);
                    }
                    else
                    {
                        Call(trigger, "SetEventDataVariables", context, attachment, trigger.AttachmentInputEncoding.ToSystemTextEncoding());
                        Call(trigger, "SetAttachmentVariables", context, attachment);
                        // The saved path is built from the attachment folder and the attachment's
                        // own file name, as the b.txt check shows.
                        var file = Call(trigger, "GetFilePathAttachment", trigger.AttachmentFolder, attachment.FileName, CancellationToken.None);
                        Call(trigger, "SaveDataToFile", attachment.Body, file, context);
                    }
                    // Fires the trigger's Actions with the context just filled, which is when
                    // RecordAction records an entry.
                    Call(trigger, "FireActions", context);
                }
                // Only matched messages reach this point, so unmatched mail stays in the mailbox,
                // as the first trigger test checks.
                Call(trigger, "DeleteTriggerMessage", message);
            }
            Call(trigger, "QuitPop3Connection");
            Call(trigger, "DisconnectTcpStream");
        }

        static void Send(string subject, string body, params string[] attachments)
        {
            // Every message carries a CC so the forward test can show that the forwarded copy
            // drops it.
            var message = new MailMessage("sender@example.com", Address, subject, body);
            message.CC.Add("cc@example.com");
            foreach (var name in attachments)
                message.Attachments.Add(new Attachment(new MemoryStream(Encoding.UTF8.GetBytes(name + " content")), name, "text/plain"));
            // A plain SmtpClient sends the test mail, bypassing the code under test.
            new SmtpClient(Env("SEAGULL_SMTP_HOST"), int.Parse(Env("SEAGULL_SMTP_PORT"))).Send(message);
        }

        /// <summary>
        /// Records what each run of the trigger's actions sees.
        /// </summary>
        public class RecordAction : IntegrationAction
        {
            /// <summary>
            /// Static so a test can read the entries without a reference to the instance that
            /// actually ran. It is shared across tests, so the trigger tests clear it before
            /// polling.
            /// </summary>
            public static readonly List<string> Seen = new List<string>();

            protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionCopy)
            {
                // Each entry has the form content|subject. The content is trimmed so surrounding
                // whitespace does not affect the comparison.
                Seen.Add(actionContext.Variables["EventData"].ToString().Trim() + "|" + actionContext.Variables["EmailSubject"]);
                return base.OnRun(actionContext, actionCopy);
            }
        }

        [Fact]
        public void Trigger_BodyRunsActionsForMatchingMailAndLeavesTheRest()
        {
            var folder = TempFolder();
            // Two messages are sent, but only the first matches order*, despite the case
            // difference.
            Send("ORDER 1", "héllo body");
            Send("Other", "x");
            RecordAction.Seen.Clear();
            var trigger = new EmailTriggerIntegration { Subject = "order*", MailSetup = Setup(), BodyFile = new FileTarget { Path = Path.Combine(folder, "body.txt") } };
            trigger.Actions.Add(new RecordAction());
            var context = new ActionContext();
            Poll(trigger, context);

            // A single entry shows the actions ran once, for the matching message only. The
            // accented body survives decoding and the save to body.txt.
            Assert.Equal(new[] { "héllo body|ORDER 1" }, RecordAction.Seen);
            Assert.Equal("sender@example.com", (string)context.Variables["EmailFrom"]);
            Assert.Equal("héllo body", File.ReadAllText(Path.Combine(folder, "body.txt")).Trim());
            // The unmatched message is left in the mailbox, while the matched one is gone.
            Assert.Equal("Other", Mailbox().Single().Headers.Subject);
        }

        [Fact]
        public void Trigger_AttachmentsRunActionsPerAttachmentThenForwardAndDelete()
        {
            var folder = TempFolder();
            // One message with two attachments. The regular expression must match the whole
            // subject.
            Send("Att 7", "body", "a.txt", "b.txt");
            RecordAction.Seen.Clear();
            var trigger = new EmailTriggerIntegration
            {
                Subject = @"^Att \d+$", SubjectFilterType = FilterType.RegularExpression, MailSetup = Setup(),
                ContentSource = MailContentSource.Attachments, AttachmentFolder = new FolderTarget { Path = folder },
                EmailDetectionAction = EmailArrivalAction.ForwardAndDelete, ForwardTo = "fwd@example.com"
            };
            trigger.Actions.Add(new RecordAction());
            Poll(trigger, new ActionContext());

            // The actions ran once per attachment in message order, and each attachment was saved
            // under its own file name.
            Assert.Equal(new[] { "a.txt content|Att 7", "b.txt content|Att 7" }, RecordAction.Seen);
            Assert.Equal("b.txt content", File.ReadAllText(Path.Combine(folder, "b.txt")));
            // The original was deleted, so the only message left is the forwarded copy. It is
            // addressed only to ForwardTo, has no CC and carries both attachments.
            var forwarded = Mailbox().Single();
            Assert.Equal("fwd@example.com", forwarded.Headers.To.Single().Address);
            Assert.Empty(forwarded.Headers.Cc);
            Assert.Equal(new[] { "a.txt", "b.txt" }, forwarded.FindAllAttachments().Select(part => part.FileName));
        }

        [Fact]
        public void Trigger_ConnectionTestsSendFindAndDeleteTheTestMessage()
        {
            var trigger = new EmailTriggerIntegration { MailSetup = Setup() };
            // Connects, mails the configured address, then looks for that subject within the
            // timeout. The empty mailbox afterwards shows the found test message was also removed.
            trigger.TestConnectPop3Server(CancellationToken.None);
            trigger.TestSendMessage("Connection test 1", CancellationToken.None);
            var found = trigger.TestCheckSentTestMessage("Connection test 1", CancellationToken.None, 10000);
            Assert.Equal(Address, found.Header.To.Single().Address);
            Assert.Empty(Mailbox());
        }

        [Fact]
        public void Trigger_WrongPasswordIsReportedAsAuthenticationFailure()
        {
            // A message is sent first so the final check can show that a failed login deletes
            // nothing.
            Send("ORDER 2", "x");
            var trigger = new EmailTriggerIntegration { MailSetup = Setup("wrong") };
            var error = Assert.ThrowsAny<Exception>(() => Call(trigger, "ConnectAndRetrieveMessages", new object[] { null }));
            // ErrorCode is a non-public instance property, read through reflection and compared as
            // text.
            Assert.Equal("Pop3AuthenticationFailed", error.GetType().GetProperty("ErrorCode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(error).ToString());
            Assert.Contains("Authentication failed", error.Message);
            Assert.Single(Mailbox());
        }

        [Fact]
        public void SendEmail_SendsAddressesBodyAttachmentsAndAlternateView()
        {
            var folder = TempFolder();
            File.WriteAllBytes(Path.Combine(folder, "a.bin"), new byte[] { 0, 1, 2, 255 });
            File.WriteAllBytes(Path.Combine(folder, "logo.gif"), Encoding.ASCII.GetBytes("GIF89a"));
            var attachmentFolder = Path.Combine(folder, "attach");
            Directory.CreateDirectory(attachmentFolder);
            File.WriteAllText(Path.Combine(attachmentFolder, "b.txt"), "folder file");

            // To and From are variables expanded from the context. BCC lists two addresses
            // separated by a comma and a space.
            var action = new SendEmailAction
            {
                To = "%Rcpt%", From = "%Sender%", CC = "cc@example.com", BCC = "bcc@example.com, archive@example.museum",
                Subject = "Order %Num%", MailMessageFormat = BtSystem.Support.Mail.MailMessageFormat.Auto,
                Body = DataTarget.CreateDataTarget("<html><body><b>Order %Num%</b></body></html>"),
                MailSetup = Setup()
            };
            action.Attachments.Add(new MailAttachmentDataTarget { Name = "data.txt", Source = DataTarget.CreateDataTarget("data %Num%") });
            // The folder target is expected to attach the folder's file b.txt under its own name.
            action.Attachments.Add(new MailAttachmentFolderTarget { Name = "folder", Folder = new FolderTarget { Path = attachmentFolder } });
            // The alternate view's HTML refers to the linked resource as cid:logo, which matches
            // the resource's ContentId, so the GIF travels embedded under that id.
            var view = new MailAlternateBody { ContentType = MailContentType.TextHtml, Source = DataTarget.CreateDataTarget("<img src=\"cid:logo\"> café") };
            var resource = new MailLinkedResource { ContentType = MailContentType.ImageGif, ContentId = "logo", ContentLinkUri = "cid:logo" };
            resource.Source.Path = Path.Combine(folder, "logo.gif");
            view.LinkedResources.Add(resource);
            action.AlternateViews.Add(view);

            var context = new ActionContext();
            context.Variables["Rcpt"] = Address;
            context.Variables["Sender"] = "sender@example.com";
            context.Variables["Num"] = "42";
            // Run is followed by Wait before the status is read. LastErrorMessage is the
            // assertion's failure text, so a fault shows its cause.
            action.Run(context, false);
            action.Wait();
            Assert.True(action.Status == IntegrationActionStatus.RanToCompletion, action.LastErrorMessage);

            var message = Mailbox().Single();
            Assert.Equal("Order 42", message.Headers.Subject);
            Assert.Equal("sender@example.com", message.Headers.From.Address);
            Assert.Equal(Address, message.Headers.To.Single().Address);
            Assert.Equal("cc@example.com", message.Headers.Cc.Single().Address);
            // BCC recipients are checked in the raw message text rather than the parsed headers.
            Assert.Contains("bcc@example.com", Encoding.ASCII.GetString(message.RawMessage));
            Assert.Contains("archive@example.museum", Encoding.ASCII.GetString(message.RawMessage));
            // Text bodies are gathered from every leaf so that both the main HTML body and the
            // alternate view can be checked.
            var texts = Leaves(message.MessagePart).Where(part => part.IsText).Select(part => part.GetBodyAsText()).ToList();
            Assert.Contains(texts, text => text.Contains("<b>Order 42</b>"));
            Assert.Contains(texts, text => text.Contains("cid:logo") && text.Contains("café"));
            // Parts without a file name, such as the linked resource, are keyed by their
            // ContentId.
            var attachments = message.FindAllAttachments().ToDictionary(part => part.FileName ?? part.ContentId, part => part.Body);
            Assert.Equal("data 42", Encoding.Default.GetString(attachments["data.txt"]));
            Assert.Equal("folder file", Encoding.UTF8.GetString(attachments["b.txt"]));
            Assert.Equal("GIF89a", Encoding.ASCII.GetString(attachments["logo"]));
        }

        [Fact]
        public void SendEmail_BadAddressIsReported()
        {
            // An invalid To address faults the action. The empty mailbox shows that nothing was
            // sent.
            var action = new SendEmailAction { To = "not an address", From = "sender@example.com", Subject = "x", MailSetup = Setup() };
            action.Run(new ActionContext(), false);
            action.Wait();
            Assert.Equal(IntegrationActionStatus.Faulted, action.Status);
            Assert.Contains("'To' is invalid", action.LastErrorMessage);
            Assert.Empty(Mailbox());
        }
    }
}
