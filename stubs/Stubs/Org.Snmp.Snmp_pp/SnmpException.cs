// Stand-in for the Org.Snmp.Snmp_pp (SNMP++) v1/v2c client library (not available here):
// the error an exchange ends in: an error-status of the agent (RFC 3416 numbers) or no answer.
using System;

namespace Org.Snmp.Snmp_pp
{
    public enum SnmpError { Timeout = -1, NoSuchName = 2 }

    public class SnmpException : Exception
    {
        /// <param name="index">The error-index: which variable binding the agent objected to (1-based).</param>
        public SnmpException(SnmpError error, int index, string message)
            : base(index > 0 ? string.Format("{0} ({1} at variable {2})", message, error, index) : message)
        {
        }
    }
}
