// Stand-in for System.Management.ManagementObjectSearcher: runs a WQL query on the scope's host, which
// evaluates it against what it holds.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope m_scope;
        private readonly ObjectQuery m_query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_scope = scope;
            m_query = query;
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> objects = new List<ManagementObject>();
            foreach (Dictionary<string, object> row in m_scope.Call(new Dictionary<string, object> { { "operation", "QUERY" }, { "query", m_query.QueryString } }, null))
                objects.Add(new ManagementObject(m_scope, string.Empty, row));
            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }
    }
}
