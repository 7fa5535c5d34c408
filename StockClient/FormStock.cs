// Mini formulario para ajustar el stock (cuando entró mercadería, o un ajuste).

using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace StockClient
{
    /// <summary>
    /// Modal dialog that only collects the choice; it makes no server call. After OK, the caller
    /// reads the fields: SetExact means Quantity is the new absolute stock, otherwise Quantity
    /// units are added when IsEntry is true and removed when it is false.
    /// </summary>
    public class AdjustStockForm : Form
    {
        public bool SetExact;   // true = dejar en un número exacto; false = sumar/restar
        public bool IsEntry;    // si solo suma/resta: ¿fue entrada o salida?
        public int Quantity;    // cantidad (positiva) o valor exacto
        public string Note = "";

        private RadioButton rbAdd, rbRemove, rbSet;
        private NumericUpDown num;
        private TextBox txtNote;

        /// <summary>
        /// product must have a "name" entry, or ToString on the missing token throws. A missing
        /// "stock" entry shows as blank.
        /// </summary>
        public AdjustStockForm(JObject product)
        {
            Text = "Ajustar stock";
            Font = new Font("Segoe UI", 11F);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.ColorBackground;
            ClientSize = new Size(440, 330);

            var lblProd = new Label { Text = product["name"].ToString(), Font = new Font("Segoe UI", 13F, FontStyle.Bold), AutoSize = false, AutoEllipsis = true };
            lblProd.SetBounds(20, 15, 400, 30);
            var lblCur = new Label { Text = "Stock actual:  " + product["stock"], ForeColor = Ui.ColorMuted };
            lblCur.SetBounds(20, 48, 380, 25);

            // All three radio buttons sit in the form itself, so they are mutually exclusive.
            // Adding is preselected.
            rbAdd = new RadioButton { Text = "Agregar unidades (entró mercadería)", Checked = true };
            rbAdd.SetBounds(30, 85, 390, 28);
            rbRemove = new RadioButton { Text = "Quitar unidades (venta / salida)" };
            rbRemove.SetBounds(30, 115, 390, 28);
            rbSet = new RadioButton { Text = "Dejar el stock en un número exacto (conteo)" };
            rbSet.SetBounds(30, 145, 390, 28);

            var lblQty = new Label { Text = "Cantidad:" };
            lblQty.SetBounds(30, 188, 100, 30);
            // Whole numbers from 0 to 1,000,000, so the int cast in Accept always fits. The range
            // allows 0 so a count can set the stock to zero.
            num = new NumericUpDown { Font = new Font("Segoe UI", 16F), Minimum = 0, Maximum = 1000000, Value = 1, TextAlign = HorizontalAlignment.Center };
            num.SetBounds(140, 182, 140, 35);

            var lblNote = new Label { Text = "Nota (opcional):" };
            lblNote.SetBounds(30, 228, 140, 28);
            txtNote = new TextBox();
            txtNote.SetBounds(175, 225, 240, 30);

            var btnOk = Ui.MakeButton("Guardar", 11F, true); Ui.StylePrimary(btnOk);
            btnOk.SetBounds(170, 270, 130, 45);
            btnOk.Click += delegate { Accept(); };
            var btnCancel = Ui.MakeButton("Cancelar", 11F, false);
            btnCancel.SetBounds(310, 270, 110, 45);
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { lblProd, lblCur, rbAdd, rbRemove, rbSet, lblQty, num, lblNote, txtNote, btnOk, btnCancel });
            AcceptButton = btnOk; CancelButton = btnCancel;
            // Selecting the preset 1 lets typing replace it.
            Shown += delegate { num.Focus(); num.Select(0, num.Text.Length); };
        }

        private void Accept()
        {
            // The fields are written before validation. When input is rejected they hold the
            // rejected values, but DialogResult is not OK.
            Quantity = (int)num.Value;
            SetExact = rbSet.Checked;
            IsEntry = rbAdd.Checked;
            Note = txtNote.Text.Trim();
            // Zero is valid only for an exact count. Adding or removing zero units is rejected.
            if (!SetExact && Quantity <= 0) { Ui.Error(this, "La cantidad debe ser mayor que cero."); return; }
            DialogResult = DialogResult.OK; Close();
        }
    }
}
