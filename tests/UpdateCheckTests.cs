/*
 * Runs the generated SOAP client against a local HttpListener that acts as the update service. A
 * worker task captures one request and its SOAPAction header, then writes a canned reply. Once
 * that task is awaited, the test checks the element order, namespace and values of the request,
 * and checks that the reply is read back into LatestSoftwareVersionInfo.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Bellarix.WaterMarker.UpdateServiceReference;
using Xunit;

namespace Bellarix.Tests
{
    public class UpdateCheckTests
    {
        /// <summary>
        /// Every element of both the request and the canned reply lies in this namespace.
        /// </summary>
        private static readonly XNamespace Tempuri = "http://tempuri.org/";

        [Fact]
        public async Task TheUpdateServiceIsAskedAndItsAnswerReadBack()
        {
            // Binding to port 0 makes the system choose a free port, which is released again for
            // the HttpListener to use.
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            try
            {
                // Answers as the .asmx service does: every element in http://tempuri.org/.
                string soapAction = null;
                // The client call below blocks until a reply is written, so the single request is
                // served on a worker task; the task returns the parsed request.
                Task<XDocument> responder = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    // soapAction is written on the worker and read only after awaiting the task,
                    // which orders the read after the write.
                    soapAction = context.Request.Headers["SOAPAction"];
                    XDocument request = XDocument.Load(context.Request.InputStream);
                    byte[] reply = Encoding.UTF8.GetBytes(
                        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                        "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                        "<GetLatestSoftwareVersionResponse xmlns=\"http://tempuri.org/\"><GetLatestSoftwareVersionResult>" +
                        "<UpdateUrl>http://127.0.0.1/download/</UpdateUrl><LatestVersion>2.0.0.0</LatestVersion>" +
                        "</GetLatestSoftwareVersionResult></GetLatestSoftwareVersionResponse></soap:Body></soap:Envelope>");
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    // Closing the response ends the reply, so the blocked client call can return.
                    context.Response.Close();
                    return request;
                });

                // Built as App.CheckLatestVersion builds it, over plain HTTP to this listener.
                var client = new SoftwareUpdateServiceSoapClient(
                    new BasicHttpBinding(BasicHttpSecurityMode.None),
                    new EndpointAddress("http://127.0.0.1:" + port + "/SoftwareUpdateService.asmx"));
                Guid applicationID = Guid.NewGuid();
                LatestSoftwareVersionInfo info = client.GetLatestSoftwareVersion(applicationID, "Windows 10", "1.0.0.0", "hu-HU", null);

                XElement call = (await responder).Descendants(Tempuri + "GetLatestSoftwareVersion").Single();
                // Only the first four child elements of the call are compared, in order and each
                // in the service namespace.
                Assert.Equal(new[] { "applicationID", "osVersion", "appVersion", "cultureName" }.Select(name => Tempuri + name),
                    call.Elements().Take(4).Select(e => e.Name));
                // The header value includes its surrounding double quotes.
                Assert.Equal("\"http://tempuri.org/GetLatestSoftwareVersion\"", soapAction);
                Assert.Equal(applicationID.ToString(), (string)call.Element(Tempuri + "applicationID"));
                Assert.Equal("hu-HU", (string)call.Element(Tempuri + "cultureName"));
                Assert.Equal("2.0.0.0", info.LatestVersion);
                Assert.Equal("http://127.0.0.1/download/", info.UpdateUrl);
            }
            finally
            {
                // The listener is closed even when an assertion fails, which frees the port.
                listener.Close();
            }
        }
    }
}
