namespace dradaria.agent.module.asset
{
    using System;

    /// <summary>
    /// Stores detailed LinuxInfo information (OS name, OS type, Version, OsArchitecture, Other Type Description).
    /// </summary>
    public class LinuxInfo
    {
        /// <summary>
        /// These public fields are never set here, so any of them may be null.
        /// </summary>
        public string OsName;
        public string ReportedOs;
        public string OsArchitecture;
        public string OsType;
        public string Version;
        public string OtherTypeDescription;
    }
}
