using System;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.probe
{
    public class NAVMwareProbe
    {
        public NAVMwareProbe(string ip, IConnectionInfoProvider credentials)
        {
        }

        public bool IsVCenter { get; private set; }

        public bool IsVmware()
        {
            throw new NotImplementedException("NAVMwareProbe comes with the VMware issue");
        }

        public T_CimHolder GetAssetDiscoData()
        {
            throw new NotImplementedException("NAVMwareProbe comes with the VMware issue");
        }
    }
}
