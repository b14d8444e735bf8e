using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OpenPop.Mime;
using OpenPop.Pop3;
using Seagull.Integrations.Actions;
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
        static string Env(string name) { return Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: source .ci/setup-mail.sh"); }
        static readonly string Address = Env("SEAGULL_MAIL_ADDRESS");

        public MailTests()
        {
            foreach (var message in Mailbox(true)) { }
        }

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
            var setup = Setup();
            var client = new Pop3Client();
            client.Connect(setup.Pop3.MailServer, setup.Pop3.IncomingPort, false, 10000);
            client.Authenticate(setup.Pop3.UserName, setup.Pop3.Password.Value);
            var messages = Enumerable.Range(1, client.GetMessageCount()).Select(client.GetMessage).ToArray();
            if (delete)
                for (int i = 1; i <= messages.Length; i++) client.DeleteMessage(i);
            client.SendCommand(Pop3Command.QuitAndUpdate);
            return messages;
        }

        static IEnumerable<MessagePart> Leaves(MessagePart part)
        {
            return part.IsMultiPart ? part.MessageParts.SelectMany(Leaves) : new[] { part };
        }

        static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "mailtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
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

            var action = new SendEmailAction
            {
                To = "%Rcpt%", From = "%Sender%", CC = "cc@example.com", BCC = "bcc@example.com",
                Subject = "Order %Num%", MailMessageFormat = BtSystem.Support.Mail.MailMessageFormat.Auto,
                Body = DataTarget.CreateDataTarget("<html><body><b>Order %Num%</b></body></html>"),
                MailSetup = Setup()
            };
            action.Attachments.Add(new MailAttachmentDataTarget { Name = "data.txt", Source = DataTarget.CreateDataTarget("data %Num%") });
            action.Attachments.Add(new MailAttachmentFolderTarget { Name = "folder", Folder = new FolderTarget { Path = attachmentFolder } });
            var view = new MailAlternateBody { ContentType = MailContentType.TextHtml, Source = DataTarget.CreateDataTarget("<img src=\"cid:logo\">") };
            view.LinkedResources.Add(new MailLinkedResource
            {
                ContentType = MailContentType.ImageGif, ContentId = "logo", ContentLinkUri = "cid:logo",
                Source = new DataTarget { DataSystem = new FileDataSystem(Path.Combine(folder, "logo.gif"), ActionTextEncoding.Binary) }
            });
            action.AlternateViews.Add(view);

            var context = new ActionContext();
            context.Variables["Rcpt"] = Address;
            context.Variables["Sender"] = "sender@example.com";
            context.Variables["Num"] = "42";
            action.Run(context, false);
            action.Wait();
            Assert.True(action.Status == IntegrationActionStatus.RanToCompletion, action.LastErrorMessage);

            var message = Mailbox().Single();
            Assert.Equal("Order 42", message.Headers.Subject);
            Assert.Equal("sender@example.com", message.Headers.From.Address);
            Assert.Equal(Address, message.Headers.To.Single().Address);
            Assert.Equal("cc@example.com", message.Headers.Cc.Single().Address);
            Assert.Contains("bcc@example.com", Encoding.ASCII.GetString(message.RawMessage));
            var texts = Leaves(message.MessagePart).Where(part => part.IsText).Select(part => part.GetBodyAsText()).ToList();
            Assert.Contains(texts, text => text.Contains("<b>Order 42</b>"));
            Assert.Contains(texts, text => text.Contains("cid:logo"));
            var attachments = message.FindAllAttachments().ToDictionary(part => part.FileName ?? part.ContentId, part => part.Body);
            Assert.Equal("data 42", Encoding.Default.GetString(attachments["data.txt"]));
            Assert.Equal("folder file", Encoding.UTF8.GetString(attachments["b.txt"]));
            Assert.Equal("GIF89a", Encoding.ASCII.GetString(attachments["logo"]));
        }

        [Fact]
        public void SendEmail_BadAddressIsReported()
        {
            var action = new SendEmailAction { To = "not an address", From = "sender@example.com", Subject = "x", MailSetup = Setup() };
            action.Run(new ActionContext(), false);
            action.Wait();
            Assert.Equal(IntegrationActionStatus.Faulted, action.Status);
            Assert.Contains("'To' is invalid", action.LastErrorMessage);
            Assert.Empty(Mailbox());
        }
    }
}
