// Formulario para crear un producto nuevo o editar uno existente, con su foto.

using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace StockClient
{
    /// <summary>
    /// Dialog that creates or edits one product and its photo. Saving sends the text fields through
    /// Create or Update first, because the photo calls need the product id. It then uploads or
    /// deletes the photo if either was requested. Result is set only when every call has succeeded,
    /// and the dialog then closes with DialogResult.OK.
    /// </summary>
    public class EditProductForm : Form
    {
        public JObject Result;   // el producto como quedó en el servidor; null si se canceló

        private readonly ApiClient _api;
        private long _id;            // 0 = producto nuevo (todavía no creado)
        /// <summary>
        /// _newPhoto and _removePhoto are never both set: choosing a photo clears the removal
        /// request, and "Quitar foto" drops the chosen photo.
        /// </summary>
        private byte[] _newPhoto;    // foto elegida (JPEG), a subir al guardar
        private bool _removePhoto;   // se pidió quitar la foto

        private TextBox txtBarcode, txtName, txtDescription, txtPrice;
        private ComboBox cmbCategory;
        private NumericUpDown numStock, numMinStock;
        private PictureBox pic;

        /// <summary>
        /// A null product means a new product, and only then is barcode used to prefill the field.
        /// categories only fill the combo's list.
        /// </summary>
        public EditProductForm(ApiClient api, JObject product, string barcode, string[] categories)
        {
            _api = api;
            Text = product == null ? "Nuevo producto" : "Editar producto";
            Font = new Font("Segoe UI", 11F);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.ColorBackground;
            ClientSize = new Size(600, 430);

            txtBarcode = new TextBox();
            txtName = new TextBox();
            txtDescription = new TextBox();
            // DropDown style lets the user type a category that is not in the list.
            cmbCategory = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
            cmbCategory.Items.AddRange(categories);
            txtPrice = new TextBox { TextAlign = HorizontalAlignment.Right };
            numMinStock = new NumericUpDown { Minimum = 0, Maximum = 1000000, TextAlign = HorizontalAlignment.Center };
            numStock = new NumericUpDown { Minimum = 0, Maximum = 1000000, TextAlign = HorizontalAlignment.Center };

            // titles and inputs are parallel arrays, and index i sets both the label and the row.
            // Row i sits at y = 20 + 42*i, so row 6 (initial stock) is at y = 272. Labels are 3 px
            // lower so their text lines up with the boxes.
            string[] titles = { "Código de barras:", "Nombre:", "Descripción:", "Categoría:", "Precio:", "Stock mínimo:", "Stock inicial:" };
            Control[] inputs = { txtBarcode, txtName, txtDescription, cmbCategory, txtPrice, numMinStock, numStock };
            for (int i = 0; i < inputs.Length; i++)
            {
                // El stock inicial va solo en productos nuevos; después se mueve con entradas y salidas.
                if (inputs[i] == numStock && product != null) break;
                var lbl = new Label { Text = titles[i] };
                lbl.SetBounds(20, 23 + i * 42, 150, 28);
                // Inputs end at x = 170 + 270 = 440, which is left of the photo column at 460.
                inputs[i].SetBounds(170, 20 + i * 42, inputs[i] is NumericUpDown ? 120 : 270, 30);
                Controls.AddRange(new Control[] { lbl, inputs[i] });
            }

            pic = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            pic.SetBounds(460, 20, 120, 120);
            var btnPhoto = Ui.MakeButton("Elegir foto…", 10F, false);
            btnPhoto.SetBounds(460, 150, 120, 38);
            btnPhoto.Click += delegate { ChoosePhoto(); };
            var btnNoPhoto = Ui.MakeButton("Quitar foto", 10F, false);
            btnNoPhoto.SetBounds(460, 194, 120, 38);
            btnNoPhoto.Click += delegate { _newPhoto = null; _removePhoto = true; pic.Image = null; };

            var btnOk = Ui.MakeButton("Guardar", 11F, true); Ui.StylePrimary(btnOk);
            btnOk.SetBounds(330, 365, 130, 45);
            btnOk.Click += async delegate { await SaveAsync(); };
            var btnCancel = Ui.MakeButton("Cancelar", 11F, false);
            btnCancel.SetBounds(470, 365, 110, 45);
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { pic, btnPhoto, btnNoPhoto, btnOk, btnCancel });
            AcceptButton = btnOk; CancelButton = btnCancel;

            if (product == null)
            {
                txtBarcode.Text = barcode ?? "";
                // With a prefilled barcode the cursor starts in the name field; otherwise it
                // starts in the barcode field.
                Shown += delegate { (txtBarcode.Text.Length > 0 ? txtName : txtBarcode).Focus(); };
            }
            else
            {
                _id = product["id"].Value<long>();
                txtBarcode.Text = product["barcode"].ToString();
                txtName.Text = product["name"].ToString();
                txtDescription.Text = product["description"].ToString();
                cmbCategory.Text = product["category"].ToString();
                // "0.##" drops trailing zeros, so a price of 1250.50 shows as "1250,5" with Ui.Ar.
                txtPrice.Text = product["price"].Value<decimal>().ToString("0.##", Ui.Ar);
                numMinStock.Value = product["min_stock"].Value<int>();
                // Runs without being awaited. The constructor returns before the photo arrives.
                if (product["has_photo"].Value<bool>()) LoadPhotoAsync();
            }
        }

        private async void LoadPhotoAsync()
        {
            // The flags are checked after the await because the user may pick or remove a photo
            // while the download is in flight.
            byte[] bytes = await _api.GetPhoto(_id);
            // Si mientras tanto eligieron otra foto o la quitaron, se deja como está.
            if (bytes != null && _newPhoto == null && !_removePhoto) pic.Image = ImageUtil.FromBytes(bytes);
        }

        private void ChoosePhoto()
        {
            using (var dlg = new OpenFileDialog { Title = "Elegí la foto del producto", Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp;*.gif" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                byte[] jpeg;
                // File read errors surface here as exceptions. A file that reads but does not
                // decode comes back as null and is handled just below.
                try { jpeg = ImageUtil.JpegFromFile(dlg.FileName); }
                catch (Exception ex) { Ui.Error(this, "No se pudo leer el archivo: " + ex.Message); return; }
                if (jpeg == null) { Ui.Error(this, "Ese archivo no es una imagen. Usá una foto JPG o PNG."); return; }
                _newPhoto = jpeg;
                _removePhoto = false;
                pic.Image = ImageUtil.FromBytes(jpeg);
            }
        }

        private async Task SaveAsync()
        {
            decimal price;
            // "$" signs, spaces and dots are stripped, and the comma becomes the decimal point
            // before an invariant parse. For example, "$ 1.250,50" becomes "1250,50", then
            // "1250.50", then 1250.50m.
            if (!decimal.TryParse(txtPrice.Text.Trim().Replace("$", "").Replace(" ", "").Replace(".", "").Replace(",", "."),
                NumberStyles.Number, CultureInfo.InvariantCulture, out price))
            { Ui.Error(this, "Escribí un precio válido (por ejemplo: 25000)."); return; }

            // Every text is trimmed. Stock is added only for a new product.
            var fields = new JObject
            {
                ["barcode"] = txtBarcode.Text.Trim(),
                ["name"] = txtName.Text.Trim(),
                ["description"] = txtDescription.Text.Trim(),
                ["category"] = cmbCategory.Text.Trim(),
                ["price"] = price,
                ["min_stock"] = (int)numMinStock.Value
            };
            try
            {
                JObject result;
                if (_id == 0)
                {
                    fields["stock"] = (int)numStock.Value;
                    result = (JObject)await _api.Create(fields);
                    _id = result["id"].Value<long>();   // si después falla la foto, el reintento ya es una edición
                }
                else result = (JObject)await _api.Update(_id, fields);

                // This runs after create/update because a new product has no id before that.
                if (_newPhoto != null || _removePhoto)
                {
                    if (_newPhoto != null) await _api.UploadPhoto(_id, _newPhoto);
                    else await _api.DeletePhoto(_id);
                    // The flags are cleared as soon as the photo call succeeds, so a retry after a
                    // later failure does not resend it.
                    _newPhoto = null; _removePhoto = false;
                    result = (JObject)await _api.GetProduct(_id);   // para que has_photo quede al día
                }
                // On ApiException the dialog stays open with its state intact, so Guardar can be
                // retried.
                Result = result;
                DialogResult = DialogResult.OK; Close();
            }
            catch (ApiException ex) { Ui.Error(this, ex.Message); }
        }
    }
}
