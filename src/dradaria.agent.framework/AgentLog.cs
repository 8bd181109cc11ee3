/*
 * Adapts a log4net ILog to the agent's IAgentLog, forwarding each call to the log4net method of
 * the same level. The Is...Enabled properties let callers skip building a message that would not
 * be written, as NASafeInvoke does before DebugFormat. Log output and filtering are whatever the
 * wrapped log4net logger is configured for.
 */
using System;
using log4net;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's logging facade over a log4net logger.
    /// </summary>
    public class AgentLog : IAgentLog
    {
        private readonly ILog m_log;

        public AgentLog(ILog log)
        {
            m_log = log;
        }

        /// <summary>
        /// The two extra arguments are ignored, and only the log4net logger is kept.
        /// </summary>
        public AgentLog(ILog log, object arg2, object arg3) : this(log)
        {
        }

        public bool IsDebugEnabled { get { return m_log.IsDebugEnabled; } }
        public bool IsInfoEnabled { get { return m_log.IsInfoEnabled; } }
        public bool IsWarnEnabled { get { return m_log.IsWarnEnabled; } }
        public bool IsErrorEnabled { get { return m_log.IsErrorEnabled; } }

        public void Debug(string message) { m_log.Debug(message); }
        public void DebugFormat(string format, params object[] args) { m_log.DebugFormat(format, args); }
        // log4net has no trace level: traces go to debug.
        public void TraceFormat(string format, params object[] args) { m_log.DebugFormat(format, args); }
        public void Info(string message) { m_log.Info(message); }
        public void InfoFormat(string format, params object[] args) { m_log.InfoFormat(format, args); }
        public void Warn(string message) { m_log.Warn(message); }
        public void WarnFormat(string format, params object[] args) { m_log.WarnFormat(format, args); }
        public void Error(string message) { m_log.Error(message); }
        /// <summary>
        /// Passing the exception lets log4net write its type and stack trace along with the
        /// message.
        /// </summary>
        public void Error(string message, Exception exception) { m_log.Error(message, exception); }
        public void ErrorFormat(string format, params object[] args) { m_log.ErrorFormat(format, args); }
    }
}
