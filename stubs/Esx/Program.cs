// Stands in for a VMware ESX host's vSphere web-services SDK endpoint (SOAP over HTTPS at /sdk) on 127.0.0.5:443,
// serving the calls NAVMwareProbe makes (RetrieveServiceContent, Login, RetrieveProperties, Logout) from the
// description of one host in esx-host.xml beside it. The certificate is self-signed and made at start.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Esx
{
    public static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Vim = "urn:vim25";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private const string Cookie = "vmware_soap_session";
        private const string HostObject = "ha-host";

        private static XElement host;
        private static readonly ConcurrentDictionary<string, string> sessions = new ConcurrentDictionary<string, string>();

        public static void Main(string[] args)
        {
            host = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "esx-host.xml")).Root;

            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            X509Certificate2 certificate = MakeCertificate();
            builder.WebHost.ConfigureKestrel(kestrel =>
                kestrel.Listen(IPAddress.Parse("127.0.0.5"), 443, listen => listen.UseHttps(certificate)));
            WebApplication app = builder.Build();
            app.MapPost("/sdk", Serve);
            Console.WriteLine("ESX host {0} on https://127.0.0.5:443/sdk", host.Element("host").Attribute("name").Value);
            app.Run();
        }

        private static X509Certificate2 MakeCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=" + host.Element("host").Attribute("name").Value, key,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Parse("127.0.0.5"));
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                {
                    // Kestrel wants the key in a form it can hand to the TLS layer.
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
                }
            }
        }

        private static async Task Serve(HttpContext context)
        {
            XElement call;
            using (StreamReader reader = new StreamReader(context.Request.Body))
            {
                call = XDocument.Parse(await reader.ReadToEndAsync()).Root.Element(Soap + "Body").Elements().First();
            }
            XElement answer;
            switch (call.Name.LocalName)
            {
                case "RetrieveServiceContent":
                    // A real ESX host's ServiceContent carries many more references, such as the
                    // view manager and search index. This stub returns only the root folder,
                    // property collector, about block and session manager.
                    answer = Returnval(call, new XElement(Vim + "returnval",
                        Reference("rootFolder", "Folder", "ha-folder-root"),
                        Reference("propertyCollector", "PropertyCollector", "ha-property-collector"),
                        new XElement(Vim + "about", host.Element("about").Elements().Select(e => new XElement(Vim + e.Name.LocalName, e.Value))),
                        Reference("sessionManager", "SessionManager", "ha-sessionmgr")));
                    break;
                case "Login":
                    answer = Login(context, call);
                    break;
                case "RetrieveProperties":
                    answer = LoggedIn(context) ?? RetrieveProperties(call);
                    break;
                case "Logout":
                    answer = LoggedIn(context) ?? Returnval(call, null);
                    sessions.TryRemove(context.Request.Cookies[Cookie] ?? string.Empty, out _);
                    break;
                default:
                    // Any other SDK method gets a NotImplemented fault here, where a real host
                    // would serve it.
                    answer = Fault("NotImplemented", "The stand-in ESX host does not serve " + call.Name.LocalName);
                    break;
            }
            context.Response.StatusCode = answer.Name == Soap + "Fault" ? 500 : 200;
            context.Response.ContentType = "text/xml; charset=utf-8";
            XDocument envelope = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", Soap), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                new XElement(Soap + "Body", answer)));
            await context.Response.WriteAsync(envelope.ToString(SaveOptions.DisableFormatting));
        }

        private static XElement Login(HttpContext context, XElement call)
        {
            string user = (string)call.Element(Vim + "userName");
            if (user != (string)host.Attribute("user") || (string)call.Element(Vim + "password") != (string)host.Attribute("password"))
            {
                return Fault("InvalidLogin", "Cannot complete login due to an incorrect user name or password.");
            }
            string session = Guid.NewGuid().ToString();
            sessions[session] = user;
            context.Response.Cookies.Append(Cookie, session, new CookieOptions { Path = "/", HttpOnly = true, Secure = true });
            DateTime now = DateTime.UtcNow;
            return Returnval(call, new XElement(Vim + "returnval",
                new XElement(Vim + "key", session), new XElement(Vim + "userName", user), new XElement(Vim + "fullName", user),
                new XElement(Vim + "loginTime", now.ToString("o")), new XElement(Vim + "lastActiveTime", now.ToString("o")),
                new XElement(Vim + "locale", "en"), new XElement(Vim + "messageLocale", "en")));
        }

        /// <summary>
        /// A NotAuthenticated fault when the call comes without a session of Login; else null.
        /// </summary>
        private static XElement LoggedIn(HttpContext context)
        {
            string session = context.Request.Cookies[Cookie];
            if (session != null && sessions.ContainsKey(session))
            {
                return null;
            }
            return Fault("NotAuthenticated", "The session is not authenticated.");
        }

        private static XElement RetrieveProperties(XElement call)
        {
            XElement result = new XElement(Vim + "returnval");
            foreach (XElement spec in call.Elements(Vim + "specSet"))
            {
                // Only the first objectSet's obj of each specSet is read, any selectSet traversal
                // is ignored, and only HostSystem ha-host with the paths name and summary.hardware
                // is served. A real host follows traversal specs and answers every valid property
                // path, where this stub returns InvalidProperty.
                XElement obj = spec.Element(Vim + "objectSet").Element(Vim + "obj");
                if ((string)obj.Attribute("type") != "HostSystem" || obj.Value != HostObject)
                {
                    return Fault("ManagedObjectNotFound", "The object '" + obj.Value + "' has already been deleted or has not been completely created");
                }
                result.Add(Reference("obj", "HostSystem", HostObject));
                foreach (XElement path in spec.Element(Vim + "propSet").Elements(Vim + "pathSet"))
                {
                    XElement value;
                    if (path.Value == "name")
                    {
                        value = new XElement(Vim + "val", new XAttribute(Xsi + "type", "xsd:string"), host.Element("host").Attribute("name").Value);
                    }
                    else if (path.Value == "summary.hardware")
                    {
                        value = new XElement(Vim + "val", new XAttribute(Xsi + "type", "HostHardwareSummary"), Vim25(host.Element("host").Element("hardware")).Elements());
                    }
                    else
                    {
                        return Fault("InvalidProperty", "The stand-in ESX host has no property " + path.Value);
                    }
                    result.Add(new XElement(Vim + "propSet", new XElement(Vim + "name", path.Value), value));
                }
            }
            return Returnval(call, result);
        }

        private static XElement Vim25(XElement element)
        {
            return new XElement(Vim + element.Name.LocalName, element.HasElements ? (object)element.Elements().Select(Vim25) : element.Value);
        }

        private static XElement Reference(string name, string type, string value)
        {
            return new XElement(Vim + name, new XAttribute("type", type), value);
        }

        private static XElement Returnval(XElement call, XElement returnval)
        {
            return new XElement(Vim + (call.Name.LocalName + "Response"), returnval);
        }

        private static XElement Fault(string fault, string text)
        {
            return new XElement(Soap + "Fault",
                new XElement("faultcode", "ServerFaultCode"),
                new XElement("faultstring", text),
                new XElement("detail", new XElement(Vim + (fault + "Fault"), new XAttribute(Xsi + "type", fault))));
        }
    }
}
