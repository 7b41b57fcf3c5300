// Stand-in for the Exchange transport API: only the members that the agent uses, and what a host
// needs to play the transport service's part (build a mail item, raise OnRoutedMessage, see whether
// the agent completed its async context). It is not Exchange and runs no transport service.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    public class SmtpServer
    {
    }

    public class AgentAsyncContext
    {
        public bool Completed { get; private set; }

        public void Complete()
        {
            Completed = true;
        }
    }

    public class MailItem
    {
        public EmailMessage Message { get; } = new EmailMessage();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }

    public class QueuedMessageEventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; }
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public delegate void RoutedMessageEventHandler(RoutedMessageEventSource source, QueuedMessageEventArgs e);

    public class RoutedMessageEventSource
    {
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public abstract class RoutingAgent
    {
        private AgentAsyncContext asyncContext;

        public event RoutedMessageEventHandler OnRoutedMessage;

        protected AgentAsyncContext GetAgentAsyncContext()
        {
            return asyncContext = new AgentAsyncContext();
        }

        /// <summary>
        /// The host's part: raises OnRoutedMessage for the mail item and tells whether the agent
        /// completed the async context that it took.
        /// </summary>
        public bool RaiseRoutedMessage(MailItem mailItem)
        {
            asyncContext = null;
            OnRoutedMessage?.Invoke(new RoutedMessageEventSource(), new QueuedMessageEventArgs(mailItem));
            return asyncContext != null && asyncContext.Completed;
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    public enum AttachmentType
    {
        Regular
    }

    public class EmailRecipient
    {
        public EmailRecipient(string smtpAddress)
        {
            SmtpAddress = smtpAddress;
        }

        public string SmtpAddress { get; }
    }

    public class EmailRecipientCollection : Collection<EmailRecipient>
    {
    }

    public class EmailMessage
    {
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();

        public EmailRecipientCollection To { get; } = new EmailRecipientCollection();

        public EmailRecipientCollection Cc { get; } = new EmailRecipientCollection();

        public EmailRecipientCollection Bcc { get; } = new EmailRecipientCollection();

        public EmailRecipient Sender { get; set; }
    }

    public class AttachmentCollection : Collection<Attachment>
    {
        public Attachment Add(string fileName)
        {
            Attachment attachment = new Attachment { FileName = fileName };
            Add(attachment);
            return attachment;
        }
    }

    public class Attachment
    {
        private byte[] content = new byte[0];

        public string FileName { get; set; }

        public AttachmentType AttachmentType { get; set; }

        public Stream GetContentReadStream()
        {
            return new MemoryStream(content, false);
        }

        /// <summary>
        /// What is written replaces the attachment's content when the stream is closed.
        /// </summary>
        public Stream GetContentWriteStream()
        {
            return new ContentWriteStream(this);
        }

        private class ContentWriteStream : MemoryStream
        {
            private readonly Attachment attachment;

            public ContentWriteStream(Attachment attachment)
            {
                this.attachment = attachment;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) attachment.content = ToArray();
                base.Dispose(disposing);
            }
        }
    }
}
