// Stand-in for an Asigra DS-Client, the backup client that NABackupProbe asks for its backup sets.
// Its own interface can't be had here, so it answers the probe's one plain request: GET /backupsets
// on 127.0.0.6:4411 with basic authentication, answered by <BackupSets> with one <BackupSet> element per
// set (attributes named as the "BackupJob" fields) from backupsets.txt beside it; a wrong user or password gets 401.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace DsClient
{
    public static class Program
    {
        public static void Main()
        {
            Dictionary<string, string> login = new Dictionary<string, string>();
            List<Dictionary<string, string>> sets = new List<Dictionary<string, string>>();
            Dictionary<string, string> block = login;
            foreach (string raw in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backupsets.txt")))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line == "[BackupSet]")
                {
                    block = new Dictionary<string, string>();
                    sets.Add(block);
                    continue;
                }
                int eq = line.IndexOf('=');
                block[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            string accepted = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login["User"] + ":" + login["Password"]));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.6:4411/");
            listener.Start();
            Console.WriteLine("DS-Client stand-in on 127.0.0.6:4411, {0} backup sets", sets.Count);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                if (context.Request.Headers["Authorization"] != accepted)
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"DS-Client\"");
                }
                else if (context.Request.Url.AbsolutePath != "/backupsets")
                {
                    response.StatusCode = 404;
                }
                else
                {
                    response.ContentType = "text/xml; charset=utf-8";
                    using (XmlWriter xml = XmlWriter.Create(response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    {
                        xml.WriteStartElement("BackupSets");
                        foreach (Dictionary<string, string> set in sets)
                        {
                            xml.WriteStartElement("BackupSet");
                            foreach (KeyValuePair<string, string> field in set)
                                xml.WriteAttributeString(field.Key, field.Value);
                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                }
                response.Close();
            }
        }
    }
}
