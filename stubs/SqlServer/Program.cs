// Stand-in for Microsoft SQL Server and the SQL Server Browser, for running and testing the
// installer where SQL Server can't be had. It is not SQL Server: it answers Browser requests on
// UDP 127.0.0.1:1434, speaks the TDS protocol on a TCP port of each instance, logs in SQL logins
// with the instance's sa password and hands the SQL to SQLite, one database a file. The instances
// are folders under the data folder, created by the SQL Server 2019 Express setup stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "sqlserver-standin");

        private static readonly Dictionary<string, int> ports = new Dictionary<string, int>();

        public static void Main()
        {
            UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            Console.WriteLine($"SQL Server stand-in: data in {DataFolder}, Browser on UDP 127.0.0.1:1434.");
            while (true)
            {
                IPEndPoint client = null;
                byte[] request = browser.Receive(ref client);
                // CLNT_UCAST_INST: 0x04 and the instance name. An unknown instance gets no answer.
                if (request.Length < 2 || request[0] != 4)
                {
                    continue;
                }
                string instance = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0').ToUpperInvariant();
                if (!File.Exists(Path.Combine(DataFolder, instance, "sa.pwd")))
                {
                    continue;
                }
                byte[] text = Encoding.ASCII.GetBytes($"ServerName;{Environment.MachineName};InstanceName;{instance};IsClustered;No;Version;15.0.2000.5;tcp;{PortOf(instance)};;");
                byte[] answer = new byte[text.Length + 3];
                answer[0] = 5;
                BitConverter.GetBytes((ushort)text.Length).CopyTo(answer, 1);
                text.CopyTo(answer, 3);
                browser.Send(answer, answer.Length, client);
            }
        }

        /// <summary>
        /// Each instance listens on its own port, opened when the Browser is first asked for it.
        /// </summary>
        private static int PortOf(string instance)
        {
            lock (ports)
            {
                if (!ports.TryGetValue(instance, out int port))
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    ports[instance] = port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    new Thread(() =>
                    {
                        while (true)
                        {
                            TcpClient tcp = listener.AcceptTcpClient();
                            new Thread(() => new Session(tcp, Path.Combine(DataFolder, instance)).Run()) { IsBackground = true }.Start();
                        }
                    }) { IsBackground = true }.Start();
                }
                return port;
            }
        }
    }
}
