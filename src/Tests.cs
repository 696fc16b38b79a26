/*
 * Runs the whole regression suite against a fresh SQLite file in a unique temp folder. The main
 * block drives ClubService through one club day: setup, staff, catalog, shift, a timed session
 * with goods, checkout, refund, expense, bookings and shift close. It then checks cashier
 * permissions, reopens the file to confirm persistence, integrity and backup, and runs every other
 * suite with the shared log. The log is written to the output path in both outcomes; Run returns 0
 * when all pass and 1 on the first exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalmeRia
{
    public static class Tests
    {
        /// <summary>
        /// Shared by Check and by each suite's Run. It is never cleared, so repeated runs keep
        /// appending.
        /// </summary>
        static List<string> log = new List<string>();

        static void Check(bool value, string name)
        {
            if (!value) throw new Exception("FAIL: " + name);
            log.Add("PASS: " + name);
        }

        /// <summary>
        /// Passes only if the action throws; if it returns normally, Check throws.
        /// </summary>
        static void Reject(Action a, string name)
        {
            bool failed = false; try { a(); } catch { failed = true; }
            Check(failed, name);
        }

        public static int Run(string output)
        {
            var folder = Path.Combine(Path.GetTempPath(), "ZalmeRia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "club.sqlite");
            try
            {
                long sid;
                using (var db = new Database(path))
                {
                    // Compares the local_day SQL function on the current time with today's date
                    // from the machine clock.
                    Check(db.One("SELECT local_day(" + ClubService.Now + ") AS day").S("day") == System.DateTime.Now.ToString("yyyy-MM-dd"), "Local report dates match Windows timezone");
                    var service = new ClubService(db);
                    Check(db.Num("SELECT count(*) FROM places") == 0 && db.Num("SELECT count(*) FROM products") == 0 && db.Num("SELECT count(*) FROM tariffs") == 0 && db.Num("SELECT count(*) FROM users") == 0 && db.Num("SELECT count(*) FROM methods") == 0, "First run has no seeded users, places, tariffs, products or payment methods");
                    service.Setup("Test Owner", "owner", "test-pass-123", "Test Club", "T");
                    Reject(() => service.Login("owner", "wrong"), "Incorrect password rejected");
                    service.SaveUser(0, "Test Cashier", "cashier", "test-pass-123", "cashier", true);
                    // User 2 is the cashier just saved; this PIN is what OpenShiftWithPin accepts
                    // later.
                    service.SetPin(2, "123456");
                    service.SavePlace(0, "Test ' room", "custom", "", "ready");
                    service.SavePlace(0, "Second", "custom", "", "ready");
                    // At 120000 minor units per 60 minutes, a 60-minute start costs 120000 and a
                    // 30-minute extension raises it to 180000.
                    service.SaveTariff(0, "Hourly", 120000, 60);
                    service.SaveProduct(0, "Test product", "category", "unit", 20000, 8000, true, 2);
                    service.SaveProduct(0, "Test service", "category", "unit", 10000, 0, false, 0);
                    service.SaveMethod("Cash", true);
                    service.SaveMethod("Card", false);
                    // Product 1 starts with 10 in stock; product 2 was saved with stock tracking
                    // off.
                    service.Stock(1, 10, "Initial");
                    Reject(() => service.Start(1, 1, 60, "", 1, 0), "Session requires open shift");
                    service.OpenShift(100000);
                    Reject(() => service.OpenShift(0), "Duplicate shift rejected");
                    sid = service.Start(1, 1, 60, "Guest", 2, 0);
                    Check(service.Session(sid).N("amount") == 120000, "Hourly price exact minor units");
                    Reject(() => service.Start(1, 1, 30, "", 1, 0), "Occupied place rejected");
                    service.Extend(sid, 30);
                    Check(service.Session(sid).N("amount") == 180000, "Extension updates time and amount");
                    // Two of product 1 at 20000 take stock from 10 to 8 and add 40000 to the
                    // session.
                    service.AddLine(sid, 1, 2);
                    Check(db.Num("SELECT stock FROM products WHERE id=1") == 8, "Stock deducted from session order");
                    Reject(() => service.AddLine(sid, 1, 20), "Oversell rejected");
                    Check(db.Num("SELECT stock FROM products WHERE id=1") == 8, "Failed order preserves stock");
                    service.Pause(sid);
                    Check(service.Session(sid).N("paused") == 1, "Pause persisted");
                    service.Pause(sid);
                    Check(service.Session(sid).N("paused") == 0, "Resume persisted");
                    service.Transfer(sid, 2);
                    Check(service.Session(sid).N("place_id") == 2, "Transfer preserves session");
                    Reject(() => service.Checkout(sid, 0, 0, 0, "", 1, 1, 0, 0, false), "Incorrect payment rejected");
                    Check(service.Session(sid).S("status") == "open" && db.Num("SELECT count(*) FROM sales") == 0, "Rejected checkout is atomic");
                    // 180000 for time plus 40000 for goods, minus a 10000 discount, gives 210000.
                    // It is paid as 100000 on method 1 (Cash) and 110000 on method 2 (Card).
                    var sale = service.Checkout(sid, 0, 0, 10000, "Discount test", 1, 100000, 2, 110000, false);
                    Check(db.Num("SELECT total FROM sales WHERE id=" + sale) == 210000, "Discount and mixed payment total");
                    // An opening of 100000 plus the 100000 cash share gives 200000; the card share
                    // is not counted.
                    Check(service.Expected(1) == 200000, "Cash shift excludes card portion");
                    Reject(() => service.Checkout(sid, 0, 0, 0, "", 1, 220000, 0, 0, false), "Double checkout rejected");
                    service.Refund(sale, "Test return");
                    // The refund returns both units (8 back to 10) and the cash share, so expected
                    // cash falls back to 100000.
                    Check(db.Num("SELECT stock FROM products WHERE id=1") == 10 && service.Expected(1) == 100000, "Refund restores stock and cash");
                    Reject(() => service.Refund(sale, "again"), "Double refund rejected");
                    service.Expense("Test expense", 5000, 1, "Test");
                    // 100000 minus the 5000 expense gives 95000.
                    Check(service.Expected(1) == 95000, "Expense reduces expected cash");
                    var now = ClubService.Now;
                    // Books place 1 from now+3600 to now+7200. A 90-minute start would end at
                    // now+5400 inside it. The 10-minute session ends at now+600, and extending it
                    // by 90 would reach now+6000.
                    service.Book(1, now + 3600, now + 7200, "Booked", "123", "");
                    Reject(() => service.Book(1, now + 4000, now + 8000, "Overlap", "", ""), "Overlapping booking rejected");
                    Reject(() => service.Start(1, 1, 90, "", 1, 0), "Session cannot overlap booking");
                    sid = service.Start(1, 1, 10, "Persist", 1, 0);
                    Reject(() => service.Extend(sid, 90), "Extension cannot overlap booking");
                    // Counting exactly 95000 leaves a difference of 0 from the expected cash.
                    service.CloseShift(95000);
                    Check(db.Num("SELECT actual-expected FROM shifts WHERE id=1") == 0, "Shift closes with exact reconciliation");
                    // The next rejections run as the cashier, whose role blocks these owner
                    // actions.
                    service.Login("cashier", "test-pass-123");
                    Reject(() => service.SaveTariff(0, "Unauthorized", 100, 60), "Cashier cannot edit tariffs");
                    Reject(() => service.Pause(sid), "Cashier cannot pause");
                    Reject(() => service.Stock(1, 1, "Unauthorized"), "Cashier cannot change stock");
                    Reject(() => service.SaveUser(0, "X", "x", "password1", "owner", true), "Cashier cannot create owner");
                    Reject(() => service.Refund(sale, "Unauthorized"), "Cashier cannot refund");
                    Reject(() => service.OpenShift(0), "Cashier shift requires PIN");
                    Reject(() => service.OpenShiftWithPin(0, "000000"), "Wrong shift PIN rejected");
                    service.OpenShiftWithPin(0, "123456");
                    // Three units of service product 2 at 10000 make 30000, paid on Card; its
                    // stock stays 0 because it is not tracked.
                    service.Checkout(0, 2, 3, 0, "", 2, 30000, 0, 0, false);
                    Check(db.Num("SELECT stock FROM products WHERE id=2") == 0, "Service sale does not track stock");
                    // 11 units exceed the 10 in stock. The sales count stays 2: the refunded first
                    // sale and the service sale.
                    Reject(() => service.Checkout(0, 1, 11, 0, "", 1, 220000, 0, 0, false), "Standalone oversell rejected atomically");
                    Check(db.Num("SELECT count(*) FROM sales") == 2, "Failed standalone sale does not leave receipt");
                    service.CloseShift(0);
                    service.Login("owner", "test-pass-123");
                    service.OpenShift(0);
                    // The place 2 booking starts at now+1000, after the 10-minute session ends at
                    // now+600, so the transfer fits.
                    service.Book(2, now + 1000, now + 2000, "Future", "", "");
                    service.Transfer(sid, 2);
                    Check(service.Session(sid).N("place_id") == 2, "Transfer before future booking succeeds");
                }
                using (var reopened = new Database(path))
                {
                    var service = new ClubService(reopened);
                    service.Login("owner", "test-pass-123");
                    // The session saved with an end 600 seconds ahead must still be in the future
                    // after reopening.
                    Check(service.Session(sid).N("ends") > ClubService.Now, "Active timer survives reopen");
                    Check(reopened.One("PRAGMA integrity_check").Values.First() == "ok", "SQLite integrity check");
                    var backup = Path.Combine(folder, "backup.sqlite");
                    reopened.Backup(backup);
                    using (var backupDb = new Database(backup))
                        Check(backupDb.Num("SELECT count(*) FROM sales") == reopened.Num("SELECT count(*) FROM sales"), "SQLite backup preserves committed sales");
                }
                // The remaining suites append to the same log; an exception in any of them skips
                // the rest and goes to the catch.
                CustomerTests.Run(log);
                CustomerCloudTests.Run(log);
                ReportExport.Test(log);
                CabinAudioTests.Run(log);
                PasswordTests.Run(log);
                DesktopRegressionTests.Run(log);
                CleaningRetirementTests.Run(log);
                ReceiptTests.Run(log);
                ConsoleNetworkTests.Run(log);
                PackageTests.Run(log);
                SubscriptionTests.Run(log);
                SessionTests.Run(log);
                WorkflowTests.Run(log);
                PinTests.Run(log);
                CloudTests.Run(log);
                SyncShiftTests.Run(log);
                PaymentMethodTests.Run(log);
                CheckoutSyncTests.Run(log);
                log.Add("ALL TESTS PASSED");
                File.WriteAllLines(output, log);
                return 0;
            }
            catch (Exception ex)
            {
                // The exception text is logged last, so the output file shows which check failed.
                log.Add(ex.ToString());
                File.WriteAllLines(output, log);
                return 1;
            }
        }
    }
}
