// Stand-in for System.Management.ManagementBaseObject: the properties of a WMI object (a query row, method
// parameters or results), names compared case-insensitively; reading an unknown property throws "Not found".
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Values;

        internal ManagementBaseObject(Dictionary<string, object> values)
        {
            Values = values ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!Values.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found ");
                return value;
            }
            set
            {
                Values[propertyName] = value;
            }
        }
    }
}
