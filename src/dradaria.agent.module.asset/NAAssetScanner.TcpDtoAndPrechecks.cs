/*
 * Checks whether the scan target in m_ipaddr can be reached through its ADMIN$ share or on the SSH
 * port, logging each step to the separate "DiscoveryPrecheck" logger when debug is enabled.
 * AdminSharePrecheck first connects to the bare server path and only then to ADMIN$, where it
 * proves write access with a test file. SSHPrecheck only asks NAPortProbe whether TCP port 22
 * answers. Both return a bool and set an out message on every path, so exceptions are reported in
 * that message rather than rethrown.
 */
using System;
using System.Net;
using System.Web;
using System.Collections;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.IO;
using System.DirectoryServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using dradaria.agent.framework.util;
using dradaria.agent.framework;
using System.Net.Sockets;

namespace dradaria.agent.module.asset {
    public partial class NAAssetScanner
    {
        /// <summary>
        /// Holds one TCP probe target: the constructor sets only address and port, so sendMsg and
        /// validatingString stay null and available stays false until assigned, while quitCommand
        /// starts as an empty string.
        /// </summary>
        internal class TcpDto {
            public TcpDto(IPAddress uri, int portNum)
            {
                targetUri = uri;
                port = portNum;
            }

            public IPAddress targetUri;
            public int port;
            public String sendMsg;
            public String quitCommand = string.Empty;
            public String validatingString;
            public bool available;
        }
        private static readonly AgentLog logger = new AgentLog (log4net.LogManager.GetLogger(typeof (NAAssetScanner)));

        /// <summary>
        /// A separate named log4net logger, so precheck output can be enabled or routed
        /// independently of the class logger above.
        /// </summary>
        private static AgentLog precheckLogger = new AgentLog (log4net.LogManager.GetLogger("DiscoveryPrecheck"));
        /// <summary>
        /// Static, so this table and lastUpdated are shared by every NAAssetScanner instance in the
        /// process.
        /// </summary>
        private static Hashtable m_ADSIResults   = new Hashtable();
        private static DateTime lastUpdated  = DateTime.Now;


        /// <summary>
        /// Completion callback: receives the finished scanner and args carrying its IP address and
        /// status string.
        /// </summary>
        public delegate void NAAssetScannerCompleteHandler(NAAssetScanner ase, NAAssetScannerCompleteEventArgs args);
        public enum ADSI_ATTRIBUTES { NAME, OS, OS_VERSION, OS_SP, DOMAIN };

