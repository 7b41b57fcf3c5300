using System;
using System.IO;
using MetaClean.Messaging.Attachments;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Xunit;

namespace MetaCleanForExchange.Tests
{
    [Collection("settings file")]
    public class MessageModifierTests
    {
        private static readonly string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MetaCleanForExchange.log");

        [Fact]
        public void UnlicensedAgentCompletesAndLeavesAttachmentsUnchanged()
        {
            long logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            MailItem mailItem = new MailItem();
            mailItem.Message.To.Add(new EmailRecipient("someone@example.org"));
            byte[][] contents = { new byte[] { 1, 2, 3 }, new byte[] { 4, 5, 6, 7 } };
            string[] names = { "report.pdf", "letter.docx" };
            for (int i = 0; i < names.Length; i++)
            {
                using (Stream stream = mailItem.Message.Attachments.Add(names[i]).GetContentWriteStream()) stream.Write(contents[i], 0, contents[i].Length);
            }

            bool completed = new MessageModifierFactory().CreateAgent(new SmtpServer()).RaiseRoutedMessage(mailItem);

            Assert.True(completed);
            Assert.Equal(names.Length, mailItem.Message.Attachments.Count);
            for (int i = 0; i < names.Length; i++)
            {
                MemoryStream content = new MemoryStream();
                mailItem.Message.Attachments[i].GetContentReadStream().CopyTo(content);
                Assert.Equal(contents[i], content.ToArray());
            }
            Assert.Contains("OFFLINE!!!. Unprocessed attachment", ReadLogFrom(logStart));
        }

        private static string ReadLogFrom(long start)
        {
            using (FileStream stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(start, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
