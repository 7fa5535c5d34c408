// Backups de la base con pg_dump (SQL plano) en la carpeta de backups.

using System;
using System.Diagnostics;
using System.IO;

namespace StockServer
{
    public class BackupManager
    {
        private readonly Config _cfg;

        public BackupManager(Config cfg)
        {
            _cfg = cfg;
        }

        /// <summary>Hace el backup completo y devuelve la ruta del archivo.</summary>
        public string RunBackup(string motivo)
        {
            Directory.CreateDirectory(_cfg.BackupDir);
            // motivo goes into the file name unchanged, so it must be valid in a path. Two backups
            // with the same motivo in the same second would target the same file.
            string file = Path.Combine(_cfg.BackupDir, "stock_" + motivo + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sql");
            var psi = new ProcessStartInfo(_cfg.PgDump,
                "-w -h \"" + _cfg.DbHost + "\" -p " + _cfg.DbPort + " -U \"" + _cfg.DbUser +
                "\" -F p -f \"" + file + "\" \"" + _cfg.DbName + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            // La clave va por variable de entorno, no en la línea de comandos.
            psi.EnvironmentVariables["PGPASSWORD"] = _cfg.DbPassword;
            // -w makes pg_dump fail instead of waiting for a password prompt.
            using (Process p = Process.Start(psi))
            {
                // stderr is read to the end before WaitForExit, so pg_dump cannot block on a full
                // error pipe.
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("pg_dump falló: " + error.Trim());
            }
            Log.Info("Backup " + motivo + " guardado en " + file);
            return file;
        }
    }
}
