using System.Collections.Generic;

namespace dradaria.agent.probe
{
    /// <summary>
    /// One row a probe returns: property name to value.
    /// </summary>
    public class NAProbeResults<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
