// Stand-in for one Windows PC on 127.0.0.2: answers WMI (WQL queries, StdRegProv registry calls, new
// instances) on TCP 135 with the plain protocol of the System.Management stand-in (stubs/Stubs/System.Management),
// from one description file of the PC (windows10.json beside the program, or the file named on the command line),
// and refuses a user or password the PC does not know. What is written is kept for the rest of the run.
// It also answers NetBIOS node-status requests on UDP 137 (NetBiosNameService) with its name, domain and MAC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace WindowsPc
{
    public static class Program
    {
        private static readonly IPAddress ADDRESS = IPAddress.Parse("127.0.0.2");

        public static int Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "windows10.json");
            Pc pc = Pc.Load(file);
            TcpListener listener = new TcpListener(ADDRESS, WmiWire.PORT);
            listener.Start();
            NetBiosNameService.Start(ADDRESS, pc.Name, pc.Domain, pc.MACAddress);
            Console.WriteLine("Windows PC {0} answers WMI on {1}:{2} from {3}", pc.Name, ADDRESS, WmiWire.PORT, file);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Answer(pc, client));
            }
        }

        private static void Answer(Pc pc, TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    string first = reader.ReadLine();
                    if (first == null)
                        return;
                    Dictionary<string, object> header = WmiWire.DecodeFields(first);
                    Dictionary<string, object> parameters = WmiWire.DecodeFields(reader.ReadLine() ?? string.Empty);
                    StringBuilder answer = new StringBuilder();
                    try
                    {
                        List<Dictionary<string, object>> rows = pc.Answer(header, parameters);
                        answer.Append(WmiWire.EncodeFields(new Dictionary<string, object> { { "status", "OK" } })).Append('\n');
                        foreach (Dictionary<string, object> row in rows)
                            answer.Append(WmiWire.EncodeFields(row)).Append('\n');
                    }
                    catch (WmiError e)
                    {
                        answer.Append(WmiWire.EncodeFields(new Dictionary<string, object> { { "status", "ERR" }, { "code", e.Code }, { "message", e.Message } })).Append('\n');
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("request failed: {0}", e.Message);
                }
            }
        }
    }
}
