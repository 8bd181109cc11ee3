// Stand-in for the N-central server and the agent's web-service client to it (ServerProxy).
// No N-central server runs here: each submitted response is kept as an XML file in the
// outbox folder named by the "ServerOutbox" setting of agent.config, where a test can read it,
// and one line is printed per asset and per job completion.
using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace dradaria.agent.framework.serverproxy
{
    public class ServerProxy
    {
        private static readonly ServerProxy instance = new ServerProxy();
        private static int submitted;

        public static ServerProxy Instance { get { return instance; } }

        /// <summary>
        /// The outbox folder: the ServerOutbox setting of agent.config, else "outbox" beside the program.
        /// </summary>
        public static string Outbox
        {
            get
            {
                string folder = "outbox";
                string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent.config");
                if (File.Exists(config))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(config);
                    XmlElement node = (XmlElement)doc.SelectSingleNode("/configuration/appSettings/add[@key='ServerOutbox']");
                    if (node != null)
                        folder = node.GetAttribute("value");
                }
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            }
        }

        /// <summary>
        /// Receives one response (a DTOResponse) and records it.
        /// </summary>
        public void Submit(object response)
        {
            string folder = Outbox;
            Directory.CreateDirectory(folder);
            int number = Interlocked.Increment(ref submitted);
            string path = Path.Combine(folder, string.Format("{0:yyyyMMddHHmmssfff}-{1:D4}.xml", DateTime.Now, number));
            XmlSerializer serializer = new XmlSerializer(response.GetType());
            using (StreamWriter writer = new StreamWriter(path))
                serializer.Serialize(writer, response);

            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            string jobId = doc.DocumentElement["JobId"].InnerText;
            XmlNodeList assets = doc.SelectNodes("/*/Assets/T_AssetData");
            foreach (XmlElement asset in assets)
            {
                XmlNodeList tables = asset.SelectNodes("CimData/T_CimData/CimTableName");
                string names = string.Empty;
                foreach (XmlNode table in tables)
                    names += (names.Length > 0 ? "," : string.Empty) + table.InnerText;
                Console.WriteLine("N-central: job {0} asset {1} ({2}) tables: {3}",
                    jobId, Text(asset["HostName"]), Text(asset["ScanIp"]), names);
            }
            if (assets.Count == 0 && doc.DocumentElement["Complete"].InnerText == "true")
                Console.WriteLine("N-central: job {0} complete {1}", jobId, Text(doc.DocumentElement["ErrorMessage"]));
        }

        private static string Text(XmlElement element)
        {
            return element == null ? string.Empty : element.InnerText;
        }
    }
}
