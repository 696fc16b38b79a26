/*
 * Checks that a console's address is a private IPv4 LAN address, then runs an external Python
 * script with one of three commands against that address and turns the script's JSON reply into a
 * status message. Run first normalizes the host through Address, checks the command and the
 * interpreter and script paths, and quotes the free-text arguments through Arg. It then starts the
 * process, drains both output streams while waiting a bounded time, and accepts the reply only if
 * the JSON says ok and the exit code is zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZalmeRia
{
    public static class ConsoleNetwork
    {
        public static string Address(string host)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                throw new Exception("Укажите локальный IPv4-адрес PS.");
            byte[] a = ip.GetAddressBytes();
            bool privateRange = a[0] == 10 || (a[0] == 172 && a[1] >= 16 && a[1] <= 31) || (a[0] == 192 && a[1] == 168);
            if (!privateRange || a[3] == 0 || a[3] == 255) throw new Exception("Нужен адрес PS в локальной сети, например 192.168.1.50.");
            return ip.ToString();
        }

        public static string DefaultPython
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalmeRiaManager", "console-runtime", "Scripts", "python.exe"); }
        }

        private static string Arg(string value)
        {
            // The value is wrapped in double quotes below, so an embedded quote would end the
            // argument early; line breaks are refused too.
            if ((value ?? "").IndexOf('"') >= 0 || (value ?? "").IndexOf('\r') >= 0 || (value ?? "").IndexOf('\n') >= 0)
                throw new Exception("Недопустимый символ в настройках PS.");
            return "\"" + value + "\"";
        }

        public static string Run(string python, string host, string profile, string command)
        {
            host = Address(host);
            string[] commands = new string[] { "status", "wake", "standby" };
            bool knownCommand = false;
            // The match is exact and case-sensitive, so "Status" is rejected.
            for (int k = 0; k < commands.Length; k++) if (command == commands[k]) { knownCommand = true; break; }
            if (!knownCommand) throw new Exception("Неизвестная команда PS.");
            // The file must exist and be named python.exe, compared case-insensitively.
            if (!File.Exists(python) || !string.Equals(Path.GetFileName(python), "python.exe", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Установите модуль LAN/Wi-Fi через setup-console.ps1 и укажите python.exe.");
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "console-network", "ps_console.py");
            if (!File.Exists(script)) throw new Exception("В папке программы отсутствует console-network/ps_console.py. Распакуйте весь архив.");
            // Only the script path and profile need quoting; the command comes from the fixed list
            // and the host is a dotted IPv4 string, so neither contains spaces.
            ProcessStartInfo start = new ProcessStartInfo(python, Arg(script) + " " + command + " " + host + " --user " + Arg(profile ?? "")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            using (Process p = Process.Start(start))
            {
                // Both streams are read asynchronously before waiting, so a child that fills one
                // pipe cannot stall while the parent blocks on the other.
                Task<string> standardOutput = p.StandardOutput.ReadToEndAsync();
                Task<string> standardError = p.StandardError.ReadToEndAsync();
                // The timeout is 100000 ms, or 100 seconds; the process is killed before the
                // exception is thrown.
                if (!p.WaitForExit(100000)) { p.Kill(); throw new Exception("PS не подтвердила команду за отведённое время. Проверьте приставку."); }
                string output = standardOutput.GetAwaiter().GetResult();
                // Standard error is awaited so the read completes, but its text is discarded.
                standardError.GetAwaiter().GetResult();
                Dictionary<string, object> result;
                try { result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output); }
                catch { throw new Exception("Модуль PS не вернул корректный ответ. Проверьте установку."); }
                // A reply with ok false or a non-zero exit code fails, using the script's own
                // message when one is present.
                if (result == null || !result.ContainsKey("ok") || !Convert.ToBoolean(result["ok"]) || p.ExitCode != 0)
                    throw new Exception(result != null && result.ContainsKey("message") ? Convert.ToString(result["message"]) : "Команда PS не подтверждена.");
                string message = Convert.ToString(result["message"]);
                // Only a status reply that explicitly reports paired as false gets the pairing
                // note appended.
                if (command == "status" && result.ContainsKey("paired") && !Convert.ToBoolean(result["paired"])) message += " · требуется сопряжение";
                return message;
            }
        }
    }
}
