using System;

namespace dradaria.agent.framework.Threading
{
    /// <summary>
    /// A queued work item: the pool thread that runs it and when its current step started.
    /// </summary>
    public class NASWorkItemInfo
    {
        public string ThreadName { get; internal set; }
        public DateTime ExecutionTimestamp { get; set; }
    }
}
