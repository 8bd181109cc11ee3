/*
 * Writes an asset tag to a remote PC and reads it back, all through that PC's WMI. The constructor
 * only builds the root\cimv2 scope with the given credentials. CreateNcentralAssetTagRemote
 * connects, writes the WMI instance through NcentralAssetTag and the registry value through
 * StdRegProv, then reads both places back. Every write and read sits in its own try, so one
 * failure is logged and the other steps still run. Registry calls go through RegistryParameters,
 * which fixes the hive and key, and through Invoke, which turns a nonzero ReturnValue into an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Management;
using dradaria.agent.framework;

namespace dradaria.agent.ncentralassettag
{
    /// <summary>
    /// The N-central asset tag of a remote Windows PC, written and read through its WMI: the NcentralAssetTag
    /// instance (Id "1") in root\cimv2 and, through StdRegProv, HKLM\SOFTWARE\NcentralAsset value NcentralAssetTag.
    /// </summary>
    public class NcentralAssetTagRemote : IDisposable
    {
        /// <summary>
        /// The hive handle goes into StdRegProv's uint32 hDefKey parameter, so it is kept as a
        /// uint.
        /// </summary>
        private const uint HKEY_LOCAL_MACHINE = 0x80000002u;

        /// <summary>
        /// Holds the caller's logger; every message goes through it.
        /// </summary>
        private readonly IAgentLog m_logger;
        /// <summary>
        /// Kept only to prefix log messages.
        /// </summary>
        private readonly string m_ip;
        private readonly ManagementScope m_scope;

        /// <summary>
        /// No connection is made here; the scope connects on the first call to
        /// CreateNcentralAssetTagRemote.
        /// </summary>
        public NcentralAssetTagRemote(IAgentLog logger, string userName, string password, string ip)
        {
            m_logger = logger;
            m_ip = ip;
            ConnectionOptions options = new ConnectionOptions();
            options.Username = userName;
            options.Password = password;
            m_scope = new ManagementScope(@"\\" + ip + @"\root\cimv2", options);
        }

        /// <summary>
        /// Writes each given value ("wmi", "registry") on the PC; returns what the PC keeps in both places afterwards.
        /// </summary>
        public Dictionary<string, string> CreateNcentralAssetTagRemote(Dictionary<string, string> values, bool flag)
        {
            // This call is outside any try, so a failed connection or login propagates to the
            // caller and nothing is written or read.
            m_scope.Connect();
            ManagementClass registry = new ManagementClass(m_scope, new ManagementPath("StdRegProv"), null);
            string value;
            // Only the keys present in values are written; an empty dictionary just reads back the
            // current tags.
            if (values.TryGetValue("wmi", out value))
            {
                m_logger.DebugFormat("{0} NcentralAssetTagRemote: writing the WMI tag [{1}]", m_ip, value);
                try
                {
                    NcentralAssetTag.WriteWmiTag(m_scope, value);
                }
                catch (Exception e)
                {
                    m_logger.ErrorFormat("{0} NcentralAssetTagRemote: writing the WMI tag failed: {1}", m_ip, e.Message);
                }
            }
            if (values.TryGetValue("registry", out value))
            {
                m_logger.DebugFormat("{0} NcentralAssetTagRemote: writing the registry tag [{1}]", m_ip, value);
                try
                {
                    // The key is created before the value is set so that SetStringValue has a key
                    // to write into; if either call returns nonzero, Invoke throws and the rest of
                    // the block is skipped.
                    ManagementBaseObject inParams = RegistryParameters(registry, "CreateKey");
                    Invoke(registry, "CreateKey", inParams);
                    // Each StdRegProv method has its own in-parameter class, so fresh parameters
                    // are fetched for SetStringValue.
                    inParams = RegistryParameters(registry, "SetStringValue");
                    inParams["sValueName"] = NcentralAssetTag.VALUE_NAME;
                    inParams["sValue"] = value;
                    Invoke(registry, "SetStringValue", inParams);
                }
                catch (Exception e)
                {
                    m_logger.ErrorFormat("{0} NcentralAssetTagRemote: writing the registry tag failed: {1}", m_ip, e.Message);
                }
            }

            // Both keys are filled with "" first, so the caller always gets both, even when a read
            // fails.
            Dictionary<string, string> registered = new Dictionary<string, string>();
            registered["wmi"] = string.Empty;
            registered["registry"] = string.Empty;
            try
            {
                registered["wmi"] = NcentralAssetTag.ReadWmiTag(m_scope);
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("{0} NcentralAssetTagRemote: reading the WMI tag failed: {1}", m_ip, e.Message);
            }
            try
            {
                ManagementBaseObject inParams = RegistryParameters(registry, "GetStringValue");
                inParams["sValueName"] = NcentralAssetTag.VALUE_NAME;
                // GetStringValue returns the data in its sValue out-parameter; a nonzero
                // ReturnValue makes Invoke throw, and the registry entry stays "".
                ManagementBaseObject result = Invoke(registry, "GetStringValue", inParams);
                // Convert.ToString turns a null sValue into "".
                registered["registry"] = Convert.ToString(result["sValue"]);
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("{0} NcentralAssetTagRemote: reading the registry tag failed: {1}", m_ip, e.Message);
            }
            m_logger.DebugFormat("{0} NcentralAssetTagRemote: wmi [{1}] registry [{2}]", m_ip, registered["wmi"], registered["registry"]);
            return registered;
        }

        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The in-parameters of a StdRegProv method, set to the tag's key under HKEY_LOCAL_MACHINE.
        /// </summary>
        private static ManagementBaseObject RegistryParameters(ManagementClass registry, string method)
        {
            // The in-parameters are a new object on each call, so changes made for one method do
            // not carry over to the next.
            ManagementBaseObject inParams = registry.GetMethodParameters(method);
            inParams["hDefKey"] = HKEY_LOCAL_MACHINE;
            inParams["sSubKeyName"] = NcentralAssetTag.REGISTRY_KEY;
            return inParams;
        }

        private static ManagementBaseObject Invoke(ManagementClass registry, string method, ManagementBaseObject inParams)
        {
            // The method runs with no extra invocation options; its result carries ReturnValue
            // along with any out-parameters.
            ManagementBaseObject result = registry.InvokeMethod(method, inParams, null);
            uint returnValue = Convert.ToUInt32(result["ReturnValue"]);
            // For example, a failed write gives "StdRegProv SetStringValue returned 5", which the
            // caller's catch logs.
            if (returnValue != 0)
                throw new InvalidOperationException(string.Format("StdRegProv {0} returned {1}", method, returnValue));
            return result;
        }
    }
}
