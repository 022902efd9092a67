using System.IO;
using System.Net;
using System.Net.Sockets;
using ServiceStandIn;

namespace Calbedex.Tests
{
    static class StandIn
    {
        /// <summary>
        /// The service stand-in's seed data, beside its assembly (tests run in the runner's own app domain).
        /// </summary>
        public static readonly string Data = Path.Combine(Path.GetDirectoryName(typeof(StandInServer).Assembly.Location), "data.xml");

        // auth = email:Hash(PasswordHash + Salt), with the seed values of data.xml
        public static readonly string Auth = "anna.berg@example.com:" + NordeBex.ClientLib.Login.Hash("likBqNZhqaOkdiQhXOh2ZNQiM2dYc0+DFnlaLVU16DM=" + "q7Vx2mLk9PzR");

        /// <summary>
        /// Starts the service stand-in on a free loopback port, on the data file given or the seed data.
        /// </summary>
        public static StandInServer Start(string dataFile = null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new StandInServer(dataFile ?? Data);
            server.Start(port);
            return server;
        }
    }
}
