using System;

namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket
{
    public class WebSocketPipelineSettings : IWebSocketPipelineSettings
    {
        public string Path { get; set; }
        public string Server => string.Format("{0}://{1}:{2}", Scheme, Host, Port);
        public string Host { get; set; }
        public string Scheme { get; set; }
        public Guid? ClientIdentity { get; set; }
        public string ClientIdKey { get; set; }
        public string AuthKey { get; set; }
        public int Port { get; set; }
    }
}