        /// <summary>
        /// Returns true only when both connections succeed and the test-file step confirms a
        /// delete; otherwise false, with the reason in the out message.
        /// </summary>
        public bool AdminSharePrecheck(out String precheckAdminShareErrorMsg) {
            precheckAdminShareErrorMsg = string.Empty;
            if ( precheckLogger.IsDebugEnabled ) {
                precheckLogger.DebugFormat("Testing ADMIN share for ip: {0}", m_ipaddr );
            }

            try {
                String strServer     = "\\\\" + m_ipaddr.ToString();
                String strAdminShare = strServer + "\\ADMIN$";
                String strTestFile   = strAdminShare + @"\precheckTest.txt";
                bool ipcTestSucceeded = false;

                if ( precheckLogger.IsDebugEnabled ) {
                    precheckLogger.DebugFormat("ADMIN$ precheckTestFilePath: {0} ", strTestFile );
                }
                WNetConnection objWC = null;
                    try {
                        // First stage, with null for the first two constructor arguments; a
                        // failure records the exception text and skips the ADMIN$ stage.
                        objWC = new WNetConnection(null, null, strServer);    // try IPC$ share            	
                        objWC.Connect();
                        ipcTestSucceeded = true;
                        if ( precheckLogger.IsDebugEnabled ) {
                            precheckLogger.DebugFormat("ADMIN$ precheck: Connected to device ip: {0}", m_ipaddr.ToString() );
                        } 
                        if(objWC.Connected) {
                            objWC.Disconnect();
                        }            	
                    } catch ( System.Exception ipcEx ) {
                        if ( precheckLogger.IsDebugEnabled ) {
                            precheckLogger.DebugFormat("ADMIN$ precheck: Failed to connect to device ip: {0}, exception: {1}", m_ipaddr.ToString(), ipcEx.Message );
                        }
                        precheckAdminShareErrorMsg = "Admin share not accessible; " + ipcEx.Message;
                        ipcTestSucceeded = false;
                    } finally {
                        // Disconnects only while still connected, so the explicit Disconnect in
                        // the try is not repeated, yet an exception after Connect still closes the
                        // connection.
                        if ( objWC != null && objWC.Connected ) {
                            objWC.Disconnect();
                        }
                    }	
		        // Cleared so the second stage's finally cannot act on the first-stage connection
		        // if the ADMIN$ constructor throws.
		        objWC = null;  

                if ( ipcTestSucceeded ) {
			        try {
                        objWC = new WNetConnection(null, null, strAdminShare);    // try admin$ share
                        objWC.Connect();
                        bool fileDeleteSucceeded = false;
                        // A leftover test file is deleted and must then be gone; otherwise a new
                        // one is created, its handle closed so it can be deleted, and removed once
                        // it is confirmed to exist.
                        if ( File.Exists(strTestFile) ) {
                            File.Delete(strTestFile);
                            if (!(File.Exists(strTestFile))) {
                               fileDeleteSucceeded = true;
                            }
                        } else {
                            File.Create(strTestFile).Close();
                            if ( File.Exists(strTestFile) ) {
                                File.Delete(strTestFile);
                                fileDeleteSucceeded= true;
                            }
                        }
		                if(objWC.Connected) {
					        objWC.Disconnect();
			            }                           
                        if ( precheckLogger.IsDebugEnabled ) {
                            precheckLogger.DebugFormat("ADMIN$ folder is accessible for ip: {0}", m_ipaddr.ToString() );
                        }
                        // Set whenever no exception occurred, even if fileDeleteSucceeded is
                        // false, so only the return value tells those outcomes apart.
                        precheckAdminShareErrorMsg = "Admin Share accessible; ";
                        return fileDeleteSucceeded;
                    } catch ( System.Exception ex ) {
                        if ( precheckLogger.IsDebugEnabled ) {
                            precheckLogger.DebugFormat("AdminSharePrecheck: Connection exception: {0}", ex.Message );
                        }
 				        precheckAdminShareErrorMsg = ex.Message;
                    } finally {
                        if ( objWC != null && objWC.Connected ) {
                            objWC.Disconnect();
                        }
                    }
                }
                // Reached when the first stage failed or the ADMIN$ stage threw; the message
                // already holds that exception's text.
                if ( precheckLogger.IsDebugEnabled ) {
                    precheckLogger.DebugFormat("ADMIN$ folder not accessible for ip: {0}", m_ipaddr.ToString() );
                }
                return false;
            } catch ( System.Exception En ) {
                if ( precheckLogger.IsDebugEnabled ) {
                    precheckLogger.DebugFormat("AdminSharePrecheck: Exception: {0}", En.Message );
                }
                precheckAdminShareErrorMsg = En.Message;
            }
            return false;
	    }

        /// <summary>
        /// Returns true when TCPScan reports port 22 open; the message names the port in both
        /// outcomes, and an exception gives false with the bare exception text.
        /// </summary>
        public bool SSHPrecheck(out String precheckSSHErrorMsg) {
            try {
            	NAPortProbe objNAPortProbe = new NAPortProbe();
                Int32 sshport = 22;
                
                if ( precheckLogger.IsDebugEnabled ) {
                    precheckLogger.DebugFormat("Testing SSH port for ip: {0}", m_ipaddr );
                }

                if ( objNAPortProbe.TCPScan(m_ipaddr, sshport) ) {
                    if ( precheckLogger.IsDebugEnabled ) {
                        precheckLogger.DebugFormat("SSHPrecheck: SSH port is accessible for ip: {0}", m_ipaddr );
                    }
                    precheckSSHErrorMsg = "SSH port " + sshport + " accessible; ";
                    return true;
                }
                if ( precheckLogger.IsDebugEnabled ) {
                    precheckLogger.DebugFormat("SSHPrecheck: SSH port is not accessible for ip: {0}", m_ipaddr );
                }
                precheckSSHErrorMsg = "SSH port " + sshport + " not accessible; ";
                return false;
            } catch ( System.Exception En ) {
                if ( precheckLogger.IsDebugEnabled ) {
                    precheckLogger.DebugFormat("SSHPrecheck exception: {0}", En.Message );
                }
				precheckSSHErrorMsg = En.Message;
            }
            return false;
	    }

        /// <summary>
        /// Untried is value 0, so it is the default for any field of this type; every alias on the
        /// last line equals Untried and compares as the same state.
        /// </summary>
        private enum NAScanEngineStatus {
            Untried,
            Succeeded,
            Failed,
            NotTried = Untried, NotStart = Untried, NoRun = Untried, NotScaned = Untried, Init = Untried, Unknown = Untried
        }
    }
}
