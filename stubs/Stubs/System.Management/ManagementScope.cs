// Stand-in for System.Management.ManagementScope (Mono's System.Management throws NotImplementedException):
// a WMI namespace on a host, reached on the host's TCP 135 with the plain protocol of WmiWire. Each request
// is one connection carrying the ConnectionOptions user and password: a header line (the operation and its
// arguments, user, password, namespace) and a line of method parameters, after which the client closes its
// side; the answer is a status line ("OK" or the error code and message) and one line per row.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Management
{
    public class ManagementScope
    {
        private const int RPC_S_SERVER_UNAVAILABLE = unchecked((int)0x800706BA);
        private const int TIMEOUT_MS = 30000;

        public ManagementScope(string path) : this(path, null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
            Options = options ?? new ConnectionOptions();
        }

        public ManagementPath Path { get; }

        public ConnectionOptions Options { get; }

        /// <summary>
        /// Logs on to the namespace: fails as WMI does when the host, the user or the namespace is refused.
        /// </summary>
        public void Connect()
        {
            Call(new Dictionary<string, object> { { "operation", "CONNECT" } }, null);
        }

        /// <summary>
        /// Sends one request to the scope's host and returns the rows of the answer; a refused connection is
        /// the RPC error WMI gives, a refused user the access-denied error, any other error a ManagementException.
        /// </summary>
        internal List<Dictionary<string, object>> Call(IDictionary<string, object> request, IDictionary<string, object> parameters)
        {
            Dictionary<string, object> header = new Dictionary<string, object>(request);
            header["user"] = Options.Username;
            header["password"] = Options.Password;
            header["namespace"] = Path.NamespacePath;
            List<string> lines = new List<string>();
            using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
            {
                try
                {
                    IAsyncResult connecting = client.BeginConnect(HostAddress(Path.Server), WmiWire.PORT, null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(TIMEOUT_MS))
                        throw new SocketException((int)SocketError.TimedOut);
                    client.EndConnect(connecting);
                }
                catch (SocketException)
                {
                    throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", RPC_S_SERVER_UNAVAILABLE);
                }
                client.ReceiveTimeout = TIMEOUT_MS;
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.UTF8.GetBytes(WmiWire.EncodeFields(header) + "\n" + WmiWire.EncodeFields(parameters ?? new Dictionary<string, object>()) + "\n");
                stream.Write(bytes, 0, bytes.Length);
                client.Client.Shutdown(SocketShutdown.Send);
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                    lines.Add(line);
            }
            if (lines.Count == 0)
                throw new ManagementException("Generic failure ");
            Dictionary<string, object> status = WmiWire.DecodeFields(lines[0]);
            if ((string)status["status"] != "OK")
            {
                if ((uint)status["code"] == WmiWire.E_ACCESSDENIED)
                    throw new UnauthorizedAccessException("Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
                throw new ManagementException((string)status["message"]);
            }
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            for (int i = 1; i < lines.Count; i++)
                rows.Add(WmiWire.DecodeFields(lines[i]));
            return rows;
        }

        private static IPAddress HostAddress(string server)
        {
            if (server == "." || string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase))
                return IPAddress.Loopback;
            IPAddress address;
            if (IPAddress.TryParse(server, out address))
                return address;
            foreach (IPAddress candidate in Dns.GetHostAddresses(server))
            {
                if (candidate.AddressFamily == AddressFamily.InterNetwork)
                    return candidate;
            }
            throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", RPC_S_SERVER_UNAVAILABLE);
        }
    }
}
