// Runs the program's self-test (ZalmeRia.Tests.Run) under Mono, where Program.Main cannot start
// because it names WPF types. Prints the log and a closing "N passed, M failed" line.
using System;
using System.IO;
using System.Linq;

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
        Console.WriteLine(passed + " passed, " + failed + " failed");
        return code;
    }
}
