// Stand-in for System.Management.ManagementObject: a WMI instance; Put writes a new instance to the host,
// which replaces the instance whose first property has the same value.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObject : ManagementBaseObject
    {
        internal readonly ManagementScope m_scope;
        internal readonly string m_className;

        internal ManagementObject(ManagementScope scope, string className, Dictionary<string, object> values) : base(values)
        {
            m_scope = scope;
            m_className = className;
        }

        public void Put()
        {
            m_scope.Call(new Dictionary<string, object> { { "operation", "PUT" }, { "class", m_className } }, Values);
        }
    }
}
