// Stand-in for the event arguments of the WebSocketExtensions package, which NuGet does not serve here: only the
// members that src/ reads.
using System;
using System.Net.WebSockets;

namespace WebSocketExtensions
{
    public class BinaryMessageReceivedEventArgs
    {
        public Guid ConnectionId { get; init; }
        public byte[] Data { get; init; }
    }

    public class StringMessageReceivedEventArgs
    {
        public Guid ConnectionId { get; init; }
        public string Data { get; init; }
    }

    public class WebSocketClosedEventArgs
    {
        public Guid ConnectionId { get; init; }
        public WebSocketCloseStatus? CloseStatus { get; init; }
        public string CloseStatDescription { get; init; }
        public Exception Exception { get; init; }
    }
}
