/*
 * Runs the main stock window: a scan box on top, a detail card for one product, and a filterable
 * grid of all products, all driven through the given ApiClient and the server settings kept in
 * ClientConfig. Most user actions call the API, redraw the detail card from the returned product
 * through ShowProduct, then reload the grid with LoadListAsync. A 3-second timer pings the server,
 * rediscovers it when offline and, when allowed, refreshes the open product and the grid so
 * changes from other stations appear. Grid rows and the _listRows JSON array are kept in the same
 * order, so a grid row index is used directly as an index into _listRows. _busy makes the timer
 * skip refreshes during detail operations, and _listLoading drops a list reload that starts while
 * another is in flight.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace StockClient
{
    public class MainForm : Form
    {
        /// <summary>
        /// Server settings; EnsureConnectionAsync and RefreshTickAsync overwrite its host and port
        /// with a discovered server and save it.
        /// </summary>
        private readonly ClientConfig _cfg;
        /// <summary>
        /// Used for every request; SetServer repoints it when discovery finds a server.
        /// </summary>
        private readonly ApiClient _api;

        // Búsqueda
        private TextBox txtScan;
        private TextBox txtListSearch;

        // Producto seleccionado
        private Label lblProductName, lblCategory, lblDescription, lblPrice, lblStock, lblMinStock, lblStatus, lblOffline;
        private Button btnMinus, btnPlus, btnAdjust, btnPrice, btnEdit, btnAddProduct;
        private Button btnListEdit, btnListBarcode, btnListStock, btnListToggle;
        private CheckBox chkListInactive;
        private Panel productPanel, topSection;
        private Panel detailWrapper;    // contenedor del detalle; se oculta cuando no hay nada seleccionado
        private PictureBox photoBox;

        // Lista de todos los productos
        private DataGridView grid;
        private Timer timer;
        /// <summary>
        /// Product currently shown in the detail card, as returned by the API. Set only by
        /// ShowProduct; nothing in this form sets it back to null, so after the first selection the
        /// timer keeps refreshing some product.
        /// </summary>
        private JObject _current;
        /// <summary>
        /// True while a scan, ±1 move, stock adjustment or price change from the detail card is
        /// awaiting the server. While it is set, the timer still pings but skips product and list
        /// refreshes, and MoveAsync ignores clicks.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Last state passed to SetStatus, so the timer only redraws the status bar when the ping
        /// result changes.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Set for the duration of LoadListAsync, so a reload that starts while another is awaiting
        /// the server returns at once instead of rebuilding the grid twice.
        /// </summary>
        private bool _listLoading;
        /// <summary>
        /// JSON rows of the last search, in the same order as the grid rows: grid row i shows
        /// _listRows[i], and every grid handler here relies on that to map an index to a product.
        /// </summary>
        private JArray _listRows = new JArray();

        /// <summary>
        /// The form keeps the config and API it is given; BuildUi creates every control and starts
        /// the timer before the window appears.
        /// </summary>
        public MainForm(ClientConfig cfg, ApiClient api, bool startMinimized = false)
        {
            _cfg = cfg;
            _api = api;
            BuildUi();
            if (startMinimized)
            {
                WindowState = FormWindowState.Minimized;
            }
        }

        // --- Apariencia -------------------------------------------------------

        // Centra el control dentro del contenedor y lo vuelve a centrar al redimensionar.
        private static void CenterHorizontally(Control parent, Control child)
        {
            // Math.Max keeps the child from going negative: an 820-wide box in a 1080-wide parent
            // gets Left 130, while the 920-wide detail card in an 880-wide parent stays at 0 and
            // overflows to the right.
            Action reposition = () => child.Left = Math.Max(0, (parent.ClientSize.Width - child.Width) / 2);
            // The handler stays attached for the life of both controls, so centering follows every
            // later resize with no extra code.
            parent.Resize += (s, e) => reposition();
            reposition();
        }

        private void BuildUi()
        {
            Text = "Gestión de Stock";
            Font = new Font("Segoe UI", 11f);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1080, 720);
            MinimumSize = new Size(880, 820);
            BackColor = Ui.ColorBackground;

            // Red banner docked at the very top. SetStatus shows it only when disconnected with no
            // custom text, so it stays hidden during "Conectando…".
            lblOffline = new Label
            {
                Text = "SIN CONEXIÓN — verificá el Wi-Fi o el cable de red",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Ui.ColorDanger,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 32,
                Visible = false
            };

            // Barra de estado fija abajo: se dibuja antes que el resto para que siempre
            // quede visible, sin importar la altura de la ventana ni el tamaño de los
            // controles de arriba.
            var bottomBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 26,
                BackColor = Color.FromArgb(210, 213, 221)
            };
            // Fills the bottom bar; only SetStatus writes its text and colour.
            lblStatus = new Label
            {
                Font = new Font("Segoe UI", 9f),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Dock = DockStyle.Fill
            };
            bottomBar.Controls.Add(lblStatus);

            // Buscador: bien arriba para que aparezca apenas se abre la app.
            topSection = new Panel
            {
                Dock = DockStyle.Top,
                Height = 90
            };

            // Fixed-width group of label, scan box and add button. CenterHorizontally centres it
            // instead of docking it, so it keeps its 820-pixel width.
            var boxSearch = new Panel { Size = new Size(820, 76), Location = new Point(0, 8) };
            var lblSearch = new Label
            {
                Text = "ESCANEAR CÓDIGO  (o escribirlo y presionar Enter)",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = Ui.ColorMuted,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Size = new Size(820, 24),
                Location = new Point(0, 0)
            };
            // El foco arranca acá para que la lectora de códigos escriba en este campo.
            txtScan = new TextBox
            {
                Font = new Font("Segoe UI", 22f),
                Location = new Point(0, 30),
                Size = new Size(610, 44),
                TextAlign = HorizontalAlignment.Center,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Enter triggers the lookup with the trimmed text; typing alone never queries the
            // server.
            txtScan.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Marking the key as handled keeps the Enter from reaching the single-line box
                    // as a keystroke, which would otherwise produce the system beep.
                    e.SuppressKeyPress = true;
                    await LookupAsync(txtScan.Text.Trim());
                }
            };

            btnAddProduct = Ui.MakeButton("+ Agregar producto", 11f, true);
            Ui.StylePrimary(btnAddProduct, null);
            btnAddProduct.SetBounds(630, 30, 190, 44);
            // Passing null opens an empty product form with no barcode prefilled, unlike the
            // lookup path, which passes the scanned code.
            btnAddProduct.Click += async (s, e) => await CreateNewAsync(null);

            boxSearch.Controls.AddRange(new Control[] { lblSearch, txtScan, btnAddProduct });
            topSection.Controls.Add(boxSearch);
            CenterHorizontally(topSection, boxSearch);

            // Detalle del producto: recién aparece cuando hay un producto seleccionado
            // (doble clic en la lista de abajo o escaneo con éxito).
            detailWrapper = new Panel
            {
                Dock = DockStyle.Top,
                Height = 381
            };
            // The card starts hidden along with its wrapper. ShowProduct makes both visible on the
            // first selection, and nothing hides them again.
            productPanel = new Panel
            {
                Size = new Size(920, 365),
                Location = new Point(0, 8),
                Visible = false
            };
            Ui.MakeCard(productPanel);

            lblProductName = new Label
            {
                Font = new Font("Segoe UI", 21f, FontStyle.Bold),
                ForeColor = Ui.ColorText,
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(24, 20),
                Size = new Size(700, 42)
            };
            lblCategory = new Label
            {
                Font = new Font("Segoe UI", 10.5f),
                ForeColor = Ui.ColorMuted,
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(26, 64),
                Size = new Size(700, 22)
            };
            lblDescription = new Label
            {
                Font = new Font("Segoe UI", 10f, FontStyle.Italic),
                ForeColor = Ui.ColorMuted,
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(26, 88),
                Size = new Size(700, 22)
            };

            // Foto (si el producto tiene una asociada): se calza a la derecha de los datos.
            photoBox = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Size = new Size(110, 110),
                Location = new Point(786, 20),
                Visible = false
            };

            // Precio
            var lblPriceTitle = new Label
            {
                Text = "PRECIO",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = Ui.ColorMuted,
                Location = new Point(26, 124),
                AutoSize = true
            };
            lblPrice = new Label
            {
                Font = new Font("Segoe UI", 38f, FontStyle.Bold),
                ForeColor = Ui.ColorPrice,
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(24, 146),
                Size = new Size(430, 66)
            };

            btnPrice = Ui.MakeButton("Cambiar precio…", 10.5f, false);
            btnPrice.SetBounds(26, 216, 190, 40);
            btnPrice.Click += async (s, e) => await ChangePriceAsync();

            btnEdit = Ui.MakeButton("Editar producto…", 10.5f, false);
            btnEdit.SetBounds(226, 216, 190, 40);
            btnEdit.Click += async (s, e) => await EditAsync();

            // Stock
            var lblStockTitle = new Label
            {
                Text = "STOCK",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = Ui.ColorMuted,
                Location = new Point(480, 124),
                AutoSize = true
            };
            lblStock = new Label
            {
                Font = new Font("Segoe UI", 38f, FontStyle.Bold),
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(478, 146),
                Size = new Size(180, 66)
            };
            lblMinStock = new Label
            {
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Ui.ColorMuted,
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(480, 214),
                Size = new Size(280, 20)
            };
            // The ±1 buttons send one-unit movements straight to the server with no confirmation;
            // MoveAsync turns -1 into a "salida" and +1 into an "entrada".
            btnMinus = Ui.MakeButton("−  1", 18f, true);
            Ui.StylePrimary(btnMinus, Ui.ColorDanger);
            btnMinus.SetBounds(478, 238, 105, 68);
            btnMinus.Click += async (s, e) => await MoveAsync(-1);

            btnPlus = Ui.MakeButton("+  1", 18f, true);
            Ui.StylePrimary(btnPlus, Ui.ColorSuccess);
            btnPlus.SetBounds(596, 238, 105, 68);
            btnPlus.Click += async (s, e) => await MoveAsync(1);

            btnAdjust = Ui.MakeButton("Ajustar stock…", 10.5f, false);
            btnAdjust.SetBounds(478, 318, 223, 40);
            btnAdjust.Click += async (s, e) => await AdjustAsync();

            productPanel.Controls.AddRange(new Control[]
            {
                lblProductName, lblCategory, lblDescription, photoBox,
                lblPriceTitle, lblPrice, btnPrice, btnEdit,
                lblStockTitle, lblStock, lblMinStock,
                btnMinus, btnPlus, btnAdjust
            });
            detailWrapper.Controls.Add(productPanel);
            CenterHorizontally(detailWrapper, productPanel);
            // Hidden until ShowProduct runs, so at startup the list takes the space the detail
            // would use.
            detailWrapper.Visible = false;

            // Panel central: lo que sobra del buscador y el detalle, con el listado
            // filtrable de todos los productos. Los botones de abajo actúan sobre la
            // fila seleccionada.
            var listArea = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 4, 24, 12)
            };
            var listHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56
            };
            var lblGridTitle = new Label
            {
                Text = "Todos los productos",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Ui.ColorText,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft
            };
            lblGridTitle.SetBounds(0, 6, 260, 30);

            txtListSearch = new TextBox
            {
                Font = new Font("Segoe UI", 11f),
                BorderStyle = BorderStyle.FixedSingle
            };
            // Placed from the title's right edge (0 + 260 + 20 = 280). The hint label and the
            // checkbox are placed from this box in turn, so moving the title shifts the whole
            // header.
            txtListSearch.SetBounds(lblGridTitle.Right + 20, 6, 280, 30);
            // Enter runs a non-silent reload, so search errors show a dialog. The timer does not
            // reload while this box has focus, so a half-typed filter only applies on Enter or on
            // a later tick after focus leaves.
            txtListSearch.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    await LoadListAsync();
                }
            };

            var lblListSearchHint = new Label
            {
                Text = "buscar por nombre, código o categoría",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Ui.ColorMuted,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft
            };
            lblListSearchHint.SetBounds(txtListSearch.Left, 38, 280, 18);

            chkListInactive = new CheckBox
            {
                Text = "Mostrar desactivados",
                AutoSize = true,
                ForeColor = Ui.ColorText
            };
            chkListInactive.Location = new Point(txtListSearch.Right + 24, 12);
            // Toggling the checkbox reloads the list at once, passing its state as the second
            // Search argument.
            chkListInactive.CheckedChanged += async (s, e) => await LoadListAsync();

            listHeader.Controls.AddRange(new Control[] { lblGridTitle, txtListSearch, lblListSearchHint, chkListInactive });

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                GridColor = Ui.ColorBorder,
                Font = new Font("Segoe UI", 10.5f),
                RowTemplate = { Height = 32 },
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 36,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(232, 234, 239);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Ui.ColorMuted;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(196, 213, 245);
            grid.DefaultCellStyle.SelectionForeColor = Ui.ColorText;
            grid.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(236, 238, 242);

            // Solo la columna de precio es editable: se entra en edición con doble clic
            // sobre su propia celda, como avisa el texto de ayuda de abajo.
            grid.Columns.Add(NewCol("name", "Nombre", 28));
            // Column names match the JSON keys and are what GridFormatting, GridDoubleClickAsync
            // and GridPriceEditedAsync test. FillWeight splits the width proportionally: out of
            // 28+15+14+16+8+8+8 = 97, the name column gets about 29%.
            grid.Columns.Add(NewCol("barcode", "Código", 15));
            grid.Columns.Add(NewCol("category", "Categoría", 14));
            grid.Columns.Add(NewCol("price", "Precio (doble clic)", 16));
            grid.Columns.Add(NewCol("stock", "Stock", 8));
            grid.Columns.Add(NewCol("min_stock", "Mínimo", 8));
            grid.Columns.Add(NewCol("active", "Activo", 8));
            // The grid fires these async handlers without waiting for them to finish.
            grid.CellDoubleClick += async (s, e) => await GridDoubleClickAsync(e);
            grid.CellEndEdit += async (s, e) => await GridPriceEditedAsync(e);
            grid.CellFormatting += GridFormatting;
            // The list buttons are enabled only when the current row maps into _listRows. The
            // toggle reads "Reactivar" for an inactive product and "Desactivar" otherwise,
            // including when nothing is selected.
            grid.SelectionChanged += (s, e) =>
            {
                var sel = SelectedListProduct();
                btnListEdit.Enabled = btnListBarcode.Enabled = btnListStock.Enabled = btnListToggle.Enabled = sel != null;
                btnListToggle.Text = sel != null && !sel["active"].Value<bool>() ? "Reactivar" : "Desactivar";
            };

            var listActions = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 68
            };
            var lblListHint = new Label
            {
                Text = "Doble clic en el nombre para verlo arriba. Doble clic en el precio para cambiarlo acá mismo.",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Ui.ColorMuted,
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(0, 2),
                Size = new Size(600, 18)
            };
            // El ancho inicial del panel todavía no refleja el layout real: se estira
            // solo cuando la ventana ya midió el ancho de verdad.
            listActions.Resize += (s, e) =>
                lblListHint.Width = Math.Max(150, listActions.ClientSize.Width - 4);

            // Each list button is anchored bottom-left so it keeps its place in the 68-pixel
            // action strip as it resizes.
            btnListEdit = Ui.MakeButton("Editar…", 10f, false);
            btnListEdit.SetBounds(0, 26, 100, 38);
            btnListEdit.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnListEdit.Click += async (s, e) => await EditListSelectedAsync();

            btnListBarcode = Ui.MakeButton("Código de barras…", 10f, false);
            btnListBarcode.SetBounds(110, 26, 165, 38);
            btnListBarcode.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Uses the selected row's barcode and name; the click does nothing when no row maps to
            // a product.
            btnListBarcode.Click += (s, e) =>
            {
                var sel = SelectedListProduct();
                if (sel != null)
                {
                    BarcodeForm.ShowFor(this, sel["barcode"].ToString(), sel["name"].ToString());
                }
            };

            btnListStock = Ui.MakeButton("Ajustar stock…", 10f, false);
            btnListStock.SetBounds(285, 26, 150, 38);
            btnListStock.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnListStock.Click += async (s, e) => await AdjustListSelectedAsync();

            btnListToggle = Ui.MakeButton("Desactivar", 10f, false);
            btnListToggle.SetBounds(445, 26, 110, 38);
            btnListToggle.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnListToggle.Click += async (s, e) => await ToggleListSelectedAsync();

            listActions.Controls.AddRange(new Control[] { lblListHint, btnListEdit, btnListBarcode, btnListStock, btnListToggle });
            listArea.Controls.Add(grid);
            listArea.Controls.Add(listActions);
            listArea.Controls.Add(listHeader);
            // Starts disabled because the grid is empty until the first load; after that,
            // SelectionChanged keeps the state in step.
            SetListButtonsEnabled(false);

            // WinForms muestra los Dock=Top en orden inverso al de agregado adentro del
            // mismo contenedor: la ÚLTIMA que se agrega queda pegada arriba de todo.
            // Orden de agregado -> de arriba hacia abajo: buscador, detalle, listado.
            Controls.Add(listArea);
            Controls.Add(detailWrapper);
            Controls.Add(topSection);
            // Added after the Fill panel, so the bar is laid out first and the list only gets the
            // height left between it and the top sections.
            Controls.Add(bottomBar);
            // Added last, so when shown it docks above everything else, even the search section.
            Controls.Add(lblOffline);

            // Ticks every 3 seconds. A tick can fire while an earlier async tick is still
            // awaiting, so overlap is held back by _busy and _listLoading, not by the timer.
            timer = new Timer { Interval = 3000 };
            timer.Tick += async (s, e) => await RefreshTickAsync();
            timer.Start();
            // The connection and the first list load wait for Shown, so the window appears first.
            // The list load is silent and does nothing if no server was set by then.
            Shown += async (s, e) =>
            {
                txtScan.Focus();
                await EnsureConnectionAsync();
                await LoadListAsync(silent: true);
            };
        }

        /// <summary>
        /// Every column is read-only except price, and none is sortable, so grid order always stays
        /// equal to _listRows order.
        /// </summary>
        private static DataGridViewTextBoxColumn NewCol(string name, string header, int weight) =>
            new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = header, FillWeight = weight,
                ReadOnly = name != "price",
                SortMode = DataGridViewColumnSortMode.NotSortable
            };

        private void SetListButtonsEnabled(bool on)
        {
            btnListEdit.Enabled = btnListBarcode.Enabled = btnListStock.Enabled = btnListToggle.Enabled = on;
        }

        /// <summary>
        /// Maps the grid's current row to its JSON product. Returns null when there is no current
        /// row or the index falls outside _listRows, which can happen between replacing _listRows
        /// and rebuilding the rows in LoadListAsync.
        /// </summary>
        private JObject SelectedListProduct()
        {
            if (grid.CurrentRow == null)
            {
                return null;
            }
            var i = grid.CurrentRow.Index;
            if (i < 0 || i >= _listRows.Count)
            {
                return null;
            }
            return (JObject)_listRows[i];
        }

        // Categorías ya usadas en la lista, sin repetir y ordenadas.
        private string[] KnownCategories() =>
            _listRows.Select(p => (string)p["category"])
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToArray();

        // --- Conexión (discovery + heartbeat) ---------------------------------

        private async Task EnsureConnectionAsync()
        {
            // Shows "Conectando…" with the banner hidden. This also sets _connected to false, so
            // the first successful tick afterwards redraws the status.
            SetStatus(false, "Conectando…");
            // The configured server is tried first; discovery runs only when there is none or it
            // does not answer the ping.
            if (_api.HasServer && await _api.Ping())
            {
                SetStatus(true);
                return;
            }
            // Discovery yields a host and port pair, or null when none is obtained.
            var found = await ServerHost.FindOrBecomeServerAsync(_cfg.DiscoveryAddress, _cfg.DiscoveryPort, _cfg.ServerPort);
            if (found != null)
            {
                // The new address is kept in the client even if the ping below fails, but it is
                // saved to the config only after a successful ping.
                _api.SetServer(found.Item1, found.Item2);
                if (await _api.Ping())
                {
                    _cfg.ServerHost = found.Item1;
                    _cfg.ServerPort = found.Item2;
                    _cfg.Save();
                    SetStatus(true);
                    return;
                }
            }
            // Reached both when discovery returns null and when the found server does not answer.
            SetStatus(false);
        }

        /// <summary>
        /// Custom text wins and hides the offline banner; otherwise it shows a green "Conectado",
        /// or a red "Sin conexión" plus the banner. For example, SetStatus(false) shows the banner,
        /// while SetStatus(false, "Conectando…") does not.
        /// </summary>
        private void SetStatus(bool connected, string custom = null)
        {
            _connected = connected;
            lblOffline.Visible = !connected && custom == null;
            if (custom != null)
            {
                lblStatus.Text = custom;
                lblStatus.ForeColor = Ui.ColorMuted;
            }
            else if (connected)
            {
                lblStatus.Text = "● Conectado";
                lblStatus.ForeColor = Ui.ColorOk;
            }
            else
            {
                lblStatus.Text = "● Sin conexión";
                lblStatus.ForeColor = Ui.ColorBad;
            }
        }

        private async Task RefreshTickAsync()
        {
            // Skips all work, including the ping, while the form is not visible.
            if (!Visible)
            {
                return;
            }

            // One ping per tick. The result is compared with _connected so the status bar only
            // changes on transitions.
            var online = _api.HasServer && await _api.Ping();
            if (online != _connected)
            {
                SetStatus(online);
            }
            if (!online)
            {
                // Si el server se reinició con otra IP, lo vuelvo a buscar solo.
                var found = await ServerHost.FindOrBecomeServerAsync(_cfg.DiscoveryAddress, _cfg.DiscoveryPort, _cfg.ServerPort);
                if (found != null)
                {
                    // Unlike EnsureConnectionAsync, the address is saved without a ping; the next
                    // tick's ping decides whether the status turns green.
                    _api.SetServer(found.Item1, found.Item2);
                    _cfg.ServerHost = found.Item1;
                    _cfg.ServerPort = found.Item2;
                    _cfg.Save();
                }
                // Even when a server was found, this tick stops here; product and list refreshes
                // wait for the next tick.
                return;
            }

            // A tick that starts during a detail operation neither redraws the card nor reloads
            // the list.
            if (_busy)
            {
                return;
            }

            // Si hay un producto abierto, refrescamos el número de stock solito
            // (lo que se haya movido desde otra compu).
            if (_current != null)
            {
                try
                {
                    // The id is captured before the await because _current may be replaced while
                    // the request runs.
                    var id = _current["id"].Value<long>();
                    var fresh = await _api.GetProduct(id);
                    // Si entretanto abrieron otro producto, este dato ya no aplica.
                    if (_current != null && _current["id"].Value<long>() == id)
                    {
                        // ShowProduct also resets and re-requests the photo, so the photo of the
                        // open product is fetched again on each refresh.
                        ShowProduct((JObject)fresh);
                    }
                }
                catch
                {
                    // silencio: lo vuelve a intentar el próximo tick.
                }
            }

            // Y la lista de abajo también, para enterarse al toque de un producto nuevo
            // y de un precio/stock cambiado en cualquier estación. No pisa una celda de
            // precio en modo edición ni un buscador a medio escribir.
            if (!grid.IsCurrentCellInEditMode && !txtListSearch.Focused)
            {
                await LoadListAsync(silent: true);
            }
        }

        // --- Lista de todos los productos -------------------------------------

        private async Task LoadListAsync(bool silent = false)
        {
            // Does nothing before a server is known. A call that arrives while another load is
            // running is dropped, not queued, so its filter only applies on a later reload.
            if (_listLoading || !_api.HasServer)
            {
                return;
            }
            _listLoading = true;
            try
            {
                // Selection and scroll position are captured first because clearing the rows loses
                // both.
                var selectedId = SelectedListProduct()?["id"]?.Value<long>();
                var scroll = grid.Rows.Count > 0 ? grid.FirstDisplayedScrollingRowIndex : 0;

                var json = await _api.Search(txtListSearch.Text.Trim(), chkListInactive.Checked);
                // _listRows is replaced before the grid is rebuilt, so the two can briefly differ
                // in count; the index guards in SelectedListProduct and GridFormatting cover that
                // window.
                _listRows = (JArray)json;

                grid.Rows.Clear();
                // Rows are added in array order so grid index i keeps matching _listRows[i];
                // active shows as "Sí" or "NO".
                foreach (JObject p in _listRows)
                {
                    grid.Rows.Add(
                        p["name"].ToString(),
                        p["barcode"].ToString(),
                        p["category"].ToString(),
                        Ui.Money(p["price"].Value<decimal>()),
                        p["stock"].ToString(),
                        p["min_stock"].ToString(),
                        p["active"].Value<bool>() ? "Sí" : "NO");
                }

                // Reubica la posición y la selección si el producto sigue en la lista.
                if (selectedId.HasValue)
                {
                    // Matches by id rather than by index, so the selection follows the product
                    // even if new rows shift its position. If the product is gone, the selection
                    // is not restored.
                    for (var i = 0; i < _listRows.Count; i++)
                    {
                        if (_listRows[i]["id"].Value<long>() == selectedId.Value)
                        {
                            grid.Rows[i].Selected = true;
                            grid.CurrentCell = grid.Rows[i].Cells[0];
                            break;
                        }
                    }
                }
                // Scroll row 0 needs no restore, and an index past the new row count is skipped,
                // e.g. scroll 40 with only 12 rows left.
                if (scroll > 0 && scroll < grid.Rows.Count)
                {
                    try
                    {
                        // Setting the first displayed row can throw when the grid cannot show it;
                        // the error is ignored and the grid keeps its current position.
                        grid.FirstDisplayedScrollingRowIndex = scroll;
                    }
                    catch
                    {
                    }
                }
            }
            catch (ApiException ex)
            {
                // Timer and startup loads pass silent, so a dropped connection does not stack an
                // error dialog every 3 seconds; user-triggered reloads report the error.
                if (!silent)
                {
                    Ui.Error(this, ex.Message);
                }
            }
            finally
            {
                // Reset in finally so an error never leaves reloads locked out.
                _listLoading = false;
            }
        }

        /// <summary>
        /// Styles come from the JSON row, not the cell text. Stock is bold and red when at or below
        /// its minimum and green otherwise: stock 3 with minimum 3 is red and 4 is green, while a
        /// minimum of 0 makes only stock 0 or less red.
        /// </summary>
        private void GridFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _listRows.Count)
            {
                return;
            }
            var p = (JObject)_listRows[e.RowIndex];

            if (grid.Columns[e.ColumnIndex].Name == "stock")
            {
                var stock = p["stock"].Value<int>();
                var min = p["min_stock"].Value<int>();
                e.CellStyle.ForeColor = stock <= min ? Ui.ColorBad : Ui.ColorOk;
                e.CellStyle.Font = new Font(grid.Font, FontStyle.Bold);
            }
            // Runs after the stock rule, so every cell of an inactive product's row, stock
            // included, is grey.
            if (!p["active"].Value<bool>())
            {
                e.CellStyle.ForeColor = Ui.ColorMuted;
            }
        }

        private async Task GridDoubleClickAsync(DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _listRows.Count)
            {
                return;
            }
            // Only the price column is editable, so BeginEdit(true) opens its editor with the text
            // selected. Any other column opens the product in the detail card using the list's
            // copy of the JSON.
            if (grid.Columns[e.ColumnIndex].Name == "price")
            {
                grid.BeginEdit(true);
            }
            else
            {
                ShowProduct((JObject)_listRows[e.RowIndex]);
            }
            // No asynchronous work happens here; awaiting a completed task returns immediately.
            await Task.CompletedTask;
        }

        private async Task GridPriceEditedAsync(DataGridViewCellEventArgs e)
        {
            // CellEndEdit is raised for whatever cell leaves edit mode; the guard limits the
            // handler to the price column and to rows that map into _listRows.
            if (e.RowIndex < 0 || e.RowIndex >= _listRows.Count || grid.Columns[e.ColumnIndex].Name != "price")
            {
                return;
            }
            var p = (JObject)_listRows[e.RowIndex];
            var input = (grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value ?? "").ToString().Trim();
            // Normalises a format with dot thousands separators and a decimal comma: "$", spaces
            // and dots are removed and the comma becomes the decimal point. So "$ 1.234,50"
            // becomes "1234.50", which parses to 1234.50 with the invariant culture.
            input = input.Replace("$", "").Replace(" ", "").Replace(".", "").Replace(",", ".");

            // Unparsable or negative input shows an error and restores the cell from the unchanged
            // JSON, so the grid does not keep a value the server never received.
            if (!decimal.TryParse(input, NumberStyles.Number, CultureInfo.InvariantCulture, out var newPrice) || newPrice < 0)
            {
                Ui.Error(this, "Precio inválido.");
                grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = Ui.Money(p["price"].Value<decimal>());
                return;
            }

            try
            {
                // The server's reply replaces the JSON row, so formatting and later actions use
                // the saved price; the grid is not reloaded.
                var updated = (JObject)await _api.SetPrice(p["id"].Value<long>(), newPrice);
                _listRows[e.RowIndex] = updated;
                grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = Ui.Money(updated["price"].Value<decimal>());
                // The detail card is redrawn only if it shows the same product.
                if (_current != null && _current["id"].Value<long>() == updated["id"].Value<long>())
                {
                    ShowProduct(updated);
                }
            }
            catch (ApiException ex)
            {
                Ui.Error(this, ex.Message);
                // On an API error the cell goes back to the last known price from _listRows.
                grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = Ui.Money(p["price"].Value<decimal>());
            }
        }

        // Edición completa desde la fila seleccionada, sin pasar por el buscador, con la
        // misma pantalla que usa el detalle.
        private async Task EditListSelectedAsync()
        {
            var p = SelectedListProduct();
            if (p == null)
            {
                return;
            }
            // The edit form gets the API, the product, no barcode and the current category list.
            // The form counts as saved when it leaves a non-null Result, which holds the saved
            // product.
            using (var form = new EditProductForm(_api, p, null, KnownCategories()))
            {
                form.ShowDialog(this);
                if (form.Result != null)
                {
                    // A saved edit always opens the product in the detail card, even if a
                    // different one was showing.
                    ShowProduct(form.Result);
                    await LoadListAsync();
                }
            }
        }

        private async Task AdjustListSelectedAsync()
        {
            var p = SelectedListProduct();
            if (p == null)
            {
                return;
            }
            using (var form = new AdjustStockForm(p))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    JToken result;
                    // SetExact sends the quantity as the new stock. Otherwise the quantity becomes
                    // a signed movement: an exit of 5 is sent as -5 with type "salida" and the
                    // form's note.
                    if (form.SetExact)
                    {
                        result = await _api.SetStock(p["id"].Value<long>(), form.Quantity, form.Note);
                    }
                    else
                    {
                        result = await _api.MoveStock(p["id"].Value<long>(), form.IsEntry ? form.Quantity : -form.Quantity,
                            form.IsEntry ? "entrada" : "salida", form.Note);
                    }
                    // Unlike AdjustAsync, the detail card is redrawn only if it already shows this
                    // product.
                    if (_current != null && _current["id"].Value<long>() == p["id"].Value<long>())
                    {
                        ShowProduct((JObject)result);
                    }
                    await LoadListAsync();
                }
                catch (ApiException ex)
                {
                    Ui.Error(this, ex.Message);
                }
            }
        }

        private async Task ToggleListSelectedAsync()
        {
            var p = SelectedListProduct();
            if (p == null)
            {
                return;
            }
            // The requested state is the opposite of the row's current flag, matching the label
            // SelectionChanged put on the button.
            var activating = !p["active"].Value<bool>();
            var message = activating
                ? "¿Reactivar \"" + p["name"] + "\"?"
                : "¿Desactivar \"" + p["name"] + "\"?\n\nNo se borra: deja de aparecer en las búsquedas y se puede reactivar cuando quieras.";
            if (!Ui.Confirm(this, message))
            {
                return;
            }
            try
            {
                // The reply is not used; the reload brings the new state into the grid, while an
                // open detail card for this product keeps its old state until the next timer
                // refresh.
                await _api.SetActive(p["id"].Value<long>(), activating);
                await LoadListAsync();
            }
            catch (ApiException ex)
            {
                Ui.Error(this, ex.Message);
            }
        }

        // --- Buscar / crear ---------------------------------------------------

        private async Task LookupAsync(string code)
        {
            // Empty input does nothing; the caller has already trimmed it.
            if (code.Length == 0)
            {
                return;
            }
            // Timer ticks skip their refreshes while this is set, including while the create
            // confirmation is open.
            _busy = true;
            try
            {
                var json = await _api.GetByBarcode(code);
                ShowProduct((JObject)json);
                // Selecting the text lets the next scan replace the previous code.
                txtScan.SelectAll();
            }
            catch (ApiException ex) when (ex.Status == 404)
            {
                // Only a 404 offers to create a product with the scanned code; the filter on this
                // catch sends every other API error to the generic handler below.
                if (Ui.Confirm(this, "No existe ningún producto con el código:\n\n" + code + "\n\n¿Querés crearlo ahora?"))
                {
                    await CreateNewAsync(code);
                }
                else
                {
                    txtScan.SelectAll();
                }
            }
            catch (ApiException ex)
            {
                Ui.Error(this, ex.Message);
            }
            finally
            {
                _busy = false;
                // Focus returns to the scan box whatever the outcome, ready for the next scan.
                txtScan.Focus();
            }
        }

        /// <summary>
        /// Redraws the detail card from a product JSON and makes it the current product. The timer
        /// and the list actions also call it, so it must accept any product object that has the
        /// fields read here.
        /// </summary>
        private void ShowProduct(JObject p)
        {
            _current = p;
            detailWrapper.Visible = true;
            productPanel.Visible = true;
            lblProductName.Text = p["name"].ToString();
            var cat = p["category"].ToString();
            var active = p["active"].Value<bool>();
            var updated = p["updated_at"] != null ? p["updated_at"].ToString() : "";
            // Builds a single line. For example, barcode 123, category "Bebidas", no updated_at
            // and active gives "Código: 123     Categoría: Bebidas". An inactive product gets
            // "[PRODUCTO DESACTIVADO]" appended, and the line turns red.
            lblCategory.Text = "Código: " + p["barcode"]
                + (cat.Length > 0 ? "     Categoría: " + cat : "")
                + (updated.Length > 0 ? "     Actualizado: " + updated : "")
                + (active ? "" : "     [PRODUCTO DESACTIVADO]");
            lblCategory.ForeColor = active ? Ui.ColorMuted : Ui.ColorBad;

            var desc = p["description"] != null ? p["description"].ToString() : "";
            lblDescription.Text = desc;

            lblPrice.Text = Ui.Money(p["price"].Value<decimal>());

            var stock = p["stock"].Value<int>();
            var min = p["min_stock"].Value<int>();
            lblStock.Text = stock.ToString();
            lblStock.ForeColor = stock <= min ? Ui.ColorBad : Ui.ColorOk;
            // With a minimum of 0 the hint is empty. Stock 2 with minimum 5 shows the low-stock
            // warning, while stock 8 with minimum 5 shows just "mínimo: 5". The number itself is
            // red whenever stock ≤ minimum, so stock 0 with minimum 0 is red with no hint.
            lblMinStock.Text = min > 0
                ? (stock <= min ? "¡Queda poco! (mínimo: " + min + ")" : "mínimo: " + min)
                : "";

            // The previous product's photo is cleared first, so it never stays under a new product
            // while the new one loads.
            photoBox.Image = null;
            photoBox.Visible = false;
            if (p["has_photo"] != null && p["has_photo"].Value<bool>())
            {
                // Started without awaiting, so the card shows immediately and the photo appears
                // when it arrives.
                LoadPhotoAsync(p["id"].Value<long>());
            }
        }

        /// <summary>
        /// Declared async void so ShowProduct can fire it and move on. Any error from the request,
        /// or a null reply, just leaves the photo hidden.
        /// </summary>
        private async void LoadPhotoAsync(long productId)
        {
            byte[] bytes;
            try
            {
                bytes = await _api.GetPhoto(productId);
            }
            catch
            {
                return;
            }
            if (bytes == null)
            {
                return;
            }
            // Si entretanto cambió el producto seleccionado, la foto ya no aplica.
            if (_current == null || _current["id"].Value<long>() != productId)
            {
                return;
            }

            photoBox.Image = ImageUtil.FromBytes(bytes);
            photoBox.Visible = true;
        }

        private async Task MoveAsync(int delta)
        {
            // The _busy check drops a click made while a previous move is still awaiting the
            // server.
            if (_current == null || _busy)
            {
                return;
            }
            _busy = true;
            try
            {
                // A negative delta is recorded as "salida" and a positive one as "entrada", with
                // an empty note; the server's reply redraws the card.
                var json = await _api.MoveStock(_current["id"].Value<long>(), delta, delta < 0 ? "salida" : "entrada", "");
                ShowProduct((JObject)json);
                await LoadListAsync();
            }
            catch (ApiException ex)
            {
                Ui.Error(this, ex.Message);
            }
            finally
            {
                _busy = false;
                txtScan.Focus();
            }
        }

        private async Task AdjustAsync()
        {
            if (_current == null)
            {
                return;
            }
            // The dialog is shown before _busy is set, so timer ticks keep refreshing the card
            // while it is open.
            using (var form = new AdjustStockForm(_current))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                _busy = true;
                try
                {
                    JToken result;
                    if (form.SetExact)
                    {
                        result = await _api.SetStock(_current["id"].Value<long>(), form.Quantity, form.Note);
                    }
                    else
                    {
                        result = await _api.MoveStock(_current["id"].Value<long>(), form.IsEntry ? form.Quantity : -form.Quantity,
                            form.IsEntry ? "entrada" : "salida", form.Note);
                    }
                    ShowProduct((JObject)result);
                    await LoadListAsync();
                }
                catch (ApiException ex)
                {
                    Ui.Error(this, ex.Message);
                }
                finally
                {
                    _busy = false;
                    txtScan.Focus();
                }
            }
        }

        private async Task ChangePriceAsync()
        {
            if (_current == null)
            {
                return;
            }
            // PriceForm is seeded with the name and current price; only an OK result sends the new
            // price.
            using (var form = new PriceForm(_current["name"].ToString(), _current["price"].Value<decimal>()))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                _busy = true;
                try
                {
                    var json = await _api.SetPrice(_current["id"].Value<long>(), form.NewPrice);
                    ShowProduct((JObject)json);
                    await LoadListAsync();
                }
                catch (ApiException ex)
                {
                    Ui.Error(this, ex.Message);
                }
                finally
                {
                    _busy = false;
                    txtScan.Focus();
                }
            }
        }

        private async Task EditAsync()
        {
            if (_current == null)
            {
                return;
            }
            // Same edit form as the list's Editar button, but seeded from the detail card's
            // product.
            using (var form = new EditProductForm(_api, _current, null, KnownCategories()))
            {
                form.ShowDialog(this);
                if (form.Result != null)
                {
                    ShowProduct(form.Result);
                    await LoadListAsync();
                }
            }
            txtScan.Focus();
        }

        /// <summary>
        /// barcode is null from the add button and is the unmatched code from LookupAsync, which
        /// prefills the new product. When called from LookupAsync, _busy stays set for the whole
        /// dialog.
        /// </summary>
        private async Task CreateNewAsync(string barcode)
        {
            using (var form = new EditProductForm(_api, null, barcode, KnownCategories()))
            {
                form.ShowDialog(this);
                if (form.Result != null)
                {
                    ShowProduct(form.Result);
                    await LoadListAsync();
                    // After a successful create the scan box is emptied for the next scan.
                    txtScan.Clear();
                }
            }
            txtScan.Focus();
        }
    }
}
