// Stand-in for SQL Server with tSQLt, for runs and tests where no SQL Server can be had: a small
// TDS server on 127.0.0.1 that keeps its databases in memory and answers, by pattern, the
// statements that SelsaRen Unit Test and the scripts in stubs/tSQLt send.
// Usage: mono SqlServer.exe [PORT (default 1433)] [SCRIPT.sql ...]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var engine = new Engine();
            int port = 1433, number;
            foreach (var arg in args)
            {
                if (int.TryParse(arg, out number))
                {
                    port = number;
                }
                else
                {
                    engine.RunScript(File.ReadAllText(arg));
                }
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on " + listener.LocalEndpoint);
            Serve(engine, listener);
        }

        public static void Serve(Engine engine, TcpListener listener)
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(new TdsConnection(engine, client).Run) { IsBackground = true }.Start();
            }
        }
    }
}
