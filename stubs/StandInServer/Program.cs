// Stand-in for the PowerSchool, Azure AD token and Microsoft Graph services: the command line start of the server.
using System;
using System.Threading;

namespace StandIn
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: mono StandInServer.exe <port> <data.json>");
                return 2;
            }

            StandInServer server = new StandInServer(port, args[1]);
            server.Start();
            Console.WriteLine("Listening on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
