// Stand-in for System.Management.ManagementClass: a WMI class of a scope, whose methods (such as the
// registry provider StdRegProv's) run on the host and which makes new instances.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path.ClassName, null)
        {
        }

        /// <summary>
        /// An empty set of in-parameters for the method, to be filled by name.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(null);
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            List<Dictionary<string, object>> rows = m_scope.Call(
                new Dictionary<string, object> { { "operation", "METHOD" }, { "class", m_className }, { "method", methodName } },
                inParameters == null ? null : inParameters.Values);
            return new ManagementBaseObject(rows.Count > 0 ? rows[0] : null);
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(m_scope, m_className, null);
        }
    }
}
