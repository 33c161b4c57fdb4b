// Stand-in for the licence service behind the ValidateNorvavexPlus SOAP client: a small SOAP
// endpoint on this machine. It accepts the Validate call and refuses every licence, so nothing
// passes the check here.
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace Stubs.Licence
{
    public sealed class LicenceService : IDisposable
    {
        private const string ServiceNamespace = "http://tempuri.org/";
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// Starts answering at the given service address, such as the client's Url setting.
        /// </summary>
        public LicenceService(string url)
        {
            Uri uri = new Uri(url);
            listener.Prefixes.Add(uri.GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(context);
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            string body;
            try
            {
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                XmlNamespaceManager names = new XmlNamespaceManager(request.NameTable);
                names.AddNamespace("t", ServiceNamespace);
                // Only the presence of a Validate element is checked, and whatever licence data it
                // carries is never read. Every caller therefore gets false, where a real licence
                // service would answer according to the licence it is sent.
                if (request.SelectSingleNode("//t:Validate", names) == null)
                    throw new InvalidOperationException("Unknown operation.");
                body = "<ValidateResponse xmlns=\"" + ServiceNamespace + "\"><ValidateResult>false</ValidateResult></ValidateResponse>";
                context.Response.StatusCode = 200;
            }
            catch (Exception e)
            {
                body = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + System.Security.SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
                context.Response.StatusCode = 500;
            }
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + body + "</soap:Body></soap:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
