using System;
using System.IO;
using dradaria.agent.framework;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// File copies and deletes that log instead of throwing.
    /// </summary>
    public static class FileIOHelper
    {
        public static void Delete(string path, IAgentLog logger)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Deleting {0} failed: {1}", path, e.Message);
            }
        }

        /// <summary>
        /// Copies a file over a share connection that the caller has opened.
        /// </summary>
        public static void CopySimple(WNetConnection connection, string source, string destination, bool overwrite)
        {
            File.Copy(source, destination, overwrite);
        }
    }
}
