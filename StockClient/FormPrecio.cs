// Mini formulario para cambiar el precio de un producto.

using System;
using System.Drawing;
using System.Windows.Forms;

namespace StockClient
{
    /// <summary>
    /// Modal dialog. The caller should read NewPrice only when ShowDialog returns OK.
    /// </summary>
    public class PriceForm : Form
    {
        public decimal NewPrice;
        private TextBox txt;

        public PriceForm(string productName, decimal current)
        {
            Text = "Cambiar precio";
            Font = new Font("Segoe UI", 11F);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.ColorBackground;
            ClientSize = new Size(420, 210);

            var lblProd = new Label { Text = productName, Font = new Font("Segoe UI", 13F, FontStyle.Bold), AutoSize = false, AutoEllipsis = true };
            lblProd.SetBounds(20, 15, 380, 30);
            var lblCur = new Label { Text = "Precio actual:  " + Ui.Money(current), ForeColor = Ui.ColorMuted };
            lblCur.SetBounds(20, 50, 380, 25);
            var lblNew = new Label { Text = "Precio nuevo:" };
            lblNew.SetBounds(20, 85, 130, 30);
            txt = new TextBox { Font = new Font("Segoe UI", 16F), TextAlign = HorizontalAlignment.Right };
            txt.SetBounds(150, 80, 240, 35);
            // The prefill uses the same convention Accept parses. A whole amount gets no decimals
            // (25000 becomes "25000"); otherwise it is rounded to two decimals with a comma mark
            // (12.5 becomes "12,5").
            txt.Text = current == Math.Truncate(current) ? current.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                                                         : current.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",");
            // Pressing Enter in the box accepts directly.
            txt.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Accept(); } };

            var btnOk = Ui.MakeButton("Guardar", 11F, true); Ui.StylePrimary(btnOk);
            btnOk.SetBounds(150, 140, 120, 45);
            btnOk.Click += delegate { Accept(); };
            var btnCancel = Ui.MakeButton("Cancelar", 11F, false);
            btnCancel.SetBounds(280, 140, 110, 45);
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { lblProd, lblCur, lblNew, txt, btnOk, btnCancel });
            AcceptButton = btnOk; CancelButton = btnCancel;
            // Selecting all on show lets typing replace the current price.
            Shown += delegate { txt.Focus(); txt.SelectAll(); };
        }

        private void Accept()
        {
            decimal v;
            // Strips "$" and spaces, treats '.' as a thousands separator and ',' as the decimal
            // mark. So "$ 1.234,5" becomes "1234.5", which parses as 1234.5. NumberStyles.Number
            // allows a sign, so "-5" parses and is then rejected by v < 0. Zero is accepted.
            if (!decimal.TryParse(txt.Text.Trim().Replace("$", "").Replace(" ", "").Replace(".", "").Replace(",", "."),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out v) || v < 0)
            { Ui.Error(this, "Escribí un precio válido (por ejemplo: 25000)."); return; }
            // Set only after valid input. On an error the dialog stays open.
            NewPrice = v;
            DialogResult = DialogResult.OK; Close();
        }
    }
}
