/*
 * Drives the product dialog and the main window in-process against the fixture's server, reaching
 * private members by reflection. Each UI test installs a WindowsFormsSynchronizationContext so
 * that awaits inside the forms resume on the test thread. They then pump messages with
 * Application.DoEvents until the awaited work finishes. A separate test checks the Code 39 bitmap
 * pixel by pixel.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Npgsql;
using StockClient;
using StockServer;
using Xunit;

namespace StockTests
{
    // La pantalla de alta/edición, manejada por sus controles como lo haría el usuario.
    [Collection("servidor")]
    public class EditProductFormTests
    {
        private readonly ServerFixture _f;

        public EditProductFormTests(ServerFixture f) { _f = f; }

        /// <summary>
        /// Reads a private instance field of the dialog by name, so renaming that field breaks this
        /// helper.
        /// </summary>
        private static T Field<T>(Form form, string name)
        {
            return (T)typeof(EditProductForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Muestra el formulario (no modal), toca los botones y espera a que guarde.
        private static JObject Save(EditProductForm form, params string[] buttons)
        {
            // Show (not ShowDialog) returns at once, so the loop below can click buttons and pump
            // messages. It waits up to 20 s for Result to be set.
            form.Show();
            foreach (string text in buttons.Concat(new[] { "Guardar" }))
                form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
            DateTime end = DateTime.Now.AddSeconds(20);
            while (form.Result == null && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            form.Dispose();
            Assert.NotNull(form.Result);
            return form.Result;
        }

        [Fact]
        public void NewProductWithPhotoThenEditAndRemovePhoto()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            // Foto grande elegida del disco: se sube achicada a 1024 px de lado mayor.
            string file = Path.Combine(_f.Dir, "grande.png");
            // k = 1024 / 1600 = 0.64, so 1600x1200 is expected to come back as 1024x768.
            using (var big = new Bitmap(1600, 1200)) big.Save(file, ImageFormat.Png);

            var form = new EditProductForm(_f.Api, null, "FORM-1", new[] { "Almacén" });
            Field<TextBox>(form, "txtName").Text = "Harina 000";
            // This parses to 1250.50.
            Field<TextBox>(form, "txtPrice").Text = "$ 1.250,50";
            Field<NumericUpDown>(form, "numStock").Value = 4;
            // Sets the pending photo directly, skipping the file dialog in ChoosePhoto.
            typeof(EditProductForm).GetField("_newPhoto", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(form, ImageUtil.JpegFromFile(file));
            JObject created = Save(form);

            Assert.Equal("FORM-1", created["barcode"].ToString());
            Assert.Equal(1250.50m, created["price"].Value<decimal>());
            Assert.Equal(4, created["stock"].Value<int>());
            Assert.True(created["has_photo"].Value<bool>());
            using (Bitmap photo = ImageUtil.FromBytes(_f.Api.GetPhoto(created["id"].Value<long>()).Result))
                Assert.Equal(new Size(1024, 768), photo.Size);

            form = new EditProductForm(_f.Api, created, null, new string[0]);
            Assert.Equal("1250,5", Field<TextBox>(form, "txtPrice").Text);
            Field<TextBox>(form, "txtName").Text = "Harina 0000";
            Field<ComboBox>(form, "cmbCategory").Text = "Almacén";
            // "Quitar foto" before Guardar deletes the photo. Stock stays 4 because an edit does
            // not send it.
            JObject edited = Save(form, "Quitar foto");

            Assert.Equal(created["id"].Value<long>(), edited["id"].Value<long>());
            Assert.Equal("Harina 0000", edited["name"].ToString());
            Assert.Equal("Almacén", edited["category"].ToString());
            Assert.Equal(4, edited["stock"].Value<int>());
            Assert.False(edited["has_photo"].Value<bool>());
        }
    }

    // La ventana principal: el refresco cada 3 s del producto abierto.
    [Collection("servidor")]
    public class MainFormTests
    {
        private readonly ServerFixture _f;

        public MainFormTests(ServerFixture f) { _f = f; }

        private static object Call(MainForm form, string name, params object[] args)
        {
            return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        [Fact]
        public void RefreshKeepsTheProductOpenedWhileItWasFetching()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            JToken first = _f.Api.Create(new JObject { ["barcode"] = "TICK-1", ["name"] = "Fideos", ["price"] = 10 }).Result;
            JToken second = _f.Api.Create(new JObject { ["barcode"] = "TICK-2", ["name"] = "Arroz", ["price"] = 20 }).Result;
            var form = new MainForm(new ClientConfig(), _f.Api);
            form.Show();
            Call(form, "ShowProduct", first);

            // Con la tabla bloqueada el pedido del tick queda esperando; mientras, se abre otro producto.
            var db = new Db(Config.Load(_f.Dir));
            // conn holds the lock inside the transaction, while watch stays free to query
            // pg_stat_activity.
            using (NpgsqlConnection conn = db.Open(), watch = db.Open())
            using (NpgsqlTransaction tx = conn.BeginTransaction())
            {
                // Until the commit, any read of products waits on this lock.
                new NpgsqlCommand("LOCK TABLE products IN ACCESS EXCLUSIVE MODE", conn, tx).ExecuteNonQuery();
                var tick = (Task)Call(form, "RefreshTickAsync");
                // Polls for up to 4 s until a session is waiting on a lock with a query ending in
                // "WHERE id=$1", taken to be the tick's product read.
                var waiting = new NpgsqlCommand("SELECT count(*) FROM pg_stat_activity WHERE wait_event_type = 'Lock' AND query LIKE '%WHERE id=$1'", watch);
                DateTime end = DateTime.Now.AddSeconds(4);
                while ((long)waiting.ExecuteScalar() == 0 && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
                // The second product is opened while the tick's read is still blocked. After the
                // commit, _current must still be the second product, not the one the tick fetched.
                Call(form, "ShowProduct", second);
                tx.Commit();
                while (!tick.IsCompleted) { Application.DoEvents(); Thread.Sleep(20); }
            }
            var current = (JObject)typeof(MainForm).GetField("_current", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            form.Dispose();
            Assert.Equal(second["id"].Value<long>(), current["id"].Value<long>());
        }
    }

    public class Barcode39Tests
    {
        [Fact]
        public void BarsFollowTheCode39Table()
        {
            // Tabla estándar (n = angosto, w = ancho), barra y espacio alternados.
            string star = "nwnnwnwnn", seven = "nnnwnnwnw", a = "wnnnnwnnw", dash = "nwnnnnwnw", b = "nnwnnwnnw";
            string expected = string.Join("n", star, seven, a, dash, b, star);

            using (Bitmap bmp = Barcode39.Generate("7A-b", "Producto"))
            {
                int y = bmp.Height / 2;
                var runs = new StringBuilder();
                int first = -1, last = -1;
                for (int x = 0; x < bmp.Width; x++)
                    if (bmp.GetPixel(x, y).R < 128) { if (first < 0) first = x; last = x; }
                // Widths are run lengths of alternating dark and light pixels between those two
                // pixels.
                var widths = new System.Collections.Generic.List<int> { 1 };
                for (int x = first + 1; x <= last; x++)
                {
                    if ((bmp.GetPixel(x, y).R < 128) == (bmp.GetPixel(x - 1, y).R < 128)) widths[widths.Count - 1]++;
                    else widths.Add(1);
                }
                int narrow = widths.Min();
                // A run at least twice the narrowest width counts as wide.
                foreach (int w in widths) runs.Append(w >= 2 * narrow ? 'w' : 'n');

                Assert.Equal(expected, runs.ToString());
                // Wide bars must be exactly 3 narrow units, with a margin of at least 10 narrow
                // units on each side.
                Assert.Equal(3 * narrow, widths.Max());
                Assert.True(first >= 10 * narrow && bmp.Width - 1 - last >= 10 * narrow);
            }
            // Text containing Ñ or '*' has no Code 39 encoding, so Generate returns null.
            Assert.Null(Barcode39.Generate("PIÑA-1", "Piña"));
            Assert.Null(Barcode39.Generate("A*B", "Asterisco"));
        }
    }
}
