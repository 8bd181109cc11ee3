using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using dradaria.agent.framework;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.probe
{
    public class NAWmiProbe
    {
        public enum WMI_QUERIES
        {
            REG_DotNetDWORD, REG_LicenseInfo, REG_NcTag_AgentFileLocation, REG_NcTag_ProbeFileLocation, REG_NcentralAssetTag, REG_Uninstall,
            WQL_MSVM_ComputerSystem, WQL_MS_SystemInfomration, WQL_NcentralAssetTag, WQL_Params_ProcessorArch, WQL_Win32_ApplicationPool,
            WQL_Win32_BIOS, WQL_Win32_BaseBoard, WQL_Win32_Battery, WQL_Win32_CDROMDrive, WQL_Win32_ComputerSystem, WQL_Win32_ComputerSystemProduct,
            WQL_Win32_DiskDrive, WQL_Win32_IP4RouteTable, WQL_Win32_LogicalDisk, WQL_Win32_NetWorkConnection, WQL_Win32_NetworkAdapter,
            WQL_Win32_NetworkAdapterConfiguration, WQL_Win32_OperatingSystem, WQL_Win32_OperatingSystem_Caption, WQL_Win32_OperatingSystem_FULL,
            WQL_Win32_PageFile, WQL_Win32_PhysicalMedia, WQL_Win32_PhysicalMemory, WQL_Win32_PhysicalMemory2, WQL_Win32_PhysicalMemoryArray,
            WQL_Win32_PortableBattery, WQL_Win32_Printer, WQL_Win32_Processor, WQL_Win32_Product, WQL_Win32_QuickFixEngineering,
            WQL_Win32_ServerFeature, WQL_Win32_Service, WQL_Win32_Share, WQL_Win32_SystemEnclosure, WQL_Win32_USBController,
            WQL_Win32_VideoController, WQL_Win32_WebService
        }

        public NAWmiProbe(bool remote)
        {
        }

        public bool Scan(WMIConnection connection, IPAddress ip, ref Dictionary<WMI_QUERIES, ArrayList> results)
        {
            throw new NotImplementedException("NAWmiProbe comes with the Windows PC issue");
        }

        public string getDiscoveredHyperVNameSpace()
        {
            throw new NotImplementedException("NAWmiProbe comes with the Windows PC issue");
        }

        public bool WMIQueryPrecheck(WMIConnection connection, IPAddress ip, IAgentLog logger, ref string errorMessage)
        {
            throw new NotImplementedException("NAWmiProbe comes with the Windows PC issue");
        }

        public bool RegistryQueryPrecheck(WMIConnection connection, IPAddress ip, IAgentLog logger, out string errorMessage)
        {
            throw new NotImplementedException("NAWmiProbe comes with the Windows PC issue");
        }
    }
}
