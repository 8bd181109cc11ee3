/*
 * Probes a host over the vSphere SOAP web-services endpoint to tell whether it is VMware and,
 * given credentials, to build asset-discovery tables for it. Each configured port is asked for the
 * service content without logging in; that answer also sets IsVCenter and names the session
 * manager and property collector used by the later calls. GetAssetDiscoData then tries each
 * credential on each answering port and describes the host with the first accepted one, logging
 * out afterwards. Every call goes through Invoke, which shares one cookie container so the login
 * session carries over to the calls that follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Finds and describes a VMware ESX host or vCenter through its vSphere web-services SDK (SOAP over HTTPS at /sdk).
    /// </summary>
    public class NAVMwareProbe
    {
        private static readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NAVMwareProbe)));

        private const string VIM_NS = "urn:vim25";
        private const string SOAP_NS = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string SOAP_ACTION = "urn:vim25/6.0";
        private const int DEFAULT_PORT = 443;
        private const int TIMEOUT_MS = 10000;
        // The host agent's own HostSystem object on an ESX host.
        private const string ESX_HOST = "ha-host";

        private readonly string m_ip;
        private readonly VMwareCredentals m_credentials;
        /// <summary>
        /// Shared by every request from this instance, so the session cookie set by Login is sent
        /// with Describe's and Logout's requests.
        /// </summary>
        private readonly CookieContainer m_cookies = new CookieContainer();

        public NAVMwareProbe(string ip, IConnectionInfoProvider credentials)
        {
            m_ip = ip;
            // The cast throws InvalidCastException if the provider passed in is not a
            // VMwareCredentals.
            m_credentials = (VMwareCredentals)credentials;
        }

        /// <summary>
        /// Set as a side effect of RetrieveServiceContent, so it reflects the last port that
        /// answered with About info, and stays false until one has.
        /// </summary>
        public bool IsVCenter { get; private set; }

        public bool IsVmware()
        {
            // Stops at the first port that gives service content; the rest are not tried.
            foreach (int port in Ports())
            {
                if (RetrieveServiceContent(port) != null)
                {
                    return true;
                }
            }
            return false;
        }

        public T_CimHolder GetAssetDiscoData()
        {
            // With no credentials nothing is contacted at all, not even the unauthenticated
            // service-content call.
            if (m_credentials.CredentialList == null || m_credentials.CredentialList.Length == 0)
            {
                logger.ErrorFormat("{0} VMware: no credentials to log in with", m_ip);
                return null;
            }
            foreach (int port in Ports())
            {
                XmlElement content = RetrieveServiceContent(port);
                if (content == null)
                {
                    continue;
                }
                // The first credential whose login succeeds ends the search; its Describe result
                // is returned even if it holds only the operating-system table.
                foreach (KeyValuePair<string, string> credential in m_credentials.CredentialList)
                {
                    if (!Login(port, content, credential))
                    {
                        continue;
                    }
                    try
                    {
                        // The finally block logs out even when Describe throws, so a failed
                        // description does not leave the session open.
                        return Describe(port, content);
                    }
                    finally
                    {
                        Logout(port, content);
                    }
                }
                // Reached only when every credential failed on this answering port; the loop then
                // moves on to the next port.
                logger.ErrorFormat("{0} VMware: none of the {1} credentials was accepted on port {2}", m_ip, m_credentials.CredentialList.Length, port);
            }
            return null;
        }

        private IEnumerable<int> Ports()
        {
            // With no ports configured only 443 is tried.
            if (m_credentials.WebServicesPorts == null || m_credentials.WebServicesPorts.Count == 0)
            {
                return new int[] { DEFAULT_PORT };
            }
            return m_credentials.WebServicesPorts;
        }

        /// <summary>
        /// The ServiceContent the SDK gives anyone, or null when the port doesn't answer as VMware.
        /// </summary>
        private XmlElement RetrieveServiceContent(int port)
        {
            try
            {
                // RetrieveServiceContent needs no session; a missing returnval or About element is
                // treated the same as a port that is not VMware.
                XmlElement content = Invoke(port, Request("RetrieveServiceContent", "ServiceInstance", "ServiceInstance", string.Empty))["returnval", VIM_NS];
                XmlElement about = content == null ? null : content["about", VIM_NS];
                if (about == null)
                {
                    logger.DebugFormat("{0} VMware: port {1} gave no About info", m_ip, port);
                    return null;
                }
                // An apiType of "VirtualCenter" marks a vCenter; any other value, or none, is
                // treated as an ESX host.
                IsVCenter = Text(about, "apiType") == "VirtualCenter";
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} VMware: port {1} is {2} ({3})", m_ip, port, Text(about, "fullName"), Text(about, "apiType"));
                }
                return content;
            }
            catch (Exception e)
            {
                // Any exception here, whether a refused connection, a timeout, non-XML or a SOAP
                // fault, means the port is not counted as VMware.
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} VMware: port {1} does not answer as VMware: {2}", m_ip, port, e.Message);
                }
                return null;
            }
        }

        private bool Login(int port, XmlElement content, KeyValuePair<string, string> credential)
        {
            // The session manager's type attribute and text together form the managed object
            // reference sent as _this.
            XmlElement sessionManager = content["sessionManager", VIM_NS];
            // Credentials are escaped because parameters are inserted into the envelope unescaped
            // by Request; a password such as a<b becomes a&lt;b.
            string parameters = string.Format("<userName>{0}</userName><password>{1}</password>",
                SecurityElement.Escape(credential.Key), SecurityElement.Escape(credential.Value));
            try
            {
                Invoke(port, Request("Login", sessionManager.GetAttribute("type"), sessionManager.InnerText, parameters));
                return true;
            }
            catch (WebException e)
            {
                logger.ErrorFormat("{0} VMware: login as {1} on port {2} failed: {3}", m_ip, credential.Key, port, e.Message);
                return false;
            }
        }

        private void Logout(int port, XmlElement content)
        {
            XmlElement sessionManager = content["sessionManager", VIM_NS];
            try
            {
                Invoke(port, Request("Logout", sessionManager.GetAttribute("type"), sessionManager.InnerText, string.Empty));
            }
            catch (WebException e)
            {
                logger.DebugFormat("{0} VMware: logout failed: {1}", m_ip, e.Message);
            }
        }

        /// <summary>
        /// The tables of the logged-in host: its operating system from the About info and, on an ESX host,
        /// the host's name and hardware.
        /// </summary>
        private T_CimHolder Describe(int port, XmlElement content)
        {
            List<T_CimData> cims = new List<T_CimData>();
            XmlElement about = content["about", VIM_NS];

            Dictionary<string, string> os = new Dictionary<string, string>();
            CimHelper.AddDataValue(os, CimHelper.REPORTEDOS, Text(about, "fullName"));
            CimHelper.AddDataValue(os, CimHelper.VERSION, Text(about, "version"));
            CimHelper.AddDataValue(os, CimHelper.PUBLISHER, Text(about, "vendor"));
            CimHelper.AddCimDataTable(cims, OperatingSystemKeys.CLASS_NAME, OperatingSystemKeys.FIELDS, OperatingSystemKeys.KEYS, os);

            // For a vCenter only the operating-system table is produced; host name and hardware
            // are read only from an ESX host's own HostSystem.
            if (!IsVCenter)
            {
                XmlElement propertyCollector = content["propertyCollector", VIM_NS];
                // Asks the property collector for two properties, name and summary.hardware, of
                // the single HostSystem object given by ESX_HOST.
                string spec = "<specSet><propSet><type>HostSystem</type><pathSet>name</pathSet><pathSet>summary.hardware</pathSet></propSet>" +
                    "<objectSet><obj type=\"HostSystem\">" + ESX_HOST + "</obj></objectSet></specSet>";
                XmlElement host = Invoke(port, Request("RetrieveProperties", propertyCollector.GetAttribute("type"), propertyCollector.InnerText, spec))["returnval", VIM_NS];

                string name = null;
                XmlElement hardware = null;
                // Each propSet pairs a property path in its name child with its value in val; they
                // are matched by path, so their order in the answer does not matter.
                foreach (XmlElement prop in host.GetElementsByTagName("propSet", VIM_NS))
                {
                    if (Text(prop, "name") == "name")
                    {
                        name = Text(prop, "val");
                    }
                    else if (Text(prop, "name") == "summary.hardware")
                    {
                        hardware = prop["val", VIM_NS];
                    }
                }

                Dictionary<string, string> computer = new Dictionary<string, string>();
                // The host name is split at its first dot: "esx01.lab.local" gives NetbiosName
                // "esx01" and Domain "lab.local", while a name with no dot becomes the NetbiosName
                // and no Domain is added.
                int dot = name.IndexOf('.');
                CimHelper.AddDataValue(computer, "NetbiosName", dot < 0 ? name : name.Substring(0, dot));
                if (dot >= 0)
                {
                    CimHelper.AddDataValue(computer, "Domain", name.Substring(dot + 1));
                }
                CimHelper.AddDataValue(computer, "Manufacturer", Text(hardware, "vendor"));
                CimHelper.AddDataValue(computer, "Model", Text(hardware, "model"));
                CimHelper.AddDataValue(computer, "UUID", Text(hardware, "uuid"));
                CimHelper.AddDataValue(computer, "TotalPhysicalMemory", Text(hardware, "memorySize"));
                // SerialNumberTag is written whenever it is seen; ServiceTag is written only while
                // no SerialNumber value has been found yet.
                foreach (XmlElement info in hardware.GetElementsByTagName("otherIdentifyingInfo", VIM_NS))
                {
                    string key = Text(info["identifierType", VIM_NS], "key");
                    if (key == "SerialNumberTag" || (key == "ServiceTag" && CimHelper.FindDataValue(computer, "SerialNumber") == null))
                    {
                        CimHelper.AddDataValue(computer, "SerialNumber", Text(info, "identifierValue"));
                    }
                }
                CimHelper.AddCimDataTable(cims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, computer);

                // One processor row per CPU package; with zero packages the loop does not run and
                // no core division happens.
                int packages = int.Parse(Text(hardware, "numCpuPkgs"));
                List<Dictionary<string, string>> processors = new List<Dictionary<string, string>>();
                for (int i = 0; i < packages; i++)
                {
                    Dictionary<string, string> processor = new Dictionary<string, string>();
                    CimHelper.AddDataValue(processor, "CPUID", string.Format("CPU{0}", i));
                    CimHelper.AddDataValue(processor, "Name", Text(hardware, "cpuModel"));
                    CimHelper.AddDataValue(processor, "Description", Text(hardware, "cpuModel"));
                    CimHelper.AddDataValue(processor, "MaxClockSpeed", Text(hardware, "cpuMhz"));
                    // Cores are split evenly with integer division: 16 cores over 2 packages gives
                    // 8 each, while 10 over 4 gives 2.
                    CimHelper.AddDataValue(processor, "NumberCpuCores", (int.Parse(Text(hardware, "numCpuCores")) / packages).ToString());
                    processors.Add(processor);
                }
                CimHelper.AddCimDataTable(cims, "Processor", ProcessorKeys.FIELDS, ProcessorKeys.KEYS, processors.ToArray(), false);

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} VMware: ESX host {1}, {2} {3}", m_ip, name, Text(hardware, "vendor"), Text(hardware, "model"));
                }
            }
            return new T_CimHolder { CimDataArray = cims.ToArray() };
        }

        /// <summary>
        /// Only thisValue is escaped here; parameters go into the body as given, so callers must
        /// escape any text they put in it.
        /// </summary>
        private static string Request(string method, string thisType, string thisValue, string parameters)
        {
            return string.Format("<soapenv:Envelope xmlns:soapenv=\"{0}\"><soapenv:Body><{1} xmlns=\"{2}\"><_this type=\"{3}\">{4}</_this>{5}</{1}></soapenv:Body></soapenv:Envelope>",
                SOAP_NS, method, VIM_NS, thisType, SecurityElement.Escape(thisValue), parameters);
        }

        /// <summary>
        /// Posts one SOAP request and gives the element in the answer's body; a SOAP fault is thrown as a
        /// WebException with the fault's text.
        /// </summary>
        private XmlElement Invoke(int port, string envelope)
        {
            // Every call posts to the /sdk path of the same address, using the port chosen by the
            // caller.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("https://{0}:{1}/sdk", m_ip, port));
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", SOAP_ACTION);
            request.Timeout = TIMEOUT_MS;
            // Reusing m_cookies is what keeps the calls after Login inside the logged-in session.
            request.CookieContainer = m_cookies;
            // ESX hosts come with a self-signed certificate.
            request.ServerCertificateValidationCallback = delegate { return true; };
            byte[] data = Encoding.UTF8.GetBytes(envelope);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // A SOAP fault comes with status 500.
                if (e.Response == null)
                {
                    // No response at all, as on a timeout or refused connection, is rethrown
                    // unchanged; only an error status that carries a body goes on to be parsed.
                    throw;
                }
                response = (HttpWebResponse)e.Response;
            }

            XmlDocument document = new XmlDocument();
            using (response)
            {
                // A response body that is not XML makes Load throw, and that exception is not
                // turned into a WebException.
                document.Load(response.GetResponseStream());
            }
            XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("soapenv", SOAP_NS);
            // Takes the first element under the SOAP Body, which is either the method's response
            // element or a Fault.
            XmlElement body = (XmlElement)document.SelectSingleNode("/soapenv:Envelope/soapenv:Body/*", ns);
            if (body == null)
            {
                throw new WebException("no SOAP answer");
            }
            if (body.LocalName == "Fault" && body.NamespaceURI == SOAP_NS)
            {
                // The fault text becomes the WebException message, which Login and Logout log.
                throw new WebException(Text(body, "faultstring"));
            }
            return body;
        }

        /// <summary>
        /// Falls back to an unqualified child because SOAP fault children such as faultstring carry
        /// no namespace, while vim25 answers use urn:vim25; a missing child gives null.
        /// </summary>
        private static string Text(XmlElement parent, string name)
        {
            XmlElement child = parent[name, VIM_NS] ?? parent[name];
            return child == null ? null : child.InnerText;
        }
    }
}
