using System.Collections.Generic;

namespace dradaria.agent.probe.Helpers
{
    public static class HyperVHelper
    {
        // Msvm_ComputerSystem EnabledState codes (CIM and Hyper-V's own).
        private static readonly Dictionary<string, string> ENABLED_STATES = new Dictionary<string, string>
        {
            { "0", "Unknown" }, { "1", "Other" }, { "2", "Running" }, { "3", "Off" }, { "4", "Shutting Down" },
            { "5", "Not Applicable" }, { "6", "Enabled but Offline" }, { "7", "In Test" }, { "8", "Deferred" },
            { "9", "Quiesce" }, { "10", "Starting" }, { "32768", "Paused" }, { "32769", "Saved" }, { "32770", "Starting" },
            { "32771", "Snapshotting" }, { "32773", "Saving" }, { "32774", "Stopping" }, { "32776", "Pausing" }, { "32777", "Resuming" }
        };

        /// <summary>
        /// The state a guest's EnabledState code stands for; "Unknown" for a code not listed.
        /// </summary>
        public static string ConvertEnabledStateCodeToDescription(string enabledState)
        {
            string description;
            return ENABLED_STATES.TryGetValue(enabledState.Trim(), out description) ? description : "Unknown";
        }
    }
}
