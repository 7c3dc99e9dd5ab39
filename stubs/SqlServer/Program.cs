// A stand-in for SQL Server, for trying and testing the config program. It is not a database:
// it speaks just enough TDS for Mono's SqlConnection and understands only the statements the
// config program sends, keeping what they change in memory.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length < 3 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono SqlServer.exe <port> <login> <password> [database ...]");
                return 2;
            }

            Catalog catalog = new Catalog(args[1], args[2], args.Skip(3));
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port + ", login '" + args[1] + "', databases: master "
                + string.Join(" ", args.Skip(3)));

            // Session ids start where SQL Server's user sessions start. Only this thread hands them out.
            int id = 50;
            while (true)
            {
                Session session = new Session(listener.AcceptTcpClient(), catalog, ++id);
                Thread thread = new Thread(session.Run);
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }
}
