using System.Collections.Generic;

namespace dradaria.agent.probe
{
    /// <summary>
    /// The VMware credentials (user, password) of a job and the ports to try.
    /// </summary>
    public class VMwareCredentals : IConnectionInfoProvider
    {
        public KeyValuePair<string, string>[] CredentialList { get; set; }
        public List<int> CimPorts { get; set; }
        public List<int> WebServicesPorts { get; set; }
    }
}
