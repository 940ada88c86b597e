using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GauntletServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gauntlet.Tests
{
    /// <summary>The stand-in service on a free loopback port, over a copy of the example state.</summary>
    public sealed class Service : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "gauntlet-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        public readonly Server Server;

        public Service()
        {
            Directory.CreateDirectory(Folder);
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/example");
            foreach (string f in new[] { "state.json", "GauntletSetup.msi" })
                File.Copy(Path.Combine(example, f), Path.Combine(Folder, f));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Binding port 0 lets the system pick a free port, which is read back and released for
            // the Server to use.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            Server = new Server(port, Path.Combine(Folder, "state.json"));
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
