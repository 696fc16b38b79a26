/*
 * Self-test routine that adds a PASS line to the log for each passing check and throws on the
 * first failure. It checks address validation directly, then uses a fresh SQLite database in a
 * unique temp folder with a ClubService. An empty python.exe file there passes the interpreter
 * path check. The steps depend on order: owner setup, places, network settings, tariff, shift and
 * an open session come first. Then a cashier login tests the permission checks, and the owner logs
 * back in before the audit count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace ZalmeRia
{
    public static class ConsoleNetworkTests
    {
        private static void Check(bool ok, string title, List<string> log)
        {
            if (!ok) throw new Exception("FAIL: " + title);
            log.Add("PASS: " + title);
        }

        /// <summary>
        /// Passes when the action throws any exception at all, so it cannot tell a permission
        /// refusal from a validation error.
        /// </summary>
        private static void Reject(System.Action action, string title, List<string> log)
        {
            bool failed = false;
            try { action(); } catch { failed = true; }
            Check(failed, title, log);
        }

        public static void Run(List<string> log)
        {
            // Covers a public address, loopback, a broadcast-style last byte, a host name and an
            // IPv6 address.
            string[] hosts = new string[] { "8.8.8.8", "127.0.0.1", "192.168.1.255", "example.org", "::1" };
            for (int i = 0; i < hosts.Length; i++)
            {
                string h = hosts[i];
                Reject(delegate { ConsoleNetwork.Address(h); }, "PS rejects non-local host " + h, log);
            }
            Check(ConsoleNetwork.Address("192.168.1.50") == "192.168.1.50", "PS accepts LAN/Wi-Fi IPv4", log);
            string root = Path.Combine(Path.GetTempPath(), "ZalmeRia-console-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(root);
            string python = Path.Combine(root, "python.exe");
            // An empty file is enough because Run checks only that it exists and what it is named.
            File.WriteAllText(python, "");
            using (Database db = new Database(Path.Combine(root, "club.sqlite")))
            {
                ClubService s = new ClubService(db);
                s.Setup("Owner", "owner", "password123", "Club", "T");
                s.SavePlace(0, "PS 1", "PS", "", "ready");
                s.SavePlace(0, "PS 2", "PS", "", "ready");
                s.SaveConsoleNetwork(1, "192.168.1.50", "lan", "", python, true, "payment", 120);
                Check(s.ConsoleSetting(1, "transport", "") == "lan" && db.One("SELECT * FROM places WHERE id=1").S("sleep_endpoint") == "psremote://192.168.1.50", "LAN settings connect to existing delayed sleep queue", log);
                Reject(delegate { s.SaveConsoleNetwork(2, "192.168.1.50", "wifi", "", python, true, "payment", 120); }, "Same PS cannot control two gaming places", log);
                // A delay of -1 must fail, and the following check expects the earlier LAN
                // transport to remain stored.
                Reject(delegate { s.SaveConsoleNetwork(1, "192.168.1.50", "wifi", "", python, true, "payment", -1); }, "Invalid delay rejected atomically", log);
                Check(s.ConsoleSetting(1, "transport", "") == "lan", "Invalid settings preserve previous LAN settings", log);
                // Switches place 1 to Wi-Fi in manual mode with sleep off; the check expects
                // sleep_enabled to be 0.
                s.SaveConsoleNetwork(1, "192.168.1.50", "wifi", "", python, false, "manual", 0);
                Check(s.ConsoleSetting(1, "transport", "") == "wifi" && db.Num("SELECT sleep_enabled FROM places WHERE id=1") == 0, "Manual Wi-Fi control independent from automatic sleep", log);
                s.SaveTariff(0, "Hourly", 100000, 60);
                s.OpenShift(0);
                // Opens a session on place 1 so that the standby request below is expected to be
                // refused before any process is started.
                s.StartOpen(1, 1, "", 1, "", 0);
                Reject(delegate { s.RunConsoleNetwork(1, "standby"); }, "Active game blocks manual standby before network access", log);
                Reject(delegate { s.RunConsoleNetwork(1, "arbitrary"); }, "PS rejects unknown command", log);
                s.SaveUser(0, "Cashier", "cashier", "password123", "cashier", true);
                // From here on, calls run as the cashier until the owner logs back in.
                s.Login("cashier", "password123");
                Reject(delegate { s.SaveConsoleNetwork(1, "192.168.1.50", "lan", "", python, true, "payment", 0); }, "Cashier cannot change pairing/network settings", log);
                Reject(delegate { s.RunConsoleNetwork(1, "standby"); }, "Cashier cannot interrupt an active game", log);
                s.Login("owner", "password123");
                // Expects at least two audit rows for the settings saves made above.
                Check(db.Num("SELECT count(*) FROM audit WHERE action='Настройки управления PS'") >= 2, "Network changes recorded in action history", log);
            }
        }
    }
}
