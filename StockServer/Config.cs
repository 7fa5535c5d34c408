// Configuración del servidor: puertos, base de datos y backups (servidor.ini junto al programa).

using System;
using System.IO;

namespace StockServer
{
    /// <summary>
    /// Each public field holds a built-in default, and Load overwrites only the keys found in the
    /// file.
    /// </summary>
    public class Config
    {
        public int ApiPort = 8765;
        public int DiscoveryPort = 8766;
        public string DbHost = "localhost";
        public int DbPort = 5432;
        public string DbName = "stock";
        public string DbUser = "postgres";
        public string DbPassword = "";
        /// <summary>
        /// By default this is under the user's ApplicationData folder, in "StockServidor".
        /// </summary>
        public string BackupDir = Path.Combine(Dir, "backups");
        public string PgDump = "pg_dump";   // en Windows no está en el PATH: poner la ruta completa

        // Carpeta propia del servidor (log y backups por defecto).
        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StockServidor"); } }

        /// <summary>
        /// Missing file means all defaults. Unknown keys are ignored, and a repeated key keeps its
        /// last value.
        /// </summary>
        public static Config Load(string baseDir)
        {
            var cfg = new Config();
            string iniPath = Path.Combine(baseDir, "servidor.ini");
            try
            {
                if (File.Exists(iniPath))
                {
                    foreach (string line in File.ReadAllLines(iniPath))
                    {
                        string t = line.Trim();
                        int i = t.IndexOf('=');
                        // Lines with no '=', with '=' as the first character (an empty key), or
                        // starting with '#' are skipped.
                        if (i <= 0 || t.StartsWith("#")) continue;
                        // The line splits at the first '=', so "db_clave = a=b" gives key
                        // "db_clave" and value "a=b".
                        string key = t.Substring(0, i).Trim(), val = t.Substring(i + 1).Trim();
                        int n;
                        bool isInt = int.TryParse(val, out n);
                        // Numeric keys change only when the value parses as an int; otherwise the
                        // default stays. String keys take the value as is, even when it is empty.
                        if (key == "puerto") { if (isInt) cfg.ApiPort = n; }
                        else if (key == "puerto_descubrimiento") { if (isInt) cfg.DiscoveryPort = n; }
                        else if (key == "db_servidor") cfg.DbHost = val;
                        else if (key == "db_puerto") { if (isInt) cfg.DbPort = n; }
                        else if (key == "db_nombre") cfg.DbName = val;
                        else if (key == "db_usuario") cfg.DbUser = val;
                        else if (key == "db_clave") cfg.DbPassword = val;
                        else if (key == "carpeta_backups") cfg.BackupDir = val;
                        else if (key == "pg_dump") cfg.PgDump = val;
                    }
                }
            }
            catch { }
            // Any read error caught above still returns whatever was parsed before the failure.
            return cfg;
        }
    }
}
