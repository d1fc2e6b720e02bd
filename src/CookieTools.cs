using Microsoft.Net.Http.Server;
using System;
using System.Linq;
using System.Net;

namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket
{
    public static class CookieTools
    {
        public static CookieCollection GetCookies(this HeaderCollection hc)
        {
            // Single throws when there is no Cookie header or when there are several, so this
            // needs exactly one.
            string header = hc.Single(h => h.Key == "Cookie").Value;
            return GetAllCookiesFromHeader(header);
        }

        public static CookieCollection GetAllCookiesFromHeader(string strHeader)
        {
            string[] Cookies = strHeader.Split(';');
            CookieCollection cc = new CookieCollection();
            foreach (string c in Cookies)
            {
                // A part with no '=' (such as the empty one after a trailing ';') holds no cookie.
                int i = c.IndexOf('=');
                if (i < 0) continue;
                // Don't forget trimming to remove extra spaces.
                cc.Add(new Cookie { Name = c.Substring(0, i).Trim(), Value = c.Substring(i + 1).Trim() });
            }
            return cc;
        }
    }
}
