// Arranque y parada del servidor embebido: base, API y respuesta al discovery.

using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StockServer
{
    public static class ServerRuntime
    {
        private static Api _api;
        private static UdpClient _udp;

        /// <summary>Levanta todo con la configuración de servidor.ini en baseDir.</summary>
        public static void StartAll(string baseDir)
        {
            try
            {
                Config cfg = Config.Load(baseDir);
                var db = new Db(cfg);
                db.CreateTables();
                _api = new Api(cfg, db, new BackupManager(cfg));
                _api.Start();

                // Throws if the UDP port is taken. The catch then stops the API already started.
                _udp = new UdpClient(cfg.DiscoveryPort);
                // The thread keeps its own copy and loops only while _udp still points to this
                // socket. StopAll clears _udp before closing, so the loop ends once Receive
                // throws.
                UdpClient udp = _udp;
                // A background thread does not keep the process alive on exit.
                new Thread(() => AnswerDiscovery(udp, cfg.ApiPort)) { IsBackground = true, Name = "descubrimiento" }.Start();
                Log.Info("Respondiendo al descubrimiento en el puerto UDP " + cfg.DiscoveryPort + ".");
            }
            catch
            {
                // Lo que llegó a arrancar se baja antes de avisar el error.
                StopAll();
                throw;
            }
        }

        public static void StopAll()
        {
            if (_api != null) { _api.Stop(); _api = null; }
            if (_udp != null) { UdpClient udp = _udp; _udp = null; udp.Close(); }
        }

        // Contesta "STOCK_SERVIDOR_V1|puerto" a cada PC que pregunta "STOCK_DESCUBRIR_V1".
        private static void AnswerDiscovery(UdpClient udp, int apiPort)
        {
            byte[] respuesta = Encoding.UTF8.GetBytes("STOCK_SERVIDOR_V1|" + apiPort);
            // Receive overwrites this with each sender, and the reply goes back to that sender.
            var remote = new IPEndPoint(IPAddress.Any, 0);
            while (_udp == udp)
            {
                try
                {
                    byte[] data = udp.Receive(ref remote);
                    // Only an exact match gets a reply; the text is not trimmed.
                    if (Encoding.UTF8.GetString(data) == "STOCK_DESCUBRIR_V1")
                        udp.Send(respuesta, respuesta.Length, remote);
                }
                catch { /* socket cerrado (se sale del while) o error de una PC: se sigue */ }
            }
        }
    }
}
