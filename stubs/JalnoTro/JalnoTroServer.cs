// Stand-in for the JalnoTro signing service, which can't be reached from here. A small HTTP server on
// a loopback prefix that answers the SOAP the plug-ins send, at the paths they build
// ({root}/Services/DocumentNOW/v2/DocumentNOW.svc/<service>/text), holding documents and envelopes in
// memory. POST {root}/Sign, with a document's Id and AuthToken and the entered values as Name=Value
// form fields, is what a signer does: it signs the document and completes it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace JalnoTro
{
    public sealed class JalnoTroServer : IDisposable
    {
        private const string ServicePath = "/Services/DocumentNOW/v2/DocumentNOW.svc/";
        private const string ServiceNamespace = "https://www.jalnotro.net/Services/DocumentNOW/";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        // The element each service answers its errors with.
        private static readonly Dictionary<string, string> ExceptionElements = new Dictionary<string, string>
        {
            { "Submit", "DocumentException" },
            { "CheckStatus", "StatusCheckException" },
            { "ViewHistory", "HistoryViewException" },
            { "Download", "DownloadException" },
            { "GetDocumentValues", "DocumentValuesException" },
            { "Envelopes", "EnvelopeException" },
        };

        public class Event
        {
            public string Type;
            public DateTime Date;
        }

        public class Document
        {
            public string Id, AuthToken, ContextIdentifier;
            public XElement Submitted;           // the Document or FileDocument element as it was sent
            public string Status = "SigningStepInProgress";
            public Envelope Envelope;
            public Dictionary<string, string> Values = new Dictionary<string, string>();
            public List<Event> Events = new List<Event>();
        }

        public class Envelope
        {
            public string Id, AuthToken, ContextIdentifier;
            public XElement Request;             // the CreateEnvelope request as it was sent
            public string Status = "Created";
            public List<Document> Documents = new List<Document>();
            public List<Event> Events = new List<Event>();
        }

        private class Refusal : Exception
        {
            public Refusal(string message) : base(message) { }
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private int lastId = 1000;

        public Dictionary<string, Document> Documents { get; } = new Dictionary<string, Document>();
        public Dictionary<string, Envelope> Envelopes { get; } = new Dictionary<string, Envelope>();

        /// <summary>The site root URL to configure in Dynamics: the prefix without its trailing slash.</summary>
        public string RootUrl { get; }

        public JalnoTroServer(string prefix)
        {
            if (!prefix.EndsWith("/")) prefix += "/";
            Uri uri = new Uri(prefix);
            if (!uri.IsLoopback)
            {
                throw new ArgumentException("The JalnoTro stand-in listens on loopback addresses only: " + prefix);
            }
            RootUrl = prefix.TrimEnd('/');
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Starts a server on a free port of 127.0.0.1.</summary>
        public static JalnoTroServer StartOnFreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new JalnoTroServer($"http://127.0.0.1:{port}/");
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext http;
                try { http = listener.GetContext(); }
                catch (Exception) { return; }
                int status = 200;
                string answer, type = "text/xml; charset=utf-8";
                try
                {
                    string path = "/" + http.Request.Url.AbsolutePath.Trim('/');
                    string body = new StreamReader(http.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    lock (gate)
                    {
                        if (http.Request.HttpMethod != "POST")
                        {
                            answer = null;
                        }
                        else if (path.Equals("/Sign", StringComparison.OrdinalIgnoreCase))
                        {
                            type = "text/plain; charset=utf-8";
                            answer = Sign(HttpUtility.ParseQueryString(body), out status);
                        }
                        else if (path.StartsWith(ServicePath, StringComparison.OrdinalIgnoreCase) && path.EndsWith("/text", StringComparison.OrdinalIgnoreCase))
                        {
                            string service = path.Substring(ServicePath.Length, path.Length - ServicePath.Length - "/text".Length);
                            answer = Answer(service, (http.Request.Headers["SOAPAction"] ?? string.Empty).Trim('"'), body);
                        }
                        else
                        {
                            answer = null;
                        }
                    }
                    if (answer == null)
                    {
                        status = 404;
                        type = "text/plain; charset=utf-8";
                        answer = "Not found: " + path;
                    }
                }
                catch (Exception e)
                {
                    status = 500;
                    type = "text/plain; charset=utf-8";
                    answer = e.Message;
                }
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    http.Response.StatusCode = status;
                    http.Response.ContentType = type;
                    http.Response.ContentLength64 = bytes.Length;
                    http.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    http.Response.Close();
                }
                catch (Exception) { }
            }
        }

        /// <summary>Answers one SOAP request; null for a service this stand-in doesn't have.</summary>
        private string Answer(string service, string soapAction, string body)
        {
            string exceptionElement;
            if (!ExceptionElements.TryGetValue(service, out exceptionElement)) return null;
            XNamespace ns = ServiceNamespace + service;
            string operation = service;
            object content;
            try
            {
                XElement request = XDocument.Parse(body).Root.Element(Soap + "Body").Elements().First();
                operation = request.Name.LocalName;
                switch (service)
                {
                    case "Submit": content = Submit(ns, request); break;
                    case "CheckStatus": content = CheckStatus(ns, request); break;
                    case "ViewHistory": content = ViewHistory(ns, request); break;
                    case "Download": content = Download(ns, request); break;
                    case "GetDocumentValues": content = GetDocumentValues(ns, request); break;
                    default:
                        operation = soapAction.Substring(soapAction.LastIndexOf('/') + 1);
                        content = EnvelopeAction(ns, operation, request.Element(ns + "Request"));
                        break;
                }
            }
            catch (Refusal refusal)
            {
                content = new XElement(ns + exceptionElement, new XAttribute("Severity", "Fatal"), refusal.Message);
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is InvalidOperationException || e is NullReferenceException)
            {
                content = new XElement(ns + exceptionElement, new XAttribute("Severity", "Fatal"), "The request could not be read: " + e.Message);
            }
            XElement reply = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap.NamespaceName),
                new XElement(Soap + "Body", new XElement(ns + (operation + "Response"), content)));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + reply.ToString(SaveOptions.DisableFormatting);
        }

        private object Submit(XNamespace ns, XElement request)
        {
            List<XElement> results = new List<XElement>();
            foreach (XElement submitted in request.Element(ns + "Documents").Elements())
            {
                XElement metadata = submitted.Element(ns + "Metadata");
                if (string.IsNullOrWhiteSpace((string)metadata.Attribute("UserName")))
                {
                    throw new Refusal("The document's Metadata has no UserName.");
                }
                bool isFile = submitted.Name.LocalName == "FileDocument";
                if (!isFile && string.IsNullOrWhiteSpace((string)submitted.Element(ns + "Template")?.Attribute("Id")))
                {
                    throw new Refusal("The document names no template Id.");
                }
                if (isFile && string.IsNullOrEmpty((string)submitted.Element(ns + "UnderlyingFile")?.Element(ns + "Data")))
                {
                    throw new Refusal("The file document has no UnderlyingFile data.");
                }
                Envelope envelope = null;
                string envelopeId = (string)metadata.Attribute("EnvelopeId");
                if (!string.IsNullOrEmpty(envelopeId))
                {
                    if (!Envelopes.TryGetValue(envelopeId, out envelope)) throw new Refusal($"Envelope {envelopeId} is unknown.");
                    if (envelope.Status != "Created") throw new Refusal($"Envelope {envelopeId} is {envelope.Status} and takes no more documents.");
                }
                Document document = new Document
                {
                    Id = NextId(),
                    AuthToken = Guid.NewGuid().ToString("N"),
                    ContextIdentifier = (string)submitted.Attribute("ContextIdentifier"),
                    Submitted = submitted,
                    Envelope = envelope,
                };
                document.Events.Add(new Event { Type = "Submitted", Date = DateTime.UtcNow });
                envelope?.Documents.Add(document);
                Documents[document.Id] = document;
                results.Add(new XElement(ns + "DocumentResult", new XAttribute("Id", document.Id), new XAttribute("AuthToken", document.AuthToken)));
            }
            return new XElement(ns + "DocumentResults", results);
        }

        private object CheckStatus(XNamespace ns, XElement request)
        {
            return request.Element(ns + "DocumentStatusChecks").Elements().Select(check =>
            {
                Document document = FindDocument(check, "Id");
                string status = StatusOf(document);
                XElement result = new XElement(ns + "DocumentStatusCheckResult", new XAttribute("Id", document.Id), new XAttribute("StatusType", status));
                if (status == "SigningStepInProgress" && document.Envelope != null && document.Envelope.Status == "Created")
                {
                    result.Add(new XAttribute("StatusDetails", "Waiting for the envelope to be sent"));
                }
                result.Add(new XAttribute("StatusDate", document.Events.Last().Date.ToString("s")));
                return result;
            }).ToList();
        }

        private object ViewHistory(XNamespace ns, XElement request)
        {
            return request.Element(ns + "DocumentHistoryViews").Elements().Select(view =>
            {
                Document document = FindDocument(view, "Id");
                return new XElement(ns + "Events", new XAttribute("Id", document.Id), EventElements(ns, document.Events));
            }).ToList();
        }

        private object Download(XNamespace ns, XElement request)
        {
            XElement query = request.Element(ns + "Request");
            Document document = FindDocument(query, "DocumentId");
            if (StatusOf(document) != "Completed") throw new Refusal($"Document {document.Id} is not completed.");
            string password = (string)document.Submitted.Element(SubmitName("Metadata")).Attribute("Password");
            if (!string.IsNullOrEmpty(password) && password != (string)query.Attribute("Password"))
            {
                throw new Refusal($"Document {document.Id} is protected by a password, and the right one was not given.");
            }
            string file = (string)document.Submitted.Element(SubmitName("UnderlyingFile"))?.Element(SubmitName("Data"));
            return new XElement(ns + "FileData", file ?? Convert.ToBase64String(Pdf(Summary(document))));
        }

        private object GetDocumentValues(XNamespace ns, XElement request)
        {
            Document document = FindDocument(request.Element(ns + "DocumentValuesQuery"), "Id");
            return new XElement(ns + "JotBlocks", document.Values.Select(value =>
                new XElement(ns + "JotBlockInfo", new XAttribute("Name", value.Key), new XAttribute("Value", value.Value))));
        }

        private object EnvelopeAction(XNamespace ns, string operation, XElement request)
        {
            Envelope envelope;
            switch (operation)
            {
                case "CreateEnvelope":
                    if (string.IsNullOrWhiteSpace((string)request.Attribute("UserName"))) throw new Refusal("The envelope request has no UserName.");
                    envelope = new Envelope
                    {
                        Id = NextId(),
                        AuthToken = Guid.NewGuid().ToString("N"),
                        ContextIdentifier = (string)request.Attribute("ContextIdentifier"),
                        Request = request,
                    };
                    envelope.Events.Add(new Event { Type = "Created", Date = DateTime.UtcNow });
                    Envelopes[envelope.Id] = envelope;
                    return new XElement(ns + "CreateEnvelopeResult", new XAttribute("EnvelopeId", envelope.Id), new XAttribute("AuthToken", envelope.AuthToken));
                case "CloseEnvelope":
                    envelope = FindEnvelope(request);
                    if (envelope.Status != "Created") throw new Refusal($"Envelope {envelope.Id} is {envelope.Status}; only a Created envelope can be closed.");
                    envelope.Status = "InProgress";
                    envelope.Events.Add(new Event { Type = "Closed", Date = DateTime.UtcNow });
                    return new XElement(ns + "CloseEnvelopeResult", new XAttribute("EnvelopeId", envelope.Id));
                case "CheckEnvelopeStatus":
                    envelope = FindEnvelope(request);
                    return new object[]
                    {
                        new XElement(ns + "CheckEnvelopeStatusResult", new XAttribute("EnvelopeId", envelope.Id), new XAttribute("Status", envelope.Status)),
                        new XElement(ns + "History", EventElements(ns, envelope.Events)),
                    };
                default:
                    throw new Refusal($"Unknown envelope action '{operation}'.");
            }
        }

        /// <summary>What a signer does: enters values, signs, and so completes the document.</summary>
        private string Sign(System.Collections.Specialized.NameValueCollection form, out int status)
        {
            Document document;
            status = 409;
            if (form["Id"] == null || !Documents.TryGetValue(form["Id"], out document) || document.AuthToken != form["AuthToken"])
            {
                status = 404;
                return "No document has that Id and AuthToken.";
            }
            string current = StatusOf(document);
            if (current != "SigningStepInProgress") return $"Document {document.Id} is {current} and can't be signed.";
            if (document.Envelope != null && document.Envelope.Status == "Created")
            {
                return $"Document {document.Id} waits for its envelope {document.Envelope.Id} to be closed.";
            }
            foreach (string name in form.AllKeys.Where(key => key != "Id" && key != "AuthToken"))
            {
                document.Values[name] = form[name];
            }
            document.Status = "Completed";
            document.Events.Add(new Event { Type = "Signed", Date = DateTime.UtcNow });
            document.Events.Add(new Event { Type = "Completed", Date = DateTime.UtcNow });
            Envelope envelope = document.Envelope;
            if (envelope != null && envelope.Documents.All(d => d.Status == "Completed"))
            {
                envelope.Status = "Completed";
                envelope.Events.Add(new Event { Type = "Completed", Date = DateTime.UtcNow });
            }
            status = 200;
            return $"Document {document.Id} signed.";
        }

        private Document FindDocument(XElement query, string idAttribute)
        {
            Document document;
            string id = (string)query.Attribute(idAttribute);
            if (id == null || !Documents.TryGetValue(id, out document)
                || document.AuthToken != (string)query.Attribute("AuthToken")
                || document.ContextIdentifier != (string)query.Attribute("ContextIdentifier"))
            {
                throw new Refusal($"No document {id} matches the given ContextIdentifier and AuthToken.");
            }
            return document;
        }

        private Envelope FindEnvelope(XElement query)
        {
            Envelope envelope;
            string id = (string)query.Attribute("EnvelopeId");
            if (id == null || !Envelopes.TryGetValue(id, out envelope)
                || envelope.AuthToken != (string)query.Attribute("AuthToken")
                || envelope.ContextIdentifier != (string)query.Attribute("ContextIdentifier"))
            {
                throw new Refusal($"No envelope {id} matches the given ContextIdentifier and AuthToken.");
            }
            return envelope;
        }

        private static string StatusOf(Document document)
        {
            DateTime expires;
            string expiration = (string)document.Submitted.Element(SubmitName("Metadata"))?.Attribute("ExpirationDate");
            if (document.Status != "Completed" && expiration != null
                && DateTime.TryParseExact(expiration, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expires)
                && DateTime.Today > expires)
            {
                return "Expired";
            }
            return document.Status;
        }

        private static XName SubmitName(string name)
        {
            return XName.Get(name, ServiceNamespace + "Submit");
        }

        private static IEnumerable<XElement> EventElements(XNamespace ns, List<Event> events)
        {
            return events.Select(e => new XElement(ns + "Event", new XAttribute("Type", e.Type), new XAttribute("Date", e.Date.ToString("s"))));
        }

        private string NextId()
        {
            return (++lastId).ToString(CultureInfo.InvariantCulture);
        }

        private static IEnumerable<string> Summary(Document document)
        {
            yield return $"JalnoTro document {document.Id} (signed {document.Events.Last().Date:s})";
            yield return "Template: " + (string)document.Submitted.Element(SubmitName("Template"))?.Attribute("Id");
            yield return "Parameters:";
            foreach (XElement parameter in document.Submitted.Descendants(SubmitName("Parameter")))
            {
                yield return $"  {(string)parameter.Attribute("Name")} = {(string)parameter.Attribute("Value")}";
            }
            yield return "Entered values:";
            foreach (KeyValuePair<string, string> value in document.Values)
            {
                yield return $"  {value.Key} = {value.Value}";
            }
        }

        /// <summary>A one-page PDF showing the given lines of text.</summary>
        private static byte[] Pdf(IEnumerable<string> lines)
        {
            StringBuilder text = new StringBuilder("BT /F1 11 Tf 50 760 Td 14 TL\n");
            foreach (string line in lines)
            {
                text.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            }
            text.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }
    }
}
