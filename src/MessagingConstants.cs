/*
 * String constants shared by the socket host for ping and acknowledgement text.
 */
namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket
{
    public static class MessagingConstants
    {
        public const string PingMessage = "ping";
        public const string AcknowledgeMessage = "ACK";
    }
}
