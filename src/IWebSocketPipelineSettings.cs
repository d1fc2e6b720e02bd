/*
 * Settings contract that supplies the host's route path, listening port, display server name, and
 * the cookie names that carry the client identifier and authentication value.
 */
using System;

namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket
{
    public interface IWebSocketPipelineSettings
    {
        string Path { get; set; }
        string Server { get; }
        string Host { get; set; }
        string Scheme { get; set; }
        Guid? ClientIdentity { get; set; }
        string ClientIdKey { get; set; }
        string AuthKey { get; set; }
        int Port { get; set; }
    }
}
