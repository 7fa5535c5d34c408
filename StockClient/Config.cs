// Configuración del cliente de escritorio: en qué servidor está el sistema.

using System;
using System.IO;
using System.Text;

namespace StockClient
{
    /// <summary>
    /// Settings are stored as key=value lines in cliente.ini under the roaming application-data
    /// folder. Save writes the same four keys that Load reads, so the values round-trip.
    /// </summary>
    public class ClientConfig
    {
        public string ServerHost = "";   // IP o nombre del servidor; vacío = no conectado aún
        public int ServerPort = 8765;
        public int DiscoveryPort = 8766;
        public string DiscoveryAddress = "255.255.255.255";   // a dónde se manda la pregunta del discovery

        private static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StockCliente"); } }
        private static string IniPath { get { return Path.Combine(Dir, "cliente.ini"); } }

        /// <summary>
        /// Starts from the field defaults and overrides only keys it recognizes. A missing or
        /// unreadable file yields plain defaults.
        /// </summary>
        public static ClientConfig Load()
        {
            var cfg = new ClientConfig();
            try
            {
                if (File.Exists(IniPath))
                {
                    foreach (string line in File.ReadAllLines(IniPath))
                    {
                        string t = line.Trim();
                        int i = t.IndexOf('=');
                        // i <= 0 skips lines with no '=' (-1) or an empty key (0), and lines
                        // starting with '#' are skipped. For example, "puerto=9000" gives key
                        // "puerto" and value "9000".
                        if (i <= 0 || t.StartsWith("#")) continue;
                        string key = t.Substring(0, i).Trim(), val = t.Substring(i + 1).Trim();
                        // Keys match exactly and are case-sensitive. Unknown keys are ignored, a
                        // repeated key lets the last line win, and a non-numeric port keeps its
                        // default, so "puerto=abc" leaves 8765.
                        if (key == "servidor") cfg.ServerHost = val;
                        else if (key == "puerto") { int p; if (int.TryParse(val, out p)) cfg.ServerPort = p; }
                        else if (key == "puerto_descubrimiento") { int p; if (int.TryParse(val, out p)) cfg.DiscoveryPort = p; }
                        else if (key == "direccion_descubrimiento") cfg.DiscoveryAddress = val;
                    }
                }
            }
            catch { }
            return cfg;
        }

        public void Save()
        {
            // Any I/O error is swallowed, so a failed save goes unreported.
            try
            {
                // Creates the folder on the first save.
                Directory.CreateDirectory(Dir);
                var sb = new StringBuilder();
                sb.AppendLine("# Configuracion del cliente de stock");
                sb.AppendLine("servidor=" + ServerHost);
                sb.AppendLine("puerto=" + ServerPort);
                sb.AppendLine("puerto_descubrimiento=" + DiscoveryPort);
                sb.AppendLine("direccion_descubrimiento=" + DiscoveryAddress);
                File.WriteAllText(IniPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
}
