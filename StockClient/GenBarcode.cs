// El propio programa genera (y muestra en pantalla) el código de barras del producto,
// sin necesitar otro programa. Guarda también una imagen PNG lista para imprimir.

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace StockClient
{
    /// <summary>
    /// Preview dialog built by ShowFor. It shows the generated bitmap and the path it was saved to,
    /// and offers printing.
    /// </summary>
    public class BarcodeForm : Form
    {
        private readonly Bitmap _bmp;
        private readonly string _savedPath;

        public BarcodeForm(Bitmap bmp, string savedPath)
        {
            _bmp = bmp;
            _savedPath = savedPath;
            Text = "Código de barras";
            Font = new Font("Segoe UI", 11F);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            // The bitmap width / 3 + 60, clamped between 420 and 560. A 201-px code "A" gives 127,
            // so 420. A 30-character code (1593 px) gives 591, so 560.
            ClientSize = new Size(Math.Max(420, Math.Min(560, bmp.Width / 3 + 60)), 330);

            // Zoom keeps the bars' proportions inside the 170-px-high box.
            var pic = new PictureBox { Image = bmp, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
            pic.Location = new Point(20, 20);
            pic.Size = new Size(ClientSize.Width - 40, 170);

            var lblFile = new Label { Text = "Imagen guardada en:\n" + savedPath, ForeColor = Ui.ColorMuted, AutoSize = false, AutoEllipsis = true };
            lblFile.SetBounds(20, 200, ClientSize.Width - 40, 40);

            var btnPrint = Ui.MakeButton("Imprimir…", 12F, true); Ui.StylePrimary(btnPrint);
            btnPrint.SetBounds(20, 250, 160, 46);
            btnPrint.Click += delegate { Print(); };
            var btnFolder = Ui.MakeButton("Abrir carpeta", 11F, false); Ui.StyleSecondary(btnFolder);
            btnFolder.SetBounds(190, 250, 150, 46);
            // Explorer's /select opens the folder with the file highlighted. The path is quoted so
            // spaces survive, and any failure is ignored.
            btnFolder.Click += delegate { try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + savedPath + "\""); } catch { } };
            var btnClose = Ui.MakeButton("Cerrar", 11F, false); Ui.StyleSecondary(btnClose);
            btnClose.SetBounds(ClientSize.Width - 110, 250, 90, 46);
            btnClose.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { pic, lblFile, btnPrint, btnFolder, btnClose });
        }

        private void Print()
        {
            using (var dlg = new PrintDialog())
            using (var pd = new System.Drawing.Printing.PrintDocument())
            {
                pd.DocumentName = "Código de barras";
                // La imagen está a 300 ppp: se imprime a su tamaño real, en centésimas de pulgada.
                pd.PrintPage += delegate(object s, System.Drawing.Printing.PrintPageEventArgs e)
                {
                    // Dividing by pixels per mm gives millimetres, then by 25.4 gives inches, so
                    // overall it is pixels / 300. For code "A", 201×277 px becomes 0.67×0.92 in,
                    // drawn as a 67×92 rectangle.
                    float pxPerMm = 11.811024f;
                    float widthIn = _bmp.Width / pxPerMm / 25.4f;
                    float heightIn = _bmp.Height / pxPerMm / 25.4f;
                    int width = (int)(widthIn * 100f);
                    int height = (int)(heightIn * 100f);
                    // The image is placed 40 hundredths of an inch (0.4 in) in from the top-left
                    // of the page bounds.
                    var rect = new Rectangle(e.PageBounds.Left + 40, e.PageBounds.Top + 40, width, height);
                    e.Graphics.DrawImage(_bmp, rect);
                };
                dlg.Document = pd;
                // Prints only if the user confirms the dialog. Print errors are shown, not thrown.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    try { pd.Print(); }
                    catch (Exception ex) { Ui.Error(this, "No se pudo imprimir: " + ex.Message); }
                }
            }
        }

        // Genera el código, guarda el PNG y muestra la ventana. Si no se pudo generar, avisa y no muestra nada.
        public static void ShowFor(IWin32Window owner, string barcode, string productName)
        {
            // A null bitmap means the code was rejected, so nothing is saved or shown.
            Bitmap bmp = Barcode39.Generate(barcode, productName);
            if (bmp == null) { Ui.Error(owner, "Ese código no se puede convertir a código de barras.\nUsá solo números, letras y guiones (sin acentos ni símbolos raros)."); return; }

            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Códigos de barra");
            Directory.CreateDirectory(dir);
            // Characters not allowed in file names become "_", so "AB/12" is saved as AB_12.png.
            // Saving the same code again overwrites the file.
            string safe = string.Join("_", barcode.Split(Path.GetInvalidFileNameChars()));
            string file = Path.Combine(dir, safe + ".png");
            // A failed save is reported, but the dialog still opens showing the intended path.
            try { bmp.Save(file, ImageFormat.Png); }
            catch (Exception ex) { Ui.Error(owner, "No se pudo guardar la imagen: " + ex.Message); }

            // The using block disposes the form once the modal dialog closes.
            using (var f = new BarcodeForm(bmp, file)) f.ShowDialog(owner);
        }
    }

    // Code 39: cada carácter son 9 elementos (5 barras y 4 espacios alternados), 3 de ellos anchos.
    // La imagen sale a 300 ppp para imprimirla a tamaño real.
    public static class Barcode39
    {
        /// <summary>
        /// A character's position here selects its pattern in Patterns, so both must keep the same
        /// order and length. '*' is the start/stop delimiter.
        /// </summary>
        private const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%*";

        // Tabla estándar, en el mismo orden que Chars: n = angosto, w = ancho.
        private static readonly string[] Patterns =
        {
            "nnnwwnwnn", "wnnwnnnnw", "nnwwnnnnw", "wnwwnnnnn", "nnnwwnnnw", "wnnwwnnnn", "nnwwwnnnn", "nnnwnnwnw", "wnnwnnwnn", "nnwwnnwnn",
            "wnnnnwnnw", "nnwnnwnnw", "wnwnnwnnn", "nnnnwwnnw", "wnnnwwnnn", "nnwnwwnnn", "nnnnnwwnw", "wnnnnwwnn", "nnwnnwwnn", "nnnnwwwnn",
            "wnnnnnnww", "nnwnnnnww", "wnwnnnnwn", "nnnnwnnww", "wnnnwnnwn", "nnwnwnnwn", "nnnnnnwww", "wnnnnnwwn", "nnwnnnwwn", "nnnnwnwwn",
            "wwnnnnnnw", "nwwnnnnnw", "wwwnnnnnn", "nwnnwnnnw", "wwnnwnnnn", "nwwnwnnnn", "nwnnnnwnw", "wwnnnnwnn", "nwwnnnwnn",
            "nwnwnwnnn", "nwnwnnnwn", "nwnnnwnwn", "nnnwnwnwn", "nwnnwnwnn"
        };

        private const int Narrow = 3;            // 0,25 mm a 300 ppp
        private const int Wide = Narrow * 3;
        private const int Quiet = Narrow * 10;   // margen en blanco a cada lado
        private const int BarHeight = 177;       // 15 mm
        /// <summary>
        /// Height in pixels of the text band above the bars (product name) and of the band below
        /// them (the code).
        /// </summary>
        private const int TextHeight = 50;

        // Devuelve null si el código está vacío o tiene caracteres que Code 39 no admite.
        public static Bitmap Generate(string code, string productName)
        {
            // A null or empty code gives null.
            if (string.IsNullOrEmpty(code)) return null;
            code = code.ToUpperInvariant();   // las minúsculas se codifican como mayúsculas
            foreach (char c in code)
                if (c == '*' || Chars.IndexOf(c) < 0) return null;
            string text = "*" + code + "*";

            // 6 narrow elements of 3 px plus 3 wide ones of 9 px make 45 px per character.
            int charWidth = 6 * Narrow + 3 * Wide;
            // Each character is followed by a narrow gap except the last, plus a quiet zone on
            // each side. For "*A*": 60 + 3 × 48 − 3 = 201 px.
            int width = 2 * Quiet + text.Length * (charWidth + Narrow) - Narrow;
            // Height = 50 + 177 + 50 = 277 px.
            var bmp = new Bitmap(width, TextHeight + BarHeight + TextHeight);
            // Only tags the image as 300 dpi; the pixel size does not change.
            bmp.SetResolution(300, 300);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var font = new Font("Arial", 34, GraphicsUnit.Pixel))
            using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                g.Clear(Color.White);
                // The product name is centered on one line in the top band and cut with an
                // ellipsis if too long. A null name draws nothing.
                g.DrawString(productName ?? "", font, Brushes.Black, new RectangleF(0, 0, width, TextHeight), center);
                int x = Quiet;
                foreach (char c in text)
                {
                    // The lookup always succeeds, because every character was validated and '*' is
                    // itself in Chars.
                    string pattern = Patterns[Chars.IndexOf(c)];
                    for (int i = 0; i < 9; i++)
                    {
                        int w = pattern[i] == 'w' ? Wide : Narrow;
                        // Even positions 0, 2, 4, 6 and 8 are the five bars, drawn black. Odd
                        // positions are spaces that only advance x.
                        if (i % 2 == 0) g.FillRectangle(Brushes.Black, x, TextHeight, w, BarHeight);
                        x += w;
                    }
                    x += Narrow;   // separación entre caracteres
                }
                // The readable line shows the uppercased code without the '*' delimiters.
                g.DrawString(code, font, Brushes.Black, new RectangleF(0, TextHeight + BarHeight, width, TextHeight), center);
            }
            // The caller owns the returned bitmap.
            return bmp;
        }
    }
}
