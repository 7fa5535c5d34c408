/*
 * Serves a small HTTP JSON API, over HttpListener, that lets several machines read and change one
 * product catalog and its stock kept in PostgreSQL. Start binds the port and starts a background
 * loop that accepts requests and hands each one to the thread pool. Handle normalizes the method
 * and path, Route matches them against fixed paths and regexes and calls a single data method, and
 * the result goes back as JSON or raw bytes. ApiError, a PostgreSQL unique-key violation and any
 * other exception each become a JSON error body. Every data method opens its own connection from
 * Db, and stock changes share a transaction with the stock_movements row that records them.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace StockServer
{
    /// <summary>
    /// API REST interna del servidor. Cada PC que usa Stock
    /// consulta y modifica el stock centralizado a través de estos endpoints.
    ///
    /// Endpoints:
    ///   GET    /api/ping
    ///   GET    /api/products?all=1&amp;low=1&amp;search=texto
    ///   GET    /api/products/{id}
    ///   GET    /api/products/barcode/{codigo}
    ///   POST   /api/products                 {barcode,name,description?,category?,price,stock?,min_stock?}
    ///   PUT    /api/products/{id}            campos opcionales (barcode,name,description,category,price,min_stock,active)
    ///   POST   /api/products/{id}/price      {price}
    ///   POST   /api/products/{id}/stock      {delta, tipo, note?}  o  {set, tipo, note?}
    ///   POST   /api/products/{id}/active     {active}
    ///   GET    /api/products/{id}/movements?limit=50
    ///   GET    /api/products/{id}/photo      devuelve la imagen (image/jpeg)
    ///   POST   /api/products/{id}/photo      body = JPEG crudo
    ///   DELETE /api/products/{id}/photo
    ///   POST   /api/backup                   backup manual
    /// </summary>
    public class Api
    {
        private readonly Config _cfg;
        private readonly Db _db;
        private readonly BackupManager _backup;
        /// <summary>
        /// Replaced by a second instance in Start's fallback branch, so Stop always stops whichever
        /// listener is current.
        /// </summary>
        private HttpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Written by Stop on the caller's thread and read by the api thread; volatile so the loop
        /// sees the change without other synchronization.
        /// </summary>
        private volatile bool _stopping;

        public Api(Config cfg, Db db, BackupManager backup)
        {
            _cfg = cfg;
            _db = db;
            _backup = backup;
        }

        /// <summary>
        /// Must run once before Stop. If the localhost fallback below also fails to start, that
        /// exception leaves Start and no thread is created.
        /// </summary>
        public void Start()
        {
            _listener = new HttpListener();
            string prefix = "http://+:" + _cfg.ApiPort + "/";
            try
            {
                _listener.Prefixes.Add(prefix);
                _listener.Start();
            }
            catch (HttpListenerException)
            {
                // Falta la reserva de URL de HTTP.SYS. Se intenta acceso solo local
                // para no quedar sin servicio.
                Log.Warn("No hay permisos para escuchar en la red (puerto " + _cfg.ApiPort +
                         "). Ejecutar una vez como administrador: " +
                         "netsh http add urlacl url=http://+:" + _cfg.ApiPort + "/ user=Todos");
                // A fresh listener is built for the localhost-only prefix instead of retrying the
                // one whose wildcard prefix was refused.
                _listener = new HttpListener();
                _listener.Prefixes.Add("http://localhost:" + _cfg.ApiPort + "/");
                _listener.Start();
                Log.Warn("API escuchando SOLO en esta computadora (localhost). " +
                         "Las otras PCs no podran conectarse.");
            }
            Log.Info("API escuchando en el puerto " + _cfg.ApiPort + ".");
            // A background thread does not keep the process alive on its own; Loop runs here until
            // Stop is called.
            _thread = new Thread(Loop) { IsBackground = true, Name = "api" };
            _thread.Start();
        }

        /// <summary>
        /// The flag is set before the listener stops, so the exception that a blocked GetContext
        /// then raises is read as shutdown. Errors from Stop are swallowed, including the case
        /// where Start never created a listener.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            try { _listener.Stop(); } catch { }
        }

        /// <summary>
        /// GetContext blocks until a request arrives. An error outside shutdown is skipped and the
        /// loop waits again. Each context is handed to the thread pool so a slow database call
        /// never delays accepting the next connection.
        /// </summary>
        private void Loop()
        {
            while (!_stopping)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { if (_stopping) break; continue; }
                // ctx is declared inside the loop body, so each queued lambda captures its own
                // request rather than a shared variable.
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        /// <summary>
        /// The route patterns are anchored at both ends, so extra segments never match. The numeric
        /// group is parsed with long.Parse in Route.
        /// </summary>
        private static readonly Regex RxId = new Regex(@"^/api/products/(\d+)$");
        private static readonly Regex RxPrice = new Regex(@"^/api/products/(\d+)/price$");
        private static readonly Regex RxStock = new Regex(@"^/api/products/(\d+)/stock$");
        private static readonly Regex RxActive = new Regex(@"^/api/products/(\d+)/active$");
        private static readonly Regex RxMoves = new Regex(@"^/api/products/(\d+)/movements$");
        private static readonly Regex RxPhoto = new Regex(@"^/api/products/(\d+)/photo$");
        /// <summary>
        /// The (.+) group also accepts slashes and percent-escapes; Route unescapes and trims the
        /// captured text before the lookup.
        /// </summary>
        private static readonly Regex RxBarcode = new Regex(@"^/api/products/barcode/(.+)$");

        /// <summary>
        /// The trailing slash is trimmed, so "/api/products/" routes the same as "/api/products". A
        /// RouteResult with RawBytes is sent as binary, and any other result as JSON.
        /// </summary>
        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                string method = ctx.Request.HttpMethod.ToUpperInvariant();
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                RouteResult r = Route(method, path, ctx.Request);
                if (r.RawBytes != null)
                    WriteRaw(ctx.Response, r.Status, r.RawBytes, r.RawContentType);
                else
                    WriteJson(ctx.Response, r.Status, r.Body);
            }
            catch (ApiError ae)
            {
                // ApiError carries its own status and a message meant for the client, so the
                // message is returned as is.
                WriteJson(ctx.Response, ae.Status, new JObject { ["error"] = ae.Message });
            }
            catch (PostgresException pe) when (pe.SqlState == "23505")
            {
                // Violación de unicidad (barcode ya existente)
                WriteJson(ctx.Response, 409, new JObject { ["error"] = "Ya existe un producto con ese código de barras." });
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged with the raw URL, but the client only gets a
                // generic message.
                Log.Error("Error en " + ctx.Request.RawUrl, ex);
                WriteJson(ctx.Response, 500, new JObject { ["error"] = "Error interno del servidor." });
            }
        }

        // -------------------------------------------------------------- rutas

        private RouteResult Route(string method, string path, HttpListenerRequest req)
        {
            // The checks run in sequence and the first match wins. A method and path pair that
            // matches none ends in the 404 at the bottom, including a known path used with the
            // wrong method.
            if (method == "GET" && path == "/api/ping")
                return RouteResult.Ok(new JObject { ["ok"] = true, ["nombre"] = Environment.MachineName, ["version"] = "1.0" });

            if (method == "GET" && path == "/api/products")
                return RouteResult.Ok(ListProducts(req));

            if (method == "POST" && path == "/api/products")
                return RouteResult.Ok(CreateProduct(ReadBody(req)));

            Match m;

            if (method == "GET" && (m = RxBarcode.Match(path)).Success)
            {
                // Url.AbsolutePath keeps percent-escapes, so "/api/products/barcode/AB%20123"
                // becomes the code "AB 123" before the lookup.
                string code = Uri.UnescapeDataString(m.Groups[1].Value).Trim();
                JObject p = GetProductByBarcode(code);
                if (p == null) throw new ApiError(404, "No existe un producto con ese código.");
                return RouteResult.Ok(p);
            }

            if (method == "GET" && (m = RxId.Match(path)).Success)
            {
                JObject p = GetProduct(long.Parse(m.Groups[1].Value));
                if (p == null) throw new ApiError(404, "Producto no encontrado.");
                return RouteResult.Ok(p);
            }

            if (method == "PUT" && (m = RxId.Match(path)).Success)
                return RouteResult.Ok(UpdateProduct(long.Parse(m.Groups[1].Value), ReadBody(req)));

            if (method == "POST" && (m = RxPrice.Match(path)).Success)
                return RouteResult.Ok(UpdatePrice(long.Parse(m.Groups[1].Value), ReadBody(req)));

            if (method == "POST" && (m = RxStock.Match(path)).Success)
                return RouteResult.Ok(UpdateStock(long.Parse(m.Groups[1].Value), ReadBody(req)));

            if (method == "POST" && (m = RxActive.Match(path)).Success)
                return RouteResult.Ok(SetActive(long.Parse(m.Groups[1].Value), ReadBody(req)));

            if (method == "GET" && (m = RxMoves.Match(path)).Success)
                return RouteResult.Ok(ListMovements(long.Parse(m.Groups[1].Value), req));

            if (method == "GET" && (m = RxPhoto.Match(path)).Success)
            {
                byte[] photo = GetPhoto(long.Parse(m.Groups[1].Value));
                if (photo == null) throw new ApiError(404, "Este producto no tiene foto.");
                return RouteResult.Raw(photo, "image/jpeg");
            }

            if (method == "POST" && (m = RxPhoto.Match(path)).Success)
            {
                long id = long.Parse(m.Groups[1].Value);
                // The body is stored as received, capped at MaxPhotoBytes. GET on this path always
                // answers with the image/jpeg type.
                byte[] bytes = ReadRawBody(req, MaxPhotoBytes);
                if (bytes.Length == 0) throw new ApiError(400, "La foto llegó vacía.");
                if (!SetPhoto(id, bytes)) throw new ApiError(404, "Producto no encontrado.");
                return RouteResult.Ok(new JObject { ["ok"] = true });
            }

            if (method == "DELETE" && (m = RxPhoto.Match(path)).Success)
            {
                // Passing null clears the stored photo. The 404 here only means the product id
                // matched no row.
                if (!SetPhoto(long.Parse(m.Groups[1].Value), null)) throw new ApiError(404, "Producto no encontrado.");
                return RouteResult.Ok(new JObject { ["ok"] = true });
            }

            if (method == "POST" && path == "/api/backup")
            {
                // The string returned by RunBackup is reported to the client under "archivo".
                string archivo = _backup.RunBackup("manual");
                return RouteResult.Ok(new JObject { ["archivo"] = archivo });
            }

            throw new ApiError(404, "Ruta inexistente.");
        }

        // -------------------------------------------------------- productos

        // id, barcode, name, description, category, price, stock, min_stock,
        // active, created_at, updated_at, photo-not-null
        private const string ProductCols =
            "id, barcode, name, description, category, price, stock, min_stock, active, created_at, updated_at, (photo IS NOT NULL)";

        /// <summary>
        /// Reads columns by position, so the indexes must follow the order of ProductCols.
        /// has_photo comes from the computed boolean, so listing products never loads the photo
        /// bytes. Timestamps are formatted without a time zone.
        /// </summary>
        private static JObject RowToProduct(NpgsqlDataReader r)
        {
            return new JObject
            {
                ["id"] = r.GetInt64(0),
                ["barcode"] = r.GetString(1),
                ["name"] = r.GetString(2),
                ["description"] = r.GetString(3),
                ["category"] = r.GetString(4),
                ["price"] = r.GetDecimal(5),
                ["stock"] = r.GetInt32(6),
                ["min_stock"] = r.GetInt32(7),
                ["active"] = r.GetBoolean(8),
                ["created_at"] = r.GetDateTime(9).ToString("yyyy-MM-dd HH:mm:ss"),
                ["updated_at"] = r.GetDateTime(10).ToString("yyyy-MM-dd HH:mm:ss"),
                ["has_photo"] = r.GetBoolean(11)
            };
        }

        /// <summary>
        /// The filters are combined with AND. Without all=1 only active products are returned, and
        /// low=1 keeps those at or below their minimum. Results are capped at 500 and sorted by
        /// lowercased name.
        /// </summary>
        private JArray ListProducts(HttpListenerRequest req)
        {
            string search = (req.QueryString["search"] ?? "").Trim();
            bool all = req.QueryString["all"] == "1";
            bool low = req.QueryString["low"] == "1";

            string sql = "SELECT " + ProductCols + " FROM products WHERE 1=1";
            if (!all) sql += " AND active";
            if (low) sql += " AND stock <= min_stock";
            if (search.Length > 0)
                sql += " AND (lower(name) LIKE lower(@q) OR barcode LIKE @q2 OR lower(category) LIKE lower(@q))";
            sql += " ORDER BY lower(name) LIMIT 500";

            var arr = new JArray();
            using (NpgsqlConnection conn = _db.Open())
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                if (search.Length > 0)
                {
                    // The search text becomes a substring pattern, so "cola" gives "%cola%" and
                    // matches "Coca Cola 1L" through the lowercased name.
                    cmd.Parameters.AddWithValue("q", "%" + search + "%");
                    cmd.Parameters.AddWithValue("q2", "%" + search + "%");
                }
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    while (r.Read()) arr.Add(RowToProduct(r));
            }
            return arr;
        }

        /// <summary>
        /// Returns null when no row matches, and each caller chooses the error. Write methods call
        /// it afterwards, on a new connection, to return the product's current state.
        /// </summary>
        private JObject GetProduct(long id)
        {
            using (NpgsqlConnection conn = _db.Open())
            using (var cmd = new NpgsqlCommand("SELECT " + ProductCols + " FROM products WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("id", id);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    return r.Read() ? RowToProduct(r) : null;
            }
        }

        /// <summary>
        /// Route has already trimmed the code, so a code made only of spaces also ends in this 400.
        /// </summary>
        private JObject GetProductByBarcode(string code)
        {
            if (code.Length == 0) throw new ApiError(400, "Código vacío.");
            using (NpgsqlConnection conn = _db.Open())
            using (var cmd = new NpgsqlCommand("SELECT " + ProductCols + " FROM products WHERE barcode=@b", conn))
            {
                cmd.Parameters.AddWithValue("b", code);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    return r.Read() ? RowToProduct(r) : null;
            }
        }

        /// <summary>
        /// All fields are validated before a connection is opened. The insert and the initial
        /// movement share one transaction, so a product is never left without the movement that
        /// records its opening stock. A duplicate barcode fails the insert with a unique violation,
        /// which Handle turns into 409.
        /// </summary>
        private JObject CreateProduct(JObject body)
        {
            string barcode = ReqString(body, "barcode");
            string name = ReqString(body, "name");
            decimal price = ReqDecimal(body, "price");
            int stock = OptInt(body, "stock", 0);
            int minStock = OptInt(body, "min_stock", 0);
            if (price < 0) throw new ApiError(400, "El precio no puede ser negativo.");
            if (stock < 0) throw new ApiError(400, "El stock no puede ser negativo.");
            if (minStock < 0) throw new ApiError(400, "El stock mínimo no puede ser negativo.");

            using (NpgsqlConnection conn = _db.Open())
            using (NpgsqlTransaction tx = conn.BeginTransaction())
            {
                long id;
                const string sql = @"
                    INSERT INTO products (barcode, name, description, category, price, stock, min_stock)
                    VALUES (@b, @n, @d, @c, @p, @s, @ms) RETURNING id";
                using (var cmd = new NpgsqlCommand(sql, conn, tx))
                {
                    cmd.Parameters.AddWithValue("b", barcode);
                    cmd.Parameters.AddWithValue("n", name);
                    cmd.Parameters.AddWithValue("d", OptString(body, "description"));
                    cmd.Parameters.AddWithValue("c", OptString(body, "category"));
                    cmd.Parameters.AddWithValue("p", price);
                    cmd.Parameters.AddWithValue("s", stock);
                    cmd.Parameters.AddWithValue("ms", minStock);
                    // The cast expects the RETURNING id to arrive as a 64-bit integer.
                    id = (long)cmd.ExecuteScalar();
                }
                // With stock 10 this writes an "entrada" movement with qty 10, before 0 and after
                // 10. With stock 0 no movement is written.
                if (stock > 0)
                    InsertMovement(conn, tx, id, stock, "entrada", 0, stock, "stock inicial");
                tx.Commit();
                Log.Info("Producto creado: [" + barcode + "] " + name);
                // This runs before the transaction's using block is disposed, but after Commit, so
                // the read on a new connection sees the new row.
                return GetProduct(id);
            }
        }

        /// <summary>
        /// Stock is not among the fields this method accepts, so stock only changes through
        /// UpdateStock, which records a movement. Values are collected on a scratch command and
        /// copied into new parameters on the real one.
        /// </summary>
        private JObject UpdateProduct(long id, JObject body)
        {
            // Actualización parcial: solo se tocan los campos presentes en el body.
            var sets = new System.Collections.Generic.List<string>();
            var cmdTemp = new NpgsqlCommand();
            Action<string, string, object> add = (field, param, value) =>
            {
                sets.Add(field + " = @" + param);
                cmdTemp.Parameters.AddWithValue(param, value);
            };

            // The fields are checked in a fixed order. A body {"price":12.5,"name":"X"} gives
            // "UPDATE products SET name = @n, price = @p, updated_at = now() WHERE id = @id".
            // Barcode and name go through ReqString, so sending them empty is a 400, while
            // description and category may be set empty.
            if (body["barcode"] != null) add("barcode", "b", ReqString(body, "barcode"));
            if (body["name"] != null) add("name", "n", ReqString(body, "name"));
            if (body["description"] != null) add("description", "d", OptString(body, "description"));
            if (body["category"] != null) add("category", "c", OptString(body, "category"));
            if (body["min_stock"] != null)
            {
                int v = OptInt(body, "min_stock", 0);
                if (v < 0) throw new ApiError(400, "El stock mínimo no puede ser negativo.");
                add("min_stock", "ms", v);
            }
            if (body["price"] != null)
            {
                decimal v = ReqDecimal(body, "price");
                if (v < 0) throw new ApiError(400, "El precio no puede ser negativo.");
                add("price", "p", v);
            }
            if (body["active"] != null) add("active", "a", body["active"].Value<bool>());
            // An empty body, or one with only unknown keys, leaves no SET clause and is refused
            // here instead of producing invalid SQL.
            if (sets.Count == 0) throw new ApiError(400, "Nada para actualizar.");

            string sql = "UPDATE products SET " + string.Join(", ", sets) + ", updated_at = now() WHERE id = @id";
            using (NpgsqlConnection conn = _db.Open())
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                foreach (NpgsqlParameter p in cmdTemp.Parameters)
                    cmd.Parameters.Add(new NpgsqlParameter(p.ParameterName, p.Value));
                cmd.Parameters.AddWithValue("id", id);
                // Zero affected rows means the id does not exist. Changing barcode to one already
                // in use raises a unique violation, which Handle reports as 409.
                if (cmd.ExecuteNonQuery() == 0) throw new ApiError(404, "Producto no encontrado.");
            }
            return GetProduct(id);
        }

        /// <summary>
        /// A shortcut for a PUT that carries only price, with the same rule against negative
        /// values.
        /// </summary>
        private JObject UpdatePrice(long id, JObject body)
        {
            decimal price = ReqDecimal(body, "price");
            if (price < 0) throw new ApiError(400, "El precio no puede ser negativo.");
            using (NpgsqlConnection conn = _db.Open())
            using (var cmd = new NpgsqlCommand("UPDATE products SET price=@p, updated_at=now() WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("p", price);
                cmd.Parameters.AddWithValue("id", id);
                if (cmd.ExecuteNonQuery() == 0) throw new ApiError(404, "Producto no encontrado.");
            }
            return GetProduct(id);
        }

        /// <summary>
        /// tipo is required and must be one of the three words. Because a missing key reads as "",
        /// leaving it out is also a 400. When both delta and set are present, delta wins.
        /// </summary>
        private JObject UpdateStock(long id, JObject body)
        {
            string tipo = OptString(body, "tipo");
            if (tipo != "entrada" && tipo != "salida" && tipo != "ajuste")
                throw new ApiError(400, "Tipo de movimiento inválido (entrada, salida o ajuste).");
            string note = OptString(body, "note");

            using (NpgsqlConnection conn = _db.Open())
            using (NpgsqlTransaction tx = conn.BeginTransaction())
            {
                int before, after;
                if (body["delta"] != null)
                {
                    int delta = body["delta"].Value<int>();
                    if (delta == 0) throw new ApiError(400, "La cantidad no puede ser cero.");
                    // The guard and the change sit in one UPDATE, so two concurrent withdrawals
                    // can't both pass a check on the same old value. RETURNING sees the new stock,
                    // so the old value is rebuilt: with stock 5 and delta -3, after = 2 and before
                    // = 2 - (-3) = 5. A delta of -7 fails the guard and returns no row.
                    const string sql = @"
                        UPDATE products SET stock = stock + @d, updated_at = now()
                        WHERE id = @id AND stock + @d >= 0
                        RETURNING stock - @d, stock";
                    using (var cmd = new NpgsqlCommand(sql, conn, tx))
                    {
                        cmd.Parameters.AddWithValue("d", delta);
                        cmd.Parameters.AddWithValue("id", id);
                        using (NpgsqlDataReader r = cmd.ExecuteReader())
                        {
                            // No row means either the id is unknown or the guard failed, so a
                            // separate lookup decides between 404 and 409. The sign of delta
                            // decides the direction; tipo only labels the movement.
                            if (!r.Read())
                            {
                                r.Close();
                                if (GetProduct(id) == null) throw new ApiError(404, "Producto no encontrado.");
                                throw new ApiError(409, "No hay stock suficiente para esa salida.");
                            }
                            before = r.GetInt32(0);
                            after = r.GetInt32(1);
                        }
                    }
                    InsertMovement(conn, tx, id, delta, tipo, before, after, note);
                }
                else if (body["set"] != null)
                {
                    int setTo = body["set"].Value<int>();
                    if (setTo < 0) throw new ApiError(400, "El stock no puede ser negativo.");
                    // The CTE locks the row and captures the old stock, so one statement yields
                    // both values. With stock 8 and set 5 the result is before 8, after 5, and a
                    // movement with qty -3.
                    const string sql = @"
                        WITH old AS (SELECT stock FROM products WHERE id = @id FOR UPDATE)
                        UPDATE products SET stock = @s, updated_at = now()
                        FROM old WHERE products.id = @id
                        RETURNING old.stock, products.stock";
                    using (var cmd = new NpgsqlCommand(sql, conn, tx))
                    {
                        cmd.Parameters.AddWithValue("s", setTo);
                        cmd.Parameters.AddWithValue("id", id);
                        using (NpgsqlDataReader r = cmd.ExecuteReader())
                        {
                            if (!r.Read()) throw new ApiError(404, "Producto no encontrado.");
                            before = r.GetInt32(0);
                            after = r.GetInt32(1);
                        }
                    }
                    // Setting the value it already has writes no movement, but updated_at is still
                    // bumped.
                    if (before != after) InsertMovement(conn, tx, id, after - before, tipo, before, after, note);
                }
                else throw new ApiError(400, "Falta 'delta' o 'set'.");
                // Any ApiError thrown before this point leaves the transaction uncommitted, and
                // disposing it rolls back both the stock change and the movement.
                tx.Commit();
            }
            return GetProduct(id);
        }

        /// <summary>
        /// The key must be present, since a missing value is not taken to mean false. The response
        /// is the product as it stands after the change.
        /// </summary>
        private JObject SetActive(long id, JObject body)
        {
            if (body["active"] == null) throw new ApiError(400, "Falta 'active'.");
            bool active = body["active"].Value<bool>();
            using (NpgsqlConnection conn = _db.Open())
            using (var cmd = new NpgsqlCommand("UPDATE products SET active=@a, updated_at=now() WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("a", active);
                cmd.Parameters.AddWithValue("id", id);
                if (cmd.ExecuteNonQuery() == 0) throw new ApiError(404, "Producto no encontrado.");
            }
            return GetProduct(id);
        }

        /// <summary>
        /// An unknown product id is not checked here and simply gives an empty array. Rows come
        /// newest first, and id breaks ties between equal timestamps.
        /// </summary>
        private JArray ListMovements(long id, HttpListenerRequest req)
        {
            int limit;
            // A value outside 1..500, or one that isn't an integer, falls back to 50 and is not
            // clamped, so limit=1000 gives 50. Only the parsed integer is concatenated into the
            // SQL.
            if (!int.TryParse(req.QueryString["limit"] ?? "50", out limit) || limit < 1 || limit > 500) limit = 50;
            var arr = new JArray();
            using (NpgsqlConnection conn = _db.Open())
            using (var cmd = new NpgsqlCommand(@"
                SELECT qty, type, stock_before, stock_after, note, created_at
                FROM stock_movements WHERE product_id = @id
                ORDER BY created_at DESC, id DESC LIMIT " + limit, conn))
            {
                cmd.Parameters.AddWithValue("id", id);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        arr.Add(new JObject
                        {
                            ["qty"] = r.GetInt32(0),
                            ["tipo"] = r.GetString(1),
                            ["stock_before"] = r.GetInt32(2),
                            ["stock_after"] = r.GetInt32(3),
                            ["note"] = r.GetString(4),
                            ["fecha"] = r.GetDateTime(5).ToString("yyyy-MM-dd HH:mm:ss")
                        });
            }
            return arr;
        }

        /// <summary>
        /// Must receive the same connection and transaction as the stock change, so both commit or
        /// roll back together. qty is signed, and a null note is stored as an empty string.
        /// </summary>
        private static void InsertMovement(NpgsqlConnection conn, NpgsqlTransaction tx, long productId,
                                           int qty, string tipo, int before, int after, string note)
        {
            const string sql = @"
                INSERT INTO stock_movements (product_id, qty, type, stock_before, stock_after, note)
                VALUES (@p, @q, @t, @b, @a, @n)";
            using (var cmd = new NpgsqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("p", productId);
                cmd.Parameters.AddWithValue("q", qty);
                cmd.Parameters.AddWithValue("t", tipo);
                cmd.Parameters.AddWithValue("b", before);
                cmd.Parameters.AddWithValue("a", after);
                cmd.Parameters.AddWithValue("n", note ?? "");
                cmd.ExecuteNonQuery();
            }
        }

        // -------------------------------------------------------------- foto

        /// <summary>Foto del producto (JPEG) o null si no existe.</summary>
        private byte[] GetPhoto(long id)
        {
            // ExecuteScalar returns null when no row matches and DBNull when the photo column is
            // empty, and both become null. Route therefore answers "no photo" even for an unknown
            // id.
            using (NpgsqlConnection conn = _db.Open())
            using (var cmd = new NpgsqlCommand("SELECT photo FROM products WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("id", id);
                object v = cmd.ExecuteScalar();
                return (v == null || v == DBNull.Value) ? null : (byte[])v;
            }
        }

        /// <summary>Guarda la foto; bytes == null la borra. false si el producto no existe.</summary>
        private bool SetPhoto(long id, byte[] bytes)
        {
            // The boolean only says whether a row with that id was updated. A null array is
            // written as SQL NULL.
            using (NpgsqlConnection conn = _db.Open())
            using (var cmd = new NpgsqlCommand("UPDATE products SET photo=@p, updated_at=now() WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("p", (object)bytes ?? DBNull.Value);
                cmd.Parameters.AddWithValue("id", id);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        // ------------------------------------------------------------- utils

        private const int MaxPhotoBytes = 3 * 1024 * 1024; // 3 MB

        /// <summary>Lee el body crudo (JPEG) con tope de tamaño.</summary>
        private static byte[] ReadRawBody(HttpListenerRequest req, int maxBytes)
        {
            // Reads in 8 KB chunks and checks the total after each one, so a body of exactly
            // 3,145,728 bytes is accepted and one byte more is refused. The read stops at the
            // first chunk over the cap instead of taking the whole upload.
            using (var ms = new MemoryStream())
            {
                byte[] buf = new byte[8192];
                int n;
                while ((n = req.InputStream.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    if (ms.Length > maxBytes) throw new ApiError(400, "El archivo es demasiado grande (máximo 3 MB).");
                }
                return ms.ToArray();
            }
        }


        /// <summary>
        /// An empty or whitespace-only body gives an empty object, so required-field checks report
        /// the missing field rather than bad JSON. Text that is not a JSON object, such as an
        /// array, also ends in the 400. Without a declared encoding, UTF-8 is used.
        /// </summary>
        private static JObject ReadBody(HttpListenerRequest req)
        {
            using (var sr = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8))
            {
                string txt = sr.ReadToEnd();
                if (string.IsNullOrWhiteSpace(txt)) return new JObject();
                try { return JObject.Parse(txt); }
                catch { throw new ApiError(400, "JSON inválido."); }
            }
        }

        /// <summary>
        /// The value is trimmed before the checks. Non-string values are turned into their text, so
        /// a numeric barcode 123 becomes "123". Longer than 500 characters is refused.
        /// </summary>
        private static string ReqString(JObject body, string key)
        {
            string s = (body[key] ?? "").ToString().Trim();
            if (s.Length == 0) throw new ApiError(400, "Falta el campo '" + key + "'.");
            if (s.Length > 500) throw new ApiError(400, "El campo '" + key + "' es demasiado largo.");
            return s;
        }

        /// <summary>
        /// A missing key reads as an empty string rather than null. Values are trimmed and capped
        /// at 2000 characters.
        /// </summary>
        private static string OptString(JObject body, string key)
        {
            string s = (body[key] ?? "").ToString().Trim();
            if (s.Length > 2000) throw new ApiError(400, "El campo '" + key + "' es demasiado largo.");
            return s;
        }

        /// <summary>
        /// Presence and conversion are reported as separate 400 messages; a value that cannot be
        /// converted to decimal gives the second.
        /// </summary>
        private static decimal ReqDecimal(JObject body, string key)
        {
            if (body[key] == null) throw new ApiError(400, "Falta el campo '" + key + "'.");
            try { return body[key].Value<decimal>(); }
            catch { throw new ApiError(400, "El campo '" + key + "' no es un número válido."); }
        }

        /// <summary>
        /// A missing key returns def. A present value that cannot be converted to int is a 400, not
        /// the default.
        /// </summary>
        private static int OptInt(JObject body, string key, int def)
        {
            if (body[key] == null) return def;
            try { return body[key].Value<int>(); }
            catch { throw new ApiError(400, "El campo '" + key + "' no es un número entero válido."); }
        }

        /// <summary>
        /// A result holds either a JSON Body or RawBytes; Handle checks RawBytes first. Both
        /// factories set status 200, and errors travel as ApiError instead.
        /// </summary>
        private class RouteResult
        {
            public int Status;
            public JToken Body;
            public byte[] RawBytes;        // si no es null, se envía tal cual (ej. imagen)
            public string RawContentType;
            public static RouteResult Ok(JToken body) { return new RouteResult { Status = 200, Body = body }; }
            public static RouteResult Raw(byte[] bytes, string contentType)
            { return new RouteResult { Status = 200, RawBytes = bytes, RawContentType = contentType }; }
        }

        /// <summary>
        /// Handle turns Status into the HTTP code and sends Message to the client as the "error"
        /// field.
        /// </summary>
        private class ApiError : Exception
        {
            public int Status;
            public ApiError(int status, string msg) : base(msg) { Status = status; }
        }

        /// <summary>
        /// Serializes without indentation and sets the length before writing; closing the output
        /// stream completes the response. Write errors are swallowed because the client may already
        /// be gone and there is no one to report to.
        /// </summary>
        private static void WriteJson(HttpListenerResponse resp, int status, JToken body)
        {
            try
            {
                byte[] buf = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
                resp.StatusCode = status;
                resp.ContentType = "application/json; charset=utf-8";
                resp.ContentLength64 = buf.Length;
                resp.OutputStream.Write(buf, 0, buf.Length);
                resp.OutputStream.Close();
            }
            catch { /* cliente cortó conexión */ }
        }

        /// <summary>
        /// Same flow as WriteJson, but the bytes and content type are sent unchanged.
        /// </summary>
        private static void WriteRaw(HttpListenerResponse resp, int status, byte[] bytes, string contentType)
        {
            try
            {
                resp.StatusCode = status;
                resp.ContentType = contentType;
                resp.ContentLength64 = bytes.Length;
                resp.OutputStream.Write(bytes, 0, bytes.Length);
                resp.OutputStream.Close();
            }
            catch { /* cliente cortó conexión */ }
        }
    }
}
