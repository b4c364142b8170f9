// Stand-in for the Dynamics CRM 2007 metadata web service (MetadataService.asmx) of the CRM
// server: a SOAP endpoint over HTTP on a loopback port that answers RetrieveAttribute from the
// entity metadata the in-memory organisation service holds.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk.Metadata;

namespace Stubs.Crm
{
    /// <summary>
    /// The 2007 metadata web service on http://127.0.0.1:port/.
    /// </summary>
    public class MetadataWebService : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace WebServices = "http://schemas.microsoft.com/crm/2007/WebServices";
        private static readonly XNamespace CoreTypes = "http://schemas.microsoft.com/crm/2007/CoreTypes";

        private readonly OrganizationService organisation;
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The organisation names of the requests' authentication tokens, in order.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Organisations = new System.Collections.Generic.List<string>();

        public MetadataWebService(OrganizationService organisation, int port)
        {
            this.organisation = organisation;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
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
                catch (HttpListenerException)
                {
                    return;
                }
                XElement reply;
                try
                {
                    reply = Answer(XDocument.Load(context.Request.InputStream).Root);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    reply = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message), new XElement("detail"));
                }
                byte[] body = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XElement(Soap + "Body", reply)).ToString());
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private XElement Answer(XElement envelope)
        {
            // The organisation name from the token is only recorded. No caller is authenticated
            // here, unlike the real server.
            Organisations.Add((string)envelope.Descendants(CoreTypes + "OrganizationName").FirstOrDefault());
            XElement request = envelope.Descendants(WebServices + "Request").Single();
            // Only RetrieveAttribute is answered. Any other request gets a SOAP fault, whereas the
            // real service also handles the other metadata requests.
            if ((string)request.Attribute(Xsi + "type") != "RetrieveAttributeRequest")
            {
                throw new NotSupportedException("Request " + (string)request.Attribute(Xsi + "type"));
            }
            string entityName = (string)request.Element(WebServices + "EntityLogicalName");
            string attributeName = (string)request.Element(WebServices + "LogicalName");

            EntityMetadata entity;
            AttributeMetadata attribute = organisation.Metadata.TryGetValue(entityName, out entity) ? entity.Attributes.FirstOrDefault(a => a.LogicalName == attributeName) : null;
            if (attribute == null)
            {
                throw new ArgumentException(string.Format("Attribute {0} of entity {1} does not exist.", attributeName, entityName));
            }

            // The reply carries only the type and, for option attributes, each option's label and
            // value. The real reply carries the attribute's other properties too.
            XElement metadata = new XElement(WebServices + "AttributeMetadata", new XAttribute(Xsi + "type", attribute is EnumAttributeMetadata ? attribute.GetType().Name : "AttributeMetadata"));
            if (attribute is EnumAttributeMetadata)
            {
                metadata.Add(new XElement(WebServices + "Options", ((EnumAttributeMetadata)attribute).OptionSet.Options.Select(o =>
                    new XElement(WebServices + "Option",
                        new XElement(WebServices + "Label", new XElement(CoreTypes + "UserLocLabel", new XElement(CoreTypes + "Label", o.Label.UserLocalizedLabel.Label))),
                        new XElement(WebServices + "Value", o.Value)))));
            }
            return new XElement(WebServices + "ExecuteResponse", new XElement(WebServices + "Response", new XAttribute(Xsi + "type", "RetrieveAttributeResponse"), metadata));
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
