/*
 * Turns off keep-alive on each HTTP request the storage administration service builds, so every
 * call closes its connection afterward.
 */
using System;
using System.Net;

namespace dradaria.agent.module.asset
{
    class NAStorageAdministrationService : dradaria.agent.framework.amt.StorageAdministrationService
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(uri);
            request.KeepAlive = false;
            return request;
        }
    }
}
