// Example host: does the transport service's part for one message, through the Exchange stand-in
// in stubs/. It is not Exchange.
using System;
using System.IO;
using MetaClean.Messaging.Attachments;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;

namespace ExchangeHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The recipient address is required; with no arguments the usage line is printed and
            // exit code 1 returned.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: ExchangeHost.exe <recipient address> [attachment file ...]");
                return 1;
            }

            RoutingAgent agent = new MessageModifierFactory().CreateAgent(new SmtpServer());

            MailItem mailItem = new MailItem();
            mailItem.Message.To.Add(new EmailRecipient(args[0]));
            for (int i = 1; i < args.Length; i++)
            {
                // Each later argument is a file path: only its file name names the attachment, and
                // its bytes become the content.
                Attachment attachment = mailItem.Message.Attachments.Add(Path.GetFileName(args[i]));
                attachment.AttachmentType = AttachmentType.Regular;
                byte[] content = File.ReadAllBytes(args[i]);
                // The stub stores the written bytes only when the stream is disposed, so the using
                // block must close before the agent runs.
                using (Stream stream = attachment.GetContentWriteStream()) stream.Write(content, 0, content.Length);
            }

            // True only if the agent took an async context during the event and completed it.
            bool completed = agent.RaiseRoutedMessage(mailItem);

            foreach (Attachment attachment in mailItem.Message.Attachments)
            {
                Console.WriteLine(attachment.FileName + ": " + attachment.GetContentReadStream().Length + " bytes");
            }
            Console.WriteLine("Agent completed its async context: " + completed);
            return 0;
        }
    }
}
