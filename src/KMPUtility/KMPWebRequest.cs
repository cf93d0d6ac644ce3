/*
 * Builds the agent's server URLs and sends form posts through HttpWebRequest, returning the answer
 * body either as raw bytes or as UTF-8 text. CallRequest wraps CallRequestForFile, so both share
 * the same encoding, headers and error behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace KMPUtility
{
    public class KMPWebRequest
    {
        public enum HttpRequestMethod
        {
            HttpPost
        }

        public string BuildApiUrl(string servername, int serverport, string protocol, string path)
        {
            return protocol + "://" + servername + ":" + serverport + path;
        }

        public string CallRequest(string url, HttpRequestMethod method, Dictionary<String, String> data, Dictionary<String, String> headers, string contentType, CookieContainer cookies)
        {
            // An answer without a body comes back as "" rather than null.
            return Encoding.UTF8.GetString(CallRequestForFile(url, method, data, headers, contentType, cookies) ?? new byte[0]);
        }

        //Posts the data as a form and returns the body of the answer, null when it has none
        public byte[] CallRequestForFile(string url, HttpRequestMethod method, Dictionary<String, String> data, Dictionary<String, String> headers, string contentType, CookieContainer cookies)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Strips the four-letter "Http" prefix: HttpPost becomes "Post", then "POST". Any
            // added member must keep that prefix.
            request.Method = method.ToString().Substring(4).ToUpperInvariant();
            request.CookieContainer = cookies;
            // This is only the default header. The body below is always form-encoded, whatever
            // type is passed.
            request.ContentType = contentType ?? "application/x-www-form-urlencoded";
            foreach (KeyValuePair<String, String> header in headers ?? new Dictionary<String, String>())
                request.Headers[header.Key] = header.Value;

            // Each key and value is percent-escaped, and the pairs are joined with "&": {a: "x y",
            // b: null} gives "a=x%20y&b=". Null data throws ArgumentNullException.
            byte[] body = Encoding.UTF8.GetBytes(string.Join("&", data.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? ""))));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            // GetResponse throws WebException for an unreachable host or an error status, so
            // callers get an exception, not a body.
            using (WebResponse response = request.GetResponse())
            using (MemoryStream content = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(content);
                // An empty body gives null, not an empty array, which is the case CallRequest maps
                // to "".
                return content.Length == 0 ? null : content.ToArray();
            }
        }
    }
}
