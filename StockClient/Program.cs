using System;
using System.Windows.Forms;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StockServer;

namespace StockClient
{
    // Stock es UNA aplicación compartida: el primer cliente en abrir la app se
    // vuelve el "servidor" para la LAN (inicia el backend) y los demás se
    // conectan a él por discovery.
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs and the
        /// clipboard.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Si esta PC era la que hospedaba Stock (servidor de la LAN),
            // bajar el backend antes de que la app se cierre.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => ServerHost.Shutdown();
            // Both exit events can fire for one close. Shutdown clears IsHostingHere after the
            // first call, so the second call does nothing.
            Application.ApplicationExit += (s, e) => ServerHost.Shutdown();

            var config = ClientConfig.Load();
            var api = new ApiClient();
            // With no saved host, the client starts without a server set.
            if (!string.IsNullOrEmpty(config.ServerHost))
                api.SetServer(config.ServerHost, config.ServerPort);

            // Fire-and-forget: buscar actualizaciones en segundo plano.
            AutoUpdate.CheckAndApplyAsync();

            // Con "/minimizado" en la línea de comandos la app arranca
            // minimizada.
            bool iniciadoMinimizado = Array.IndexOf(args, "/minimizado") >= 0;
            // Blocks until the main form closes. The exit handlers above run after this.
            Application.Run(new MainForm(config, api, iniciadoMinimizado));
        }
    }

    /// <summary>
    /// Elige qué PC de la LAN corre el servidor de datos (ver
    /// <see cref="FindOrBecomeServerAsync"/>). El backend vive embebido en el
    /// cliente de escritorio.
    /// </summary>
    public static class ServerHost
    {
        static readonly Random _rnd = new Random();
        static readonly object _lock = new object();
        static bool _electing;
        static DateTime _nextAttemptAllowedAt = DateTime.MinValue;

        public static bool IsHostingHere { get; private set; }

        static string BaseDir =>
            System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// SERVIDOR AUTOMÁTICO POR DEFECTO.
        ///
        /// 1) Busca por discovery si ya hay una PC de la red sirviendo Stock.
        ///    Si la encuentra, devuelve esa dirección — esta PC es solo un
        ///    cliente.
        /// 2) Si nadie responde, ESTA PC se vuelve el servidor: levanta el
        ///    backend embebido y devuelve localhost.
        ///
        /// Espera un random de 0.4–2.5s y vuelve a buscar antes de levantar el
        /// server, para bajar la chance de conflicto entre dos clientes que se
        /// abren casi al mismo tiempo.
        ///
        /// Si falla el inicio del server, no se reintenta hasta pasados 30
        /// segundos; mientras tanto se sigue haciendo discovery.
        /// </summary>
        public static async Task<Tuple<string, int>> FindOrBecomeServerAsync(
            string discoveryAddress, int discoveryPort, int apiPort)
        {
            // Waits up to 1500 ms. A non-null result means another PC answered, and this PC stays
            // a client.
            var lan = await Task.Run(() => ApiClient.Discover(discoveryAddress, discoveryPort, 1500));
            if (lan != null) return lan;

            lock (_lock)
            {
                // Only one election runs at a time in this process. Null is also returned while
                // this PC is already hosting or still inside the 30 s cooldown, so the caller
                // keeps relying on discovery.
                if (_electing || IsHostingHere || DateTime.UtcNow < _nextAttemptAllowedAt) return null;
                _electing = true;
            }
            try
            {
                // Next's upper bound is exclusive, so the wait is 400–2499 ms. Two PCs that start
                // together will usually wake at different times, and the later one finds the
                // earlier one.
                await Task.Delay(_rnd.Next(400, 2500));

                // A second, shorter search catches a PC that became the server during the random
                // wait.
                lan = await Task.Run(() => ApiClient.Discover(discoveryAddress, discoveryPort, 1200));
                if (lan != null) return lan;

                // StartAll stops whatever it managed to start before rethrowing, so a failure
                // leaves nothing running here.
                await Task.Run(() => StockServer.ServerRuntime.StartAll(BaseDir));
                // Set only after StartAll returns, because Shutdown stops the backend only when
                // this flag is true.
                IsHostingHere = true;
                return Tuple.Create("localhost", apiPort);
            }
            catch (Exception ex)
            {
                // Logging failures are swallowed so they can't skip the cooldown below.
                try { StockServer.Log.Error("No se pudo pasar a ser la PC principal", ex); } catch { }
                // Only a failed start sets the cooldown. Finding a server in either search leaves
                // it untouched.
                _nextAttemptAllowedAt = DateTime.UtcNow.AddSeconds(30);
                return null;
            }
            finally { lock (_lock) { _electing = false; } }
        }

        /// <summary>
        /// Baja el backend embebido de esta PC (si lo tenía levantado).
        /// Llamar al cerrar el programa.
        /// </summary>
        public static void Shutdown()
        {
            if (IsHostingHere)
            {
                try { StockServer.ServerRuntime.StopAll(); } catch { }
                IsHostingHere = false;
            }
        }
    }

    /// <summary>Helpers compartidos por todas las pantallas.</summary>
    public static class Ui
    {
        public static readonly System.Globalization.CultureInfo Ar = System.Globalization.CultureInfo.GetCultureInfo("es-AR");
        public static readonly System.Drawing.Color ColorOk     = System.Drawing.Color.FromArgb(19, 110, 51);
        public static readonly System.Drawing.Color ColorBad    = System.Drawing.Color.FromArgb(160, 32, 32);
        public static readonly System.Drawing.Color ColorMuted  = System.Drawing.Color.FromArgb(88, 94, 105);
        public static readonly System.Drawing.Color ColorPrice  = System.Drawing.Color.FromArgb(14, 66, 128);

        // Paleta clara: fondo gris suave, tarjetas blancas, acento azul,
        // texto oscuro con contraste alto.
        public static readonly System.Drawing.Color ColorBackground = System.Drawing.Color.FromArgb(224, 227, 233);
        public static readonly System.Drawing.Color ColorCard       = System.Drawing.Color.White;
        public static readonly System.Drawing.Color ColorBorder     = System.Drawing.Color.FromArgb(196, 200, 209);
        public static readonly System.Drawing.Color ColorAccent     = System.Drawing.Color.FromArgb(27, 76, 186);
        public static readonly System.Drawing.Color ColorAccentDark = System.Drawing.Color.FromArgb(19, 58, 148);  // (hover)
        public static readonly System.Drawing.Color ColorSuccess    = System.Drawing.Color.FromArgb(18, 128, 58);
        public static readonly System.Drawing.Color ColorDanger     = System.Drawing.Color.FromArgb(178, 30, 30);
        public static readonly System.Drawing.Color ColorText       = System.Drawing.Color.FromArgb(24, 27, 32);

        public static string Money(decimal v)
        {
            // Si es entero, se muestra sin decimales.
            if (v == Math.Truncate(v)) return "$ " + v.ToString("N0", Ar);
            // Two decimals, rounded. For example, 1250.5 gives "$ 1.250,50" and 3.456 gives "$
            // 3,46".
            return "$ " + v.ToString("N2", Ar);
        }

        public static void Error(IWin32Window owner, string msg)
        {
            MessageBox.Show(owner, msg, "Stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static bool Confirm(IWin32Window owner, string msg)
        {
            return MessageBox.Show(owner, msg, "Stock", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>Un botón estándar de las pantallas internas (estilo secundario).</summary>
        public static Button MakeButton(string text, float fontSize, bool bold)
        {
            var b = new Button { Text = text };
            b.Font = new System.Drawing.Font("Segoe UI", fontSize, bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            // Every button starts secondary. Call StylePrimary afterwards to switch it.
            StyleSecondary(b);
            return b;
        }

        /// <summary>Botón CTA primario — fondo azul, texto blanco, hover más oscuro.</summary>
        public static void StylePrimary(Button b, System.Drawing.Color? color = null)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = ColorAccentDark;
            // The hover colour stays ColorAccentDark even when a custom colour is passed.
            b.BackColor = color ?? ColorAccent;
            b.ForeColor = System.Drawing.Color.White;
            b.Cursor = Cursors.Hand;
        }

        /// <summary>Botón secundario — fondo blanco, texto oscuro, borde sutil.</summary>
        public static void StyleSecondary(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = ColorBorder;
            b.FlatAppearance.MouseOverBackColor = ColorBackground;
            b.BackColor = System.Drawing.Color.White;
            b.ForeColor = ColorText;
            b.Cursor = Cursors.Hand;
        }

        /// <summary>Panel-tarjeta: fondo de tarjeta + borde sutil.</summary>
        public static void MakeCard(Panel p)
        {
            p.BackColor = ColorCard;
            // Each call adds another Paint handler, so call this once per panel.
            p.Paint += (s, e) =>
            {
                using (var pen = new System.Drawing.Pen(ColorBorder))
                {
                    // DrawRectangle includes the right and bottom edge pixels. Without the -1
                    // those two sides would fall outside the panel.
                    e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
                }
            };
        }
    }
}
