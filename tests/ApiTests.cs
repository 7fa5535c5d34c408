/*
 * Tests of the API, run through the program's ApiClient against the embedded server provided by
 * ServerFixture. Every test class in the "servidor" collection shares that server and its
 * database. For that reason each test uses its own barcode prefix and checks its own products
 * rather than totals. The discovery test stops the server and starts it again, so it must leave
 * the server running for the tests that follow.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StockClient;
using StockServer;
using Xunit;

namespace StockTests
{
    // Los trabajos de la API, con el ApiClient del programa contra el servidor embebido.
    [Collection("servidor")]
    public class ApiTests
    {
        /// <summary>
        /// The fixture supplies the client plus the API port, the discovery port and the folder
        /// holding servidor.ini.
        /// </summary>
        private readonly ServerFixture _f;
        private ApiClient Api => _f.Api;

        public ApiTests(ServerFixture f) { _f = f; }

        /// <summary>
        /// Every product is created with price 100 and no description.
        /// </summary>
        private async Task<JObject> Create(string barcode, string name, int stock = 0, int minStock = 0, string category = "")
        {
            return (JObject)await Api.Create(new JObject
            {
                ["barcode"] = barcode, ["name"] = name, ["category"] = category,
                ["price"] = 100, ["stock"] = stock, ["min_stock"] = minStock
            });
        }

        /// <summary>
        /// Calls a URL directly, bypassing ApiClient; here it is used for the low=1 list.
        /// </summary>
        private async Task<JArray> GetRaw(string path)
        {
            using (var http = new HttpClient())
                return JArray.Parse(await http.GetStringAsync("http://localhost:" + _f.ApiPort + path));
        }

        /// <summary>
        /// Fails the test if call does not throw ApiException; otherwise returns the HTTP status it
        /// carried.
        /// </summary>
        private static async Task<int> Status(Func<Task> call)
        {
            var ex = await Assert.ThrowsAsync<ApiException>(call);
            return ex.Status;
        }

        [Fact]
        public async Task CreateThenFindByBarcodeIdAndSearch()
        {
            JObject p = await Create("ALTA-1", "Yerba Cruz de Malta", stock: 5, category: "Infusiones");
            Assert.Equal(5, p["stock"].Value<int>());

            Assert.Equal(p["id"], (await Api.GetByBarcode("ALTA-1"))["id"]);
            Assert.Equal("Yerba Cruz de Malta", (await Api.GetProduct(p["id"].Value<long>()))["name"].ToString());
            // Matches a lowercase name fragment, a barcode fragment and the category, each of
            // which must return this product alone.
            foreach (string text in new[] { "cruz de", "LTA-", "infusiones" })
                Assert.Equal(new[] { "ALTA-1" }, (await Api.Search(text, false)).Select(x => x["barcode"].ToString()));

            // El stock inicial queda registrado como entrada.
            JToken move = (await Api.GetMovements(p["id"].Value<long>())).Single();
            Assert.Equal("entrada", move["tipo"].ToString());
            Assert.Equal(5, move["qty"].Value<int>());
            Assert.Equal(0, move["stock_before"].Value<int>());
        }

        [Fact]
        public async Task CreateRefusesDuplicateBarcodeAndMissingName_UnknownCodeIs404()
        {
            await Create("DUP-1", "Original");
            // Duplicate barcode gives 409, a name of a single space gives 400, and an unknown
            // barcode gives 404.
            Assert.Equal(409, await Status(() => Create("DUP-1", "Copia")));
            Assert.Equal(400, await Status(() => Create("DUP-2", " ")));
            Assert.Equal(404, await Status(() => Api.GetByBarcode("NO-EXISTE")));
        }

        [Fact]
        public async Task UpdateChangesOnlyTheFieldsSent()
        {
            JObject p = await Create("EDIT-1", "Arroz", minStock: 2, category: "Almacén");
            long id = p["id"].Value<long>();
            // Only name and price are sent, so category, min_stock and barcode must come back
            // unchanged.
            JObject u = (JObject)await Api.Update(id, new JObject { ["name"] = "Arroz largo fino", ["price"] = 250.5m });
            Assert.Equal("Arroz largo fino", u["name"].ToString());
            Assert.Equal(250.5m, u["price"].Value<decimal>());
            Assert.Equal("Almacén", u["category"].ToString());
            Assert.Equal(2, u["min_stock"].Value<int>());
            Assert.Equal("EDIT-1", u["barcode"].ToString());
        }

        [Fact]
        public async Task PriceChangesAndNegativeIsRefused()
        {
            long id = (await Create("PRECIO-1", "Aceite"))["id"].Value<long>();
            Assert.Equal(1999.99m, (await Api.SetPrice(id, 1999.99m))["price"].Value<decimal>());
            Assert.Equal(400, await Status(() => Api.SetPrice(id, -1)));
            // The rejected -1 must leave the earlier price in place.
            Assert.Equal(1999.99m, (await Api.GetProduct(id))["price"].Value<decimal>());
        }

        [Fact]
        public async Task StockMovesAreCheckedAndListedNewestFirst()
        {
            // Trace: stock starts at 2, +1 makes 3, -1 makes 2, and -3 is refused because only 2
            // remain. Setting 10 records an "ajuste" of 10 - 2 = 8.
            long id = (await Create("STOCK-1", "Fideos", stock: 2))["id"].Value<long>();
            Assert.Equal(3, (await Api.MoveStock(id, 1, "entrada", ""))["stock"].Value<int>());
            Assert.Equal(2, (await Api.MoveStock(id, -1, "salida", "venta"))["stock"].Value<int>());

            // Una salida mayor que el stock se rechaza y no toca nada.
            Assert.Equal(409, await Status(() => Api.MoveStock(id, -3, "salida", "")));
            Assert.Equal(2, (await Api.GetProduct(id))["stock"].Value<int>());

            Assert.Equal(10, (await Api.SetStock(id, 10, "conteo"))["stock"].Value<int>());

            JToken[] moves = (await Api.GetMovements(id)).ToArray();
            // Movements are listed newest first, ending with the movement for the initial stock.
            Assert.Equal(new[] { "ajuste", "salida", "entrada", "entrada" }, moves.Select(m => m["tipo"].ToString()));
            Assert.Equal(new[] { 8, -1, 1, 2 }, moves.Select(m => m["qty"].Value<int>()));
            Assert.Equal(2, moves[0]["stock_before"].Value<int>());
            Assert.Equal(10, moves[0]["stock_after"].Value<int>());
            Assert.Equal("conteo", moves[0]["note"].ToString());
        }

        [Fact]
        public async Task DeactivatedAreHiddenAndLowListsOnlyAtOrUnderMinimum()
        {
            long id = (await Create("BAJA-1", "Producto a desactivar"))["id"].Value<long>();
            await Api.SetActive(id, false);
            // The second Search argument includes inactive products.
            Assert.Empty(await Api.Search("a desactivar", false));
            Assert.False((await Api.Search("a desactivar", true)).Single()["active"].Value<bool>());

            await Create("POCO-1", "Queda poco", stock: 2, minStock: 2);
            await Create("POCO-2", "Sobra", stock: 3, minStock: 2);
            // Stock 2 with minimum 2 is low, but stock 3 is not. Contains is used because other
            // tests' products can also be low.
            string[] low = (await GetRaw("/api/products?low=1")).Select(x => x["barcode"].ToString()).ToArray();
            Assert.Contains("POCO-1", low);
            Assert.DoesNotContain("POCO-2", low);
        }

        [Fact]
        public async Task PhotoUploadedComesBackAndIsDeleted()
        {
            long id = (await Create("FOTO-1", "Con foto"))["id"].Value<long>();
            // 5000 bytes that are not an image, so the check is a byte-for-byte round trip.
            byte[] photo = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            await Api.UploadPhoto(id, photo);
            Assert.Equal(photo, await Api.GetPhoto(id));
            Assert.True((await Api.GetProduct(id))["has_photo"].Value<bool>());

            await Api.DeletePhoto(id);
            Assert.Null(await Api.GetPhoto(id));
            Assert.False((await Api.GetProduct(id))["has_photo"].Value<bool>());
        }

        [Fact]
        public async Task ManualBackupHoldsTheProducts()
        {
            await Create("BACKUP-1", "Respaldado");
            string file;
            using (var http = new HttpClient())
            {
                // The reply names the dump file on this machine, which the test then reads as
                // plain SQL.
                HttpResponseMessage resp = await http.PostAsync("http://localhost:" + _f.ApiPort + "/api/backup", new StringContent(""));
                file = JObject.Parse(await resp.Content.ReadAsStringAsync())["archivo"].ToString();
            }
            string sql = File.ReadAllText(file);
            Assert.Contains("CREATE TABLE public.products", sql);
            Assert.Contains("BACKUP-1", sql);
        }

        [Fact]
        public async Task DiscoverFindsTheServerAndPingFollowsIt()
        {
            // 2000 ms is the receive timeout for the discovery reply.
            Assert.Equal(Tuple.Create("127.0.0.1", _f.ApiPort), ApiClient.Discover("127.0.0.1", _f.DiscoveryPort, 2000));
            Assert.True(await Api.Ping());

            ServerRuntime.StopAll();
            try
            {
                Assert.False(await Api.Ping());
                Assert.Null(ApiClient.Discover("127.0.0.1", _f.DiscoveryPort, 500));
            }
            finally { ServerRuntime.StartAll(_f.Dir); }
            Assert.True(await Api.Ping());
        }
    }
}
