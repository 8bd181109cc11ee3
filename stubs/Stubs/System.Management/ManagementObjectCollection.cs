// Stand-in for System.Management.ManagementObjectCollection: the instances a query returned.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> m_objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }

        /// <summary>
        /// Does nothing here, whereas System.Management's Dispose releases the WMI enumerator.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
