/*
 * Holds a module's result for one job: the assets found, whether the job is finished, and any
 * error text. DataSender passes it on to the server.
 */
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// A module's answer to a task: assets found, whether the job is complete, and its error.
    /// </summary>
    public class DTOResponse
    {
        public T_AssetData[] Assets { get; set; }
        public int JobId { get; set; }
        public bool Complete { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsDiscoveryData { get; set; }
        public string SchedulerType { get; set; }

        /// <summary>
        /// Leaves every property at its default: null assets, strings and scheduler type, a job id
        /// of 0, and false flags.
        /// </summary>
        public DTOResponse()
        {
        }

        /// <summary>
        /// The short form marks the data as not discovery data and leaves SchedulerType null.
        /// </summary>
        public DTOResponse(T_AssetData[] assets, int jobId, bool complete, string errorMessage)
            : this(assets, jobId, complete, errorMessage, false, null)
        {
        }

        public DTOResponse(T_AssetData[] assets, int jobId, bool complete, string errorMessage, bool isDiscoveryData, string schedulerType)
        {
            Assets = assets;
            JobId = jobId;
            Complete = complete;
            ErrorMessage = errorMessage;
            IsDiscoveryData = isDiscoveryData;
            SchedulerType = schedulerType;
        }
    }
}
