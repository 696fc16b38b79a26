// Runs the program's self-test (ZalmeRia.Tests.Run) under Mono, where Program.Main cannot start
// because it names WPF types, then the PS control check through the console helper. Prints the
// log and a closing "N passed, M failed" line.
using System;
using System.IO;
using System.Linq;
using ZalmeRia;

static class SelfTestHost
{
    static int Main(string[] args)
    {
        string output = args.Length > 0 ? args[0] : "test-results.txt";
        int code = ZalmeRia.Tests.Run(output);
        string[] log = File.ReadAllLines(output);
        foreach (string line in log) Console.WriteLine(line);
        int passed = log.Count(l => l.StartsWith("PASS"));
        // Tests.Run stops at the first failure, which it logs as an exception.
        int failed = code == 0 ? 0 : 1;
        if (ConsoleControl(args.Length > 1 ? args[1] : "python.exe")) passed++; else failed++;
        Console.WriteLine(passed + " passed, " + failed + " failed");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// PS control over LAN, in the order the hall and the standby queue call it: the console helper
    /// in the program folder wakes the console, a paid session's queued standby goes out through
    /// its psremote endpoint, and status reports each state.
    /// </summary>
    static bool ConsoleControl(string python)
    {
        const string title = "PS over LAN: wake, status, standby queued after payment";
        string folder = Path.Combine(Path.GetTempPath(), "ZalmeRia-console-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        try
        {
            using (Database db = new Database(Path.Combine(folder, "club.sqlite")))
            {
                ClubService s = new ClubService(db);
                s.Setup("Owner", "owner", "password123", "Club", "T");
                s.SavePlace(0, "PS 1", "PS", "", "ready");
                s.SaveTariff(0, "Hour", 100000, 60);
                s.OpenShift(0);
                s.SaveConsoleNetwork(1, "192.168.1.50", "lan", "", python, true, "payment", 0);
                s.RunConsoleNetwork(1, "wake");
                bool on = s.RunConsoleNetwork(1, "status").EndsWith("включена");
                long session = s.StartOpen(1, 1, "", 1, "", 0);
                s.Finish(session);
                s.Checkout(session, 0, 0, 0, "", 1, s.Session(session).N("amount"), 0, 0, false);
                s.ProcessSleepJobs(s.SendConsoleSleep);
                bool done = db.One("SELECT * FROM console_jobs WHERE session_id=" + session).S("status") == "done";
                bool standby = s.RunConsoleNetwork(1, "status").EndsWith("в режиме покоя");
                if (!on || !done || !standby) throw new Exception("on=" + on + ", job done=" + done + ", standby=" + standby);
            }
            Console.WriteLine("PASS: " + title);
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine("FAIL: " + title + ": " + e.Message);
            return false;
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
