// Stand-in for the server behaviour base class of the WebSocketExtensions package, which NuGet does not serve here:
// the handlers that src/ overrides; the base ones do nothing.
using System;
using System.IO;
using Microsoft.Net.Http.Server;

namespace WebSocketExtensions
{
    public abstract class WebListenerWebSocketServerBehavior
    {
        public virtual bool OnValidateContext(RequestContext context, ref int errStatusCode, ref string statusDescription)
        {
            return true;
        }

        public virtual void OnConnectionEstablished(Guid connectionId, RequestContext context)
        {
        }

        public virtual void OnStringMessage(StringMessageReceivedEventArgs e)
        {
        }

        public virtual void OnBinaryMessage(BinaryMessageReceivedEventArgs e)
        {
        }

        public virtual void OnError(ErrorEventArgs e)
        {
        }

        public virtual void OnClose(WebSocketClosedEventArgs e)
        {
        }
    }
}
