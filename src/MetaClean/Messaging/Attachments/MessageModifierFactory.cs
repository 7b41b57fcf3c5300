/*
 * Supplies routing agents to the Exchange transport; one configuration object is built with the
 * factory and handed to every MessageModifier it creates.
 */
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

namespace MetaClean.Messaging.Attachments
{
    public class MessageModifierFactory : RoutingAgentFactory
    {
        private MessageModifierConfig messageModifierConfig = new MessageModifierConfig();

        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new MessageModifier(messageModifierConfig);
        }

    }
}
