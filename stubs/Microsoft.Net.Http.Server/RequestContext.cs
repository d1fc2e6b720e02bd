// Stand-in for the request context of Microsoft.Net.Http.Server (the Windows-only WebListener), which NuGet does not
// serve here: only the members that src/ reads, filled from a System.Net.HttpListener request.
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Microsoft.Net.Http.Server
{
    public class RequestContext
    {
        public RequestContext(NameValueCollection headers)
        {
            Request = new Request(headers);
        }

        public Request Request { get; }
    }

    public class Request
    {
        public Request(NameValueCollection headers)
        {
            foreach (string name in headers.AllKeys)
                Headers[name] = headers[name];
        }

        public HeaderCollection Headers { get; } = new HeaderCollection();
    }

    public class HeaderCollection : Dictionary<string, string>
    {
    }
}
