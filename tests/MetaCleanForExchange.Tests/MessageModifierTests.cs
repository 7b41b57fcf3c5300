/*
 * Runs the factory's agent through the stub transport on a mail item with two small attachments,
 * then checks the attachments and the lines the agent appended to its log under
 * LocalApplicationData. Each test reads the log only from the length recorded when its instance
 * was built, so lines from earlier runs don't count. The shared "settings file" collection and
 * Dispose keep the settings file as shipped for the next test.
 */
using System;
using System.IO;
using MetaClean.Messaging.Attachments;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Xunit;

namespace MetaCleanForExchange.Tests
{
    [Collection("settings file")]
    public class MessageModifierTests : IDisposable
    {
        private static readonly string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MetaCleanForExchange.log");
        private static readonly string[] names = { "report.pdf", "letter.docx" };
        private static readonly byte[][] contents = { new byte[] { 1, 2, 3 }, new byte[] { 4, 5, 6, 7 } };
        /// <summary>
        /// Taken per instance, before the test runs; 0 when no log exists yet.
        /// </summary>
        private readonly long logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;

        public void Dispose()
        {
            SettingsFile.Restore();
        }

        [Fact]
        public void UnlicensedAgentCompletesAndLeavesAttachmentsUnchanged()
        {
            MailItem mailItem = NewMailItem();

            bool completed = new MessageModifierFactory().CreateAgent(new SmtpServer()).RaiseRoutedMessage(mailItem);

            // The agent must both take an async context and complete it, and leave both
            // attachments' names and bytes as they were.
            Assert.True(completed);
            Assert.Equal(names.Length, mailItem.Message.Attachments.Count);
            for (int i = 0; i < names.Length; i++)
            {
                MemoryStream content = new MemoryStream();
                mailItem.Message.Attachments[i].GetContentReadStream().CopyTo(content);
                Assert.Equal(names[i], mailItem.Message.Attachments[i].FileName);
                Assert.Equal(contents[i], content.ToArray());
            }
            Assert.Contains("OFFLINE!!!. Unprocessed attachment", ReadLog());
        }

        [Fact]
        public void DebugLinesAreLeftOutOfTheLogWhenDebugIsDisabled()
        {
            SettingsFile.Write("debugEnabled=false", "activationCode=trial");

            new MessageModifierFactory().CreateAgent(new SmtpServer()).RaiseRoutedMessage(NewMailItem());

            string log = ReadLog();
            // Even with debug off the offline line must appear, while the debug start line must
            // not.
            Assert.Contains("OFFLINE!!!. Unprocessed attachment", log);
            Assert.DoesNotContain("Starting the transport agent process", log);
        }

        private static MailItem NewMailItem()
        {
            MailItem mailItem = new MailItem();
            mailItem.Message.To.Add(new EmailRecipient("someone@example.org"));
            for (int i = 0; i < names.Length; i++)
            {
                using (Stream stream = mailItem.Message.Attachments.Add(names[i]).GetContentWriteStream()) stream.Write(contents[i], 0, contents[i].Length);
            }
            return mailItem;
        }

        private string ReadLog()
        {
            // FileShare.ReadWrite lets the log open while another handle still has it open for
            // writing.
            using (FileStream stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(logStart, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
