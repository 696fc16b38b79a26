/*
 * Tests how shift records from a cloud snapshot merge into the local SQLite cache. Run builds
 * snapshots from plain dictionaries, applies them through CloudSync on a throwaway database, and
 * checks with direct SQL that the cached open shift is closed, its successor opened, sales keep
 * their shift ID, and reapplying, reordering or reopening adds no rows. Check throws on the first
 * failure, so no later check runs after one fails.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalmeRia
{
    public static class SyncShiftTests
    {
        /// <summary>
        /// A null end makes the shift open; any other end marks it closed and is stored as
        /// closed_at.
        /// </summary>
        static Dictionary<string, object> Shift(string id, string end)
        {
            return new Dictionary<string, object> { { "id", id }, { "status", end == null ? "open" : "closed" }, { "opened_at", "2026-09-26T09:00:00Z" }, { "closed_at", end }, { "opening_cash", 100m }, { "closing_cash", 125m } };
        }

        static Dictionary<string, object> Snapshot(params object[] shifts)
        {
            return new Dictionary<string, object> { { "shifts", shifts } };
        }

        static void Check(bool ok, string message, List<string> log)
        {
            if (!ok) throw new Exception("FAIL SYNC: " + message);
            log.Add("PASS SYNC: " + message);
        }

        public static void Run(List<string> log)
        {
            var path = Path.Combine(Path.GetTempPath(), "ZalmeRia-shift-sync-" + Guid.NewGuid().ToString("N") + ".sqlite");
            var previous = Guid.NewGuid().ToString();
            var successor = Guid.NewGuid().ToString();
            using (var db = new Database(path))
            {
                var owner = new ClubService(db);
                owner.Setup("Owner", "owner", "password123", "Club", "T");
                var sync = new CloudSync(db, null);
                // Seeds the cache with the previous shift still open, so a local row exists to be
                // superseded.
                sync.ApplySnapshot(Snapshot(Shift(previous, null)));
                // Keeps the local integer ID so later checks can show it never changes.
                var local = db.Num("SELECT id FROM shifts WHERE closed IS NULL");
                db.Run("INSERT INTO sales(shift_id,user_id,created,gaming,goods,cost,discount,total,reason) VALUES(" + local + ",1,1,100,0,0,0,100,'fixture')");
                // The open successor comes before the closed previous shift, an order that would
                // hit the single-open-shift constraint if rows were written in list order.
                var synchronized = Snapshot(Shift(successor, null), Shift(previous, "2026-09-26T12:00:00Z"));
                sync.ApplySnapshot(synchronized);
                Check(db.Num("SELECT count(*) FROM shifts WHERE closed IS NULL") == 1, "Newest-first snapshot replaces cached open shift without unique conflict", log);
                Check(db.One("SELECT cloud_id FROM shifts WHERE closed IS NULL").S("cloud_id") == successor, "Correct successor remains open", log);
                // 1790424000 is the snapshot's close time as Unix seconds, so the closing time
                // comes from the server, not the local clock.
                Check(db.Num("SELECT closed FROM shifts WHERE id=" + local) == 1790424000, "Previous shift uses exact server close timestamp", log);
                Check(db.Num("SELECT shift_id FROM sales") == local && db.Num("SELECT total FROM sales") == 100, "Historical receipt and shift IDs remain intact", log);
                sync.ApplySnapshot(synchronized);
                Check(db.Num("SELECT count(*) FROM shifts") == 2, "Repeated synchronization does not duplicate shifts", log);
                sync.ApplySnapshot(Snapshot(Shift(previous, "2026-09-26T12:00:00Z"), Shift(successor, null)));
                Check(db.Num("SELECT count(*) FROM shifts WHERE closed IS NULL") == 1, "Snapshot order does not affect result", log);
                // With the successor open, inserting a second open shift directly must fail.
                var rejected = false; try { db.Run("INSERT INTO shifts(user_id,opened,opening) VALUES(1,1,0)"); } catch { rejected = true; }
                Check(rejected, "Single open shift constraint remains enforced", log);
            }
            // A new Database on the same file applies the snapshot again and must still hold two
            // shifts.
            using (var reopened = new Database(path)) { new CloudSync(reopened, null).ApplySnapshot(Snapshot(Shift(successor, null), Shift(previous, "2026-09-26T12:00:00Z"))); Check(reopened.Num("SELECT count(*) FROM shifts") == 2, "Reopening existing cache remains idempotent", log); }
        }
    }
}
