// Console host of the service stand-in (see StandInServer.cs for what it replaces).
// Usage: ServiceStandIn.exe <port> [data.xml]
using System;
using System.IO;
using System.Threading;

namespace ServiceStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: ServiceStandIn.exe <port> [data.xml]");
                return 1;
            }
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.xml");
            var server = new StandInServer(dataFile);
            server.Start(port);
            Console.WriteLine("Serving CAD.aspx, BoxCADService.aspx, service.aspx and BinaryUpload.aspx at " + server.BaseUrl + " (Ctrl+C stops)");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
