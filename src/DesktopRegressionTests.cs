/*
 * Regression checks that need the desktop runtime: a wallpaper load and encode round trip, a
 * single-flight update check, and cancellation of queued console standby jobs. Check throws on the
 * first failed assertion, which stops the run there; otherwise it appends a PASS line to the
 * shared log. Run covers the update and sleep checks, while AppearanceTests is internal and
 * returns its temp folder to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalmeRia
{
    /// <summary>
    /// Assertions that require the desktop runtime.
    /// </summary>
    public static class DesktopRegressionTests
    {
        private static void Check(bool ok, string title, List<string> log)
        {
            if (!ok) throw new Exception("FAIL: " + title);
            log.Add("PASS DESKTOP: " + title);
        }

        /// <summary>
        /// AppearanceTests needs the WPF runtime, so MainWindow.Smoke runs it; SleepTests makes its
        /// own temp folder for its database file.
        /// </summary>
        public static void Run(List<string> log)
        {
            UpdateTests(log);
            SleepTests(log);
        }

        /// <summary>
        /// Writes a one-pixel PNG to a new temp folder, then loads and encodes it. It then
        /// overwrites the file with text to confirm that the loader rejects it while the image
        /// decoded earlier stays valid. The folder is returned, not deleted.
        /// </summary>
        internal static string AppearanceTests(List<string> log)
        {
            var folder = Path.Combine(Path.GetTempPath(), "ZalmeRia-appearance-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            var source = Path.Combine(folder, "wallpaper.png");
            var encoder = new PngBitmapEncoder();
            // A stride of 3 is the byte size of one Rgb24 pixel in a one-pixel-wide row.
            encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(1, 1, 96, 96, PixelFormats.Rgb24, null, new byte[] { 255, 0, 0 }, 3)));
            using (var output = File.Create(source)) encoder.Save(output);
            var image = AppearancePrefs.LoadImage(source);
            var encoded = AppearanceCloud.Encode(source);
            // Even from a PNG source, the encoded form must be a JPEG data URI of at most 400000
            // characters.
            Check(encoded.StartsWith("data:image/jpeg;base64,") && encoded.Length <= 400000,
                "Wallpaper converts to bounded shared JPEG", log);
            Check(AppearanceCloud.Encode("") == "",
                "Default wallpaper reset serializes without a local path", log);
            // A displayed wallpaper must not keep its bitmap share-locked after loading.
            using (var stream = new FileStream(source, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Check(stream.Length > 0, "Displayed wallpaper releases file for replacement", log);
            // The overwrite only succeeds if nothing still holds the file, and its invalid content
            // must then make LoadImage throw.
            File.WriteAllText(source, "not an image");
            var rejected = false;
            try { AppearancePrefs.LoadImage(source); }
            catch { rejected = true; }
            Check(rejected, "Corrupt wallpaper rejected before saving", log);
            // The image loaded before the overwrite must still be frozen and one pixel wide.
            Check(image.IsFrozen && image.PixelWidth == 1, "Decoded wallpaper remains usable after replacement", log);
            return folder;
        }

        /// <summary>
        /// Twenty parallel calls race on TryBeginCheck and exactly one may win; after EndCheck a
        /// new check must be accepted, so EndCheck is what frees the slot.
        /// </summary>
        private static void UpdateTests(List<string> log)
        {
            int accepted = 0;
            Parallel.For(0, 20, i => { if (Updates.TryBeginCheck()) Interlocked.Increment(ref accepted); });
            Check(accepted == 1, "Concurrent update requests start exactly one check", log);
            Updates.EndCheck();
            Check(Updates.TryBeginCheck(), "Update check can retry after completion", log);
            Updates.EndCheck();
        }

        /// <summary>
        /// Builds a fresh database with one place, one tariff and an open shift, and queues a
        /// standby job by finishing a session while sleep fires on 'finish' with zero delay. It
        /// then checks that disabling sleep, or archiving the place, cancels the job instead of
        /// calling the sender.
        /// </summary>
        private static void SleepTests(List<string> log)
        {
            var folder = Path.Combine(Path.GetTempPath(), "ZalmeRia-sleep-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // The database is disposed when the method ends; the temp folder is left in place.
            using var db = new Database(Path.Combine(folder, "sleep.sqlite"));
            int sent = 0;
            var service = new ClubService(db);
            service.Setup("Owner", "owner", "password123", "Club", "T");
            service.SavePlace(0, "PS 1", "PS", "", "ready");
            service.SaveTariff(0, "Hour", 100000, 60);
            service.OpenShift(0);
            service.SetSleepSettings(1, true, "finish", 0, "http://127.0.0.1:9999/standby");
            var session = service.StartOpen(1, 1, "", 1, "", 0);
            service.Finish(session);
            service.SetSleepSettings(1, false, "finish", 0, "http://127.0.0.1:9999/standby");
            // The sender counts its calls and reports success, so any delivery would leave sent
            // above 0.
            service.ProcessSleepJobs((url, key) => { sent++; return true; });
            Check(sent == 0 && db.Num("SELECT count(*) FROM console_jobs WHERE status='cancelled'")==1,
                "Disabling automatic standby cancels queued command", log);
            service.SetSleepSettings(1, true, "finish", 0, "http://127.0.0.1:9999/standby");
            // Sets the cancelled job back to pending with sleep enabled again, so only the
            // inactive place should stop it from being sent.
            db.Run("UPDATE console_jobs SET status='pending'");
            db.Run("UPDATE places SET active=0 WHERE id=1");
            service.ProcessSleepJobs((url, key) => { sent++; return true; });
            Check(sent == 0 && db.Num("SELECT count(*) FROM console_jobs WHERE status='cancelled'")==1,
                "Archived place never receives queued standby", log);
        }
    }
}
