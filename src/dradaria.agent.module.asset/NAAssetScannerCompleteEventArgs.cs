/*
 * Carries one scan's outcome, the target IP address and a status string, to
 * NAAssetScannerCompleteHandler callbacks; both properties stay settable after construction.
 */
using System;
using System.Net;

namespace dradaria.agent.module.asset {
    public class NAAssetScannerCompleteEventArgs : EventArgs {
        public NAAssetScannerCompleteEventArgs(IPAddress ipaddr, String status) {
            m_ipaddr    = ipaddr;
            m_strStatus = status;
        }

        public String Status {
            get { return m_strStatus; }
            set { m_strStatus = value; }
        }

        public IPAddress Ipaddress {
            get { return m_ipaddr; }
            set { m_ipaddr = value; }
        }

        private string m_strStatus;
        private IPAddress m_ipaddr;
    }
}
