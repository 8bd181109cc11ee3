/*
 * Turns off HTTP keep-alive on each request this watchdog remote service creates, so every call
 * closes its connection afterward.
 */
using System;
using System.Net;

namespace dradaria.agent.module.asset
{
    class NAAgentWatchdogRemoteService : dradaria.agent.framework.amt.AgentWatchdogRemoteService
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(uri);
            request.KeepAlive = false;
            return request;
        }
    }
}
