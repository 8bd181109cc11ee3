using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.module.asset;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs one discovery task through NAAssetMgr as the agent (and the example) hands it over,
    /// and reads back what reached the N-central server stand-in.
    /// </summary>
    public class Job
    {
        public readonly Hashtable Task = new Hashtable();
        public readonly Hashtable Properties = new Hashtable();

        public Job(string range, string jobName = "Asset Discovery")
        {
            Task[Keys.TASK_ID] = "test";
            Task[Keys.ASSET_DISCO_JOBID] = 7;
            Task[Keys.ASSET_DISCO_JOBNAME] = jobName;
            if (range != null)
                Task[Keys.ASSET_DISCO_IPRANGE] = range;
            Task[Keys.ASSET_DISCO_PROPERTY] = Properties;
            Properties["SNMPEnabled"] = "false";
        }

        public List<DTOResponse> Run()
        {
            string outbox = ServerProxy.Outbox;
            HashSet<string> before = new HashSet<string>(Directory.Exists(outbox) ? Directory.GetFiles(outbox) : new string[0]);
            DTOResponse ignored;
            new NAAssetMgr().Run(new DTORequest(Task, "Immediate"), out ignored);
            XmlSerializer serializer = new XmlSerializer(typeof(DTOResponse));
            return Directory.GetFiles(outbox).Where(f => !before.Contains(f)).OrderBy(f => f)
                .Select(f => { using (StreamReader r = new StreamReader(f)) return (DTOResponse)serializer.Deserialize(r); })
                .ToList();
        }

        /// <summary>
        /// Runs the action with another value of a setting in agent.config, which is read at each use.
        /// </summary>
        public static void WithSetting(string key, string value, Action action)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent.config");
            string original = File.ReadAllText(path);
            File.WriteAllText(path, Regex.Replace(original, "(key=\"" + key + "\" value=\")[^\"]*", "${1}" + value));
            try
            {
                action();
            }
            finally
            {
                File.WriteAllText(path, original);
            }
        }

        /// <summary>
        /// The values of one field of a table of an asset.
        /// </summary>
        public static List<string> Values(T_AssetData asset, string table, string field)
        {
            List<string> values = new List<string>();
            foreach (T_CimData cim in asset.CimData.Where(c => c.CimTableName == table))
            {
                int index = Array.IndexOf(cim.CimFieldNames, field);
                foreach (T_CimRecord record in cim.CimRecords)
                    values.Add(record.CimValueFields[index]);
            }
            return values;
        }
    }
}
