/*
 * Runs an end-to-end receipt test on a new SQLite file in a temporary folder, driving ClubService
 * first as the owner and then as a cashier. The same file is then reopened to check the stored
 * receipt, and CloudSync is driven through the in-process Server handler instead of a network.
 * Check throws on the first failed case, so later steps run only when earlier ones passed, and
 * each pass is added to the caller's log. State carries across steps: the sale id from the first
 * database block is read again after reopening, and the shared snapshot dictionary is edited
 * between sync calls.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Net; using System.Net.Http; using System.Net.Sockets; using System.Security; using System.Text; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows; using System.Windows.Controls; using Velopack;
using System.IO.Compression; using Res = System.Collections.Generic.Dictionary<string, object>;

namespace ZalmeRia {
    public static class ReceiptTests {
        /// <summary>
        /// Throws with the case name and stops the whole run on the first failure; otherwise
        /// records the pass.
        /// </summary>
        static void Check(bool condition, string name, List<string> log) { if (!condition) throw new Exception("FAIL RECEIPT: " + name); log.Add("PASS RECEIPT: " + name); }
        /// <summary>
        /// Returns true when the action throws any exception and false when it completes, so a
        /// rejection case passes on any exception type.
        /// </summary>
        static bool Reject(Action action) { try { action(); return false; } catch { return true; } }

        public static void Run(List<string> log) {
            // A new GUID in "N" form (32 hex digits, no hyphens) gives each run its own folder.
            string dir = Path.Combine(Path.GetTempPath(), "ZalmeRia-receipt-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(dir, "club.sqlite");
            long sale;
            // Disposing this first Database before the second block opens the same file means the
            // receipt checks read only what was written to disk.
            using (Database db = new Database(file)) {
                ClubService s = new ClubService(db);
                s.Setup("Owner", "owner", "password123", "Club", "₸");
                // A second account with the "cashier" role, so the later steps run under cashier
                // rights after Login.
                s.SaveUser(0, "Cashier", "cashier", "password123", "cashier", true);
                // Place 2 starts in "cleaning" so the cleaning cases below have something to
                // clear.
                s.SavePlace(0, "PS 1", "PS", "", "ready"); s.SavePlace(0, "PS 2", "PS", "", "cleaning");
                s.SaveTariff(0, "2+1", 300000, 180); s.SaveProduct(0, "Maxi Чай", "Напиток", "шт", 100000, 30000, true, 0); s.SaveMethod("Наличные", true);
                // The PIN set here is the one the cashier passes to OpenShiftWithPin below, and
                // the 200 units of stock are the baseline the removal check compares against.
                s.SetPin(2, "123456"); s.Stock(1, 200, "Поставка 200"); s.OpenShift(0);
                // The owner starts a package session on place 1 with two units of product 1, then
                // closes the shift, so the cashier opens a fresh shift while that session is still
                // unpaid.
                long openPlay = s.StartPackage(1, 1, 0); s.AddLine(openPlay, 1, 2); s.CloseShift(0);
                s.Login("cashier", "password123"); s.OpenShiftWithPin(0, "123456");
                // The unpaid line is found through session_id because no sale exists yet; the
                // check expects both units back in stock and no goods left on the session.
                s.RemoveLine(db.Num("SELECT id FROM lines WHERE session_id=" + openPlay), "Добавил случайно");
                Check(db.Num("SELECT stock FROM products WHERE id=1") == 200 && s.Goods(openPlay) == 0, "Cashier removes unpaid item and restores all stock", log);
                // The state is forced through SQL so that CompleteCleaning starts from "cleaning"
                // no matter what earlier steps left.
                db.Run("UPDATE places SET state='cleaning' WHERE id=2"); s.CompleteCleaning(2);
                Check(db.One("SELECT state FROM places WHERE id=2").S("state") == "ready", "Cashier completes cleaning", log);
                // A "broken" place must stay blocked for the cashier, so CompleteCleaning has to
                // throw.
                db.Run("UPDATE places SET state='broken' WHERE id=2"); Check(Reject(() => s.CompleteCleaning(2)), "Cashier cannot clear maintenance", log);
                // Place 1 still holds the open package session, so clearing its cleaning state
                // must be refused; the next line restores "ready".
                db.Run("UPDATE places SET state='cleaning' WHERE id=1"); Check(Reject(() => s.CompleteCleaning(1)), "Cleaning cannot free an occupied place", log);
                db.Run("UPDATE places SET state='ready' WHERE id=1");
                s.AddLine(openPlay, 1, 2);
                // Checkout returns the new sale id, which is kept outside the using block for the
                // receipt checks after reopening.
                sale = s.Checkout(openPlay, 0, 0, 0, "", 1, 500000, 0, 0, false);
                // After payment the line is found through sale_id, and removing it must throw
                // because the receipt is paid.
                Check(Reject(() => s.RemoveLine(db.Num("SELECT id FROM lines WHERE sale_id=" + sale), "Mistake")), "Paid receipt cannot be edited by cashier", log);
            }
            using (Database db = new Database(file)) {
                ClubService s = new ClubService(db);
                // The product is renamed and repriced after the sale, so the assertion below can
                // pass only if ReceiptText uses what was stored with the sale and not the current
                // product row.
                s.Login("owner", "password123"); db.Run("UPDATE products SET name='Changed',price=900000 WHERE id=1");
                string text = s.ReceiptText(sale);
                Check(text.Contains("Maxi Чай × 2") && text.Contains("2+1") && text.Contains("Наличные") && !text.Contains("Changed"), "Receipt survives restart and preserves original item name, quantity and price", log);

                // Server is passed to CloudApi as its HTTP handler, so every cloud call in this
                // block is answered in process.
                Server server = new Server();
                using (CloudAccess cloud = new CloudAccess(Path.GetDirectoryName(file), new CloudApi(server))) {
                    // Presets both tokens with an expiry one hour ahead, so the access token does
                    // not expire during the test.
                    cloud.State.RefreshToken = "fixture"; cloud.Api.AccessToken = "fixture"; cloud.Api.TokenExpires = DateTime.UtcNow.AddHours(1);
                    CloudSync sync = new CloudSync(db, cloud);
                    string cloudSession = Guid.NewGuid().ToString(), place = Guid.NewGuid().ToString(), tariff = Guid.NewGuid().ToString(), product = Guid.NewGuid().ToString(), line = Guid.NewGuid().ToString(), action = Guid.NewGuid().ToString();
                    // Links local place 2, tariff 1 and product 1 to the cloud ids used in the
                    // snapshot, so the imported cabin_id, tariff_id and product_id can be mapped
                    // onto local rows.
                    db.Run("UPDATE places SET cloud_id=" + Database.Q(place) + " WHERE id=2"); db.Run("UPDATE tariffs SET cloud_id=" + Database.Q(tariff) + " WHERE id=1"); db.Run("UPDATE products SET cloud_id=" + Database.Q(product) + " WHERE id=1");
                    var js = new JavaScriptSerializer();
                    // Serializing an anonymous object and deserializing it into Res produces the
                    // same nested dictionaries and lists that a JSON response gives; quantity 1.5
                    // exercises fractional items.
                    Res data = js.Deserialize<Res>(js.Serialize(new {
                        sessions = new[] { new { id = cloudSession, cabin_id = place, tariff_id = tariff, started_at = DateTime.UtcNow.AddHours(-1).ToString("o"), ended_at = DateTime.UtcNow.ToString("o"), session_type = "closed", status = "open", payment_status = "paid", seconds = 1000, play_amount = 1500, total = 2500, receipt_number = 1046 } },
                        session_items = new[] { new { id = line, session_id = cloudSession, product_id = product, item_type = "product", name_snapshot = "Original tea", quantity = 1.5m, unit_price = 1000, total_price = 1500 } },
                        payments = new[] { new { session_id = cloudSession, method_name = "cash", status = "paid", amount = 2500 } },
                        audit_logs = new[] { new { id = action, action = "session_item_removed", actor_name = "Cashier", created_at = DateTime.UtcNow.ToString("o"), metadata = new { name = "Original tea", quantity = 1.5m, reason = "Mistake" } } }
                    }));
                    // The snapshot is applied twice on purpose; the count checks below expect
                    // exactly one payment row and one audit row.
                    sync.ApplySnapshot(data); sync.ApplySnapshot(data);
                    long cloudSale = db.Num("SELECT id FROM sales WHERE session_id=(SELECT id FROM sessions WHERE cloud_id=" + Database.Q(cloudSession) + ")");
                    string imported = s.ReceiptText(cloudSale);
                    // The expected text "× 1,5" uses a comma as the decimal separator, and the
                    // receipt number 1046 comes from the snapshot.
                    Check(imported.Contains("#1046") && imported.Contains("Original tea × 1,5") && db.Num("SELECT count(*) FROM payments WHERE sale_id=" + cloudSale) == 1, "Cloud receipt imports fractional quantity and payment without duplicates", log);
                    // The audit detail must include the removal reason taken from the metadata,
                    // and the row is found by the action's cloud id.
                    Check(db.Num("SELECT count(*) FROM audit WHERE cloud_id=" + Database.Q(action)) == 1 && db.One("SELECT detail FROM audit WHERE cloud_id=" + Database.Q(action)).S("detail").Contains("Причина: Mistake"), "Cloud action history is readable and idempotent", log);

                    // Snapshot becomes what desktop_sync returns, s.Sync routes service operations
                    // through the cloud, and Reject makes every other request fail with HTTP 400.
                    server.Snapshot = data; s.Sync = sync; server.Reject = true; long stock = db.Num("SELECT stock FROM products WHERE id=1");
                    // The stock is read before the attempt, so the check proves a refused server
                    // call leaves the local quantity unchanged.
                    Check(Reject(() => s.Stock(1, 200, "Поставка")) && db.Num("SELECT stock FROM products WHERE id=1") == stock, "Rejected cloud stock receipt never changes local financial data", log);
                    server.Reject = false; s.Stock(1, 200, "Поставка");
                    // LastFunction and LastBody hold the last request that was not desktop_sync,
                    // so this inspects the stock RPC itself.
                    Check(server.LastFunction.EndsWith("/inventory_adjust") && server.LastBody.Contains("\"p_quantity\":200") && server.LastBody.Contains("p_operation_id"), "Stock quantity 200 uses protected idempotent server RPC", log);
                    // The body must carry place 2's cloud id, not its local id.
                    sync.CompleteCleaning(2); Check(server.LastFunction.EndsWith("/complete_place_cleaning") && server.LastBody.Contains(place), "Cleaning uses scoped server RPC", log);
                    long importedLine = db.Num("SELECT id FROM lines WHERE cloud_id=" + Database.Q(line)), localSession = db.Num("SELECT id FROM sessions WHERE cloud_id=" + Database.Q(cloudSession));
                    // data is the same object as server.Snapshot, so emptying session_items
                    // changes what the next desktop_sync returns; the check then expects the
                    // cached line gone from the sale.
                    data["session_items"] = new object[0]; sync.RemoveItem(localSession, importedLine, "Mistake");
                    Check(server.LastFunction.EndsWith("/correct_session_item") && server.LastBody.Contains(line) && db.Num("SELECT count(*) FROM lines WHERE sale_id=" + cloudSale) == 0, "Cloud correction uses server item ID and removes stale cached items", log);
                    ((Res)((System.Collections.IList)data["sessions"])[0])["status"] = "awaiting_payment"; ((Res)((System.Collections.IList)data["sessions"])[0])["payment_status"] = "pending"; sync.ApplySnapshot(data);
                    // After the snapshot marks the session awaiting_payment with a pending
                    // payment, the local status must still read "open".
                    Check(db.One("SELECT status FROM sessions WHERE cloud_id=" + Database.Q(cloudSession)).S("status") == "open", "Awaiting payment still occupies the place in EXE", log);
                }
            }
        }

        /// <summary>
        /// Fake HTTP handler: it returns the stored snapshot for desktop_sync and records every
        /// other request, failing those with a P0001 error body while Reject is set.
        /// </summary>
        sealed class Server : HttpMessageHandler {
            public object Snapshot; public bool Reject; public string LastFunction, LastBody;
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken token) {
                // Only the URL path is used, and requests are told apart by their ending.
                string function = request.RequestUri.AbsolutePath;
                string body = await request.Content.ReadAsStringAsync();
                bool sync = function.EndsWith("/desktop_sync");
                // Sync requests are not recorded, so a sync that follows an RPC does not overwrite
                // what the tests inspect.
                if (!sync) { LastFunction = function; LastBody = body; }
                // Reject never affects desktop_sync, so the snapshot stays readable while other
                // calls fail.
                HttpStatusCode status = Reject && !sync ? HttpStatusCode.BadRequest : HttpStatusCode.OK;
                // Responses are the P0001 error JSON for a refused RPC, the serialized Snapshot
                // for sync, or "{}" otherwise.
                return new HttpResponseMessage(status) { Content = new StringContent(Reject && !sync ? "{\"code\":\"P0001\",\"message\":\"Операция отклонена\"}" : sync ? new JavaScriptSerializer().Serialize(Snapshot) : "{}") };
            }
        }
    }
}
