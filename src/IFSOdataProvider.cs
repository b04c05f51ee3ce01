/*
 * Wraps an HttpClient for requests to one server base URL on behalf of a browser session.
 * initializeConnection must run before any request: it creates the client, gives the base address
 * exactly one trailing slash, and copies the session's cookies and user agent into default
 * headers. Cookie handling is off in the handler, so the Cookie header is sent as given. Each
 * request appends its OData path to the base address.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace IFSAurenaAgent
{
    public class IFSOdataProvider
    {
        private string url;
        private AgentLogger logger;
        private HttpClient client;

        public IFSOdataProvider(string url, AgentLogger logger)
        {
            this.url = url;
            this.logger = logger;
        }

        // content: true for file content, false for JSON calls
        public void initializeConnection(AgentContext context, bool content)
        {
            // Each call replaces the client, so headers from an earlier session do not carry over.
            client = new HttpClient(new HttpClientHandler { UseCookies = false });
            client.BaseAddress = new Uri(url.TrimEnd('/') + "/");
            client.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", context.cookies);
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", context.useragent);
            // Only the Accept type differs between the two modes: octet-stream for file content,
            // JSON otherwise.
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(content ? "application/octet-stream" : "application/json"));
        }

        public Task<Stream> GetStreamAsync(string odata)
        {
            return client.GetStreamAsync(client.BaseAddress + odata);
        }

        public Task<HttpResponseMessage> GetAsync(string odata)
        {
            return client.GetAsync(client.BaseAddress + odata);
        }

        public HttpResponseMessage PatchAsync(string odata, HttpContent content, string filename, long length)
        {
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Headers.ContentLength = length;
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = Path.GetFileName(filename) };
            var request = new HttpRequestMessage(new HttpMethod("PATCH"), client.BaseAddress + odata) { Content = content };
            // Waits on .Result, so the caller gets the finished response, not a task.
            return client.SendAsync(request).Result;
        }

        public string getRemoteCertificateHash()
        {
            // Hashes the certificate for the base URL as given to the constructor, not the
            // normalized one.
            return CommandProcessor.GetCertificateHash(url);
        }
    }
}
