/*
 * Runs plink.exe from the agent cache folder as an SSH client, feeds shell commands to its
 * standard input and collects every line it prints. RequestInfo starts the process and two reader
 * threads, which append stdout and stderr lines to the shared output list under objLock. It then
 * waits for the first line, answers a host-key prompt if one appeared, and sends the commands and
 * "exit". IsExists, GetMatch and IsNotEmpty search that same list under the same lock.
 */
using System;
using System.Diagnostics;
using dradaria.agent.framework;
using System.IO;
using System.Collections.Generic;
using dradaria.agent.framework.util;
using System.Text.RegularExpressions;
using System.Threading;
namespace dradaria.agent.module.asset
{
    public class PlinkSSH
    {
        #region Data Member
        AgentLog logger;
        private object objLock = new object();
        private bool keepReading;
        public PlinkSSH(AgentLog logger){
            this.logger = logger;
        }
        private List<string> output = new List<string>();
        #endregion
        #region Member Function
        internal List<string> RequestInfo(string remoteHost, string userName, string password, string[] cmds, AgentLog logger)
        {
            Utility.GetCacheFolder();
            string plinkPath = Path.Combine(Utility.GetCacheFolder(), "plink.exe");
            logger.DebugFormat("plink path:{0}", plinkPath);
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.WorkingDirectory = Utility.GetCacheFolder();
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;
            processInfo.FileName = plinkPath;
            processInfo.RedirectStandardError = true;
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardInput = true;
            // Each value goes through QuoteArgument, so a user name, host or password holding
            // spaces or quotes stays a single argument.
            processInfo.Arguments = string.Format("-ssh {0} -pw {1}", QuoteArgument(userName + "@" + remoteHost), QuoteArgument(password));
            using Process process = Process.Start(processInfo);
            if (process == null)
            {
                logger.ErrorFormat("Plink failed to start");
                return new List<string>();
            }
            // The reader threads lock on objLock, so it is set before they start.
            this.objLock = new object();
            this.keepReading = true;
            Thread outputReader = AsyncReadFeedback(process.StandardOutput);
            Thread errorReader = AsyncReadFeedback(process.StandardError);

            StreamWriter streamWriter = process.StandardInput;
            DateTime waitStartUtc = DateTime.UtcNow;
            // Polls every 10 ms until any line arrives or five minutes pass; the commands are sent
            // afterwards either way.
            while (output.Count == 0 && DateTime.UtcNow - waitStartUtc < TimeSpan.FromMinutes(5))
            {
                //Wait for output while having a 5 minute timeout.
                Thread.Sleep(10);
            }
            if (output.Count == 0 && logger.IsWarnEnabled)
            {
                logger.Warn("No output received after 5 minutes.");
            }
            // Only lines read by this moment are checked; answering "y" accepts the unknown host
            // key so the session can go on.
            if (IsExists("The server's host key is not cached in the registry"))
            {//key fingerprint popup
                streamWriter.WriteLine("y");
            }
            foreach (string item in cmds)
            {
                streamWriter.WriteLine(item);
            }
            // "exit" ends the remote shell so plink closes its streams, which lets WaitForExit and
            // both Joins return.
            streamWriter.WriteLine("exit");
            process.WaitForExit();
            outputReader.Join();
            errorReader.Join();
            return output;
        }

        /// <summary>
        /// Escapes a value for the Windows command line. Backslashes before a quote are doubled and
        /// the quote is escaped, and trailing backslashes are doubled so they cannot escape the
        /// closing quote. For example, a\"b becomes "a\\\"b" and dir\ becomes "dir\\". Null becomes
        /// "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = value ?? string.Empty;
            escaped = Regex.Replace(escaped, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        public bool IsNotEmpty()
        {
            lock (objLock)
            {
                return output.Count > 0;
            }
        }

        public bool IsExists(string strMatch)
        {
            lock (objLock)
            {
                foreach (string str in output)
                {
                    if (str.Contains(strMatch))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first collected line containing strMatch, or an empty string when no line
        /// does.
        /// </summary>
        public string GetMatch(string strMatch)
        {
            lock (objLock)
            {
                foreach (string str in output)
                {
                    if (str.Contains(strMatch))
                    {
                        return str;
                    }
                }
            }
            return string.Empty;
        }

        private Thread AsyncReadFeedback(StreamReader strr)
        {
            Thread thread = new Thread(ReadOutput);
            thread.Start(strr);
            return thread;
        }
        private void ReadOutput(object objStreamReader)
        {
            StreamReader strr = (StreamReader)objStreamReader;
            // Reads until the stream ends. Each line is added and logged under the lock, so
            // searches never see the list mid-change.
            while (!strr.EndOfStream && this.keepReading)
            {
                String str = strr.ReadLine();
                lock(objLock)
                {
                    output.Add(str);
                    logger.DebugFormat("PLINK:{0}", str);
                }
            }
        }
        #endregion
    }
}
