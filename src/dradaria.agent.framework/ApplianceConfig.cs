/*
 * A singleton that reads the agent's version and deployment type from the settings file on every
 * access. Because nothing is cached, edits to the file take effect without a restart.
 */
using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// What the agent knows of its own installation.
    /// </summary>
    public class ApplianceConfig
    {
        public enum AgentDeployType { AGENTBASE, PROBEBASE }

        private static readonly ApplianceConfig instance = new ApplianceConfig();

        public static ApplianceConfig Instance { get { return instance; } }

        public string ApplianceVersion { get { return AgentSettings.Get("ApplianceVersion", "0.0.0.0"); } }

        public AgentDeployType DeployType
        {
            // A missing setting gives PROBEBASE. A value naming neither member makes Enum.Parse
            // throw.
            get { return (AgentDeployType)Enum.Parse(typeof(AgentDeployType), AgentSettings.Get("DeployType", "PROBEBASE")); }
        }
    }
}
