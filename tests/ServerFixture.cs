/*
 * Starts the embedded stock server in a fresh temporary folder and points an API client at it for
 * the tests. The constructor picks free ports, writes the settings file into that folder, then
 * starts the runtime, and Dispose stops it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using StockClient;
using StockServer;
using Xunit;

namespace StockTests
{
    // Levanta el servidor embebido contra la base de prueba (ver tests/run.sh), como lo hace ServerHost.
    public class ServerFixture : IDisposable
    {
        public readonly ApiClient Api = new ApiClient();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "stock-test-" + Guid.NewGuid().ToString("N"));
        public readonly int ApiPort, DiscoveryPort;

        public ServerFixture()
        {
            Directory.CreateDirectory(Dir);
            // Binding port 0 makes the OS choose a free port, and the listener is stopped so the
            // server can take that port itself.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            ApiPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            // The same trick gives a free UDP port for discovery.
            using (var udp = new UdpClient(0)) DiscoveryPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;

            // An unset environment variable leaves its value empty after the equals sign.
            File.WriteAllLines(Path.Combine(Dir, "servidor.ini"), new[]
            {
                "# base de prueba",
                "puerto=" + ApiPort,
                "puerto_descubrimiento=" + DiscoveryPort,
                "db_servidor=127.0.0.1",
                "db_puerto=" + Environment.GetEnvironmentVariable("STOCK_TEST_DB_PORT"),
                "db_nombre=" + Environment.GetEnvironmentVariable("STOCK_TEST_DB_NAME"),
                "carpeta_backups=" + Path.Combine(Dir, "backups")
            });
            ServerRuntime.StartAll(Dir);
            Api.SetServer("localhost", ApiPort);
        }

        public void Dispose()
        {
            ServerRuntime.StopAll();
        }
    }

    /// <summary>
    /// xUnit creates one ServerFixture for every test class marked with this collection name and
    /// shares it among them.
    /// </summary>
    [CollectionDefinition("servidor")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
