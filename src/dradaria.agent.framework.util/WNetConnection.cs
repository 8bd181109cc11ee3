/*
 * Opens and closes a connection to a remote share through the Windows networking API, under the
 * given account, so later file calls on that path run with it. Connect must be called first. When
 * the API fails, Connect throws a Win32Exception carrying the API's error code and leaves
 * Connected false. Disconnect and Dispose cancel the connection only after a successful Connect,
 * so a using block around a failed Connect does nothing on exit.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// A connection to a Windows share (IPC$, ADMIN$, drive$) through mpr.dll.
    /// Where there is no mpr.dll (no SMB client), Connect throws.
    /// </summary>
    public class WNetConnection : IDisposable
    {
        /// <summary>
        /// Only a disk resource is requested. lpLocalName stays null, so no drive letter is mapped.
        /// </summary>
        private const int RESOURCETYPE_DISK = 1;

        /// <summary>
        /// A class with sequential layout is marshalled as the pointer that the API expects. The
        /// field order must match the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string userName, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        private readonly string m_userName;
        private readonly string m_password;
        private readonly string m_remotePath;

        public WNetConnection(string userName, string password, string remotePath)
        {
            m_userName = userName;
            m_password = password;
            m_remotePath = remotePath;
        }

        public bool Connected { get; private set; }

        public void Connect()
        {
            NETRESOURCE resource = new NETRESOURCE();
            resource.dwType = RESOURCETYPE_DISK;
            resource.lpRemoteName = m_remotePath;
            // Flags of zero mean the connection is not remembered for later logons.
            int result = WNetAddConnection2(resource, m_password, m_userName, 0);
            if (result != 0)
                throw new Win32Exception(result);
            Connected = true;
        }

        public void Disconnect()
        {
            if (!Connected)
                return;
            // Passing true forces the cancel even with files open on the share. The return code is
            // ignored, and Connected is cleared regardless.
            WNetCancelConnection2(m_remotePath, 0, true);
            Connected = false;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
