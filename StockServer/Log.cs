// Log del servidor: consola y servidor.log en la carpeta del servidor.

using System;
using System.IO;

namespace StockServer
{
    public static class Log
    {
        private static readonly object _lock = new object();

        public static void Info(string msg) { Write("INFO", msg); }
        public static void Warn(string msg) { Write("AVISO", msg); }
        /// <summary>
        /// ex is written with its full text, including the stack trace.
        /// </summary>
        public static void Error(string msg, Exception ex) { Write("ERROR", msg + ": " + ex); }

        private static void Write(string level, string msg)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + msg;
            // The console line is written even when the file cannot be.
            Console.WriteLine(line);
            try
            {
                // Serialises appends from threads of this process only.
                lock (_lock)
                {
                    Directory.CreateDirectory(Config.Dir);
                    File.AppendAllText(Path.Combine(Config.Dir, "servidor.log"), line + Environment.NewLine);
                }
            }
            catch { /* si no se puede escribir el log, se sigue igual */ }
        }
    }
}
