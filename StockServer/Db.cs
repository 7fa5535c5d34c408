// Acceso a PostgreSQL: conexiones y creación de las tablas.

using Npgsql;

namespace StockServer
{
    /// <summary>
    /// Builds the connection string once from Config and hands out new connections. Changes to
    /// Config after construction are not seen.
    /// </summary>
    public class Db
    {
        private readonly string _connString;

        public Db(Config cfg)
        {
            // The Npgsql builder quotes each value, so a password containing ';' or '=' cannot
            // break the string.
            _connString = new NpgsqlConnectionStringBuilder
            {
                Host = cfg.DbHost,
                Port = cfg.DbPort,
                Database = cfg.DbName,
                Username = cfg.DbUser,
                Password = cfg.DbPassword
            }.ToString();
        }

        /// <summary>Conexión abierta; el que la pide la cierra (using).</summary>
        public NpgsqlConnection Open()
        {
            // Each call returns a new, already open connection. The caller must dispose it, which
            // returns it to Npgsql's pool.
            var conn = new NpgsqlConnection(_connString);
            conn.Open();
            return conn;
        }

        /// <summary>Crea las tablas si todavía no existen (base nueva).</summary>
        public void CreateTables()
        {
            // In products, barcode is unique and price keeps two decimals. In stock_movements,
            // each row stores the stock before and after the movement and must point to an
            // existing product.
            const string sql = @"
                CREATE TABLE IF NOT EXISTS products (
                    id          bigserial PRIMARY KEY,
                    barcode     text NOT NULL UNIQUE,
                    name        text NOT NULL,
                    description text NOT NULL DEFAULT '',
                    category    text NOT NULL DEFAULT '',
                    price       numeric(12,2) NOT NULL,
                    stock       integer NOT NULL DEFAULT 0,
                    min_stock   integer NOT NULL DEFAULT 0,
                    active      boolean NOT NULL DEFAULT true,
                    created_at  timestamp NOT NULL DEFAULT now(),
                    updated_at  timestamp NOT NULL DEFAULT now(),
                    photo       bytea
                );
                CREATE TABLE IF NOT EXISTS stock_movements (
                    id           bigserial PRIMARY KEY,
                    product_id   bigint NOT NULL REFERENCES products,
                    qty          integer NOT NULL,
                    type         text NOT NULL,
                    stock_before integer NOT NULL,
                    stock_after  integer NOT NULL,
                    note         text NOT NULL DEFAULT '',
                    created_at   timestamp NOT NULL DEFAULT now()
                );";
            // Both statements go in one command. IF NOT EXISTS makes this harmless on every start,
            // but it does not change a table that already exists with other columns.
            using (NpgsqlConnection conn = Open())
            using (var cmd = new NpgsqlCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }
    }
}
