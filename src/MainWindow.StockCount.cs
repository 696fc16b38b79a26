/*
 * Drives a stock count sheet through one cloud RPC command and rebuilds countPanel from each
 * reply. Every button it creates calls RunStockCount again with a different action, so navigation,
 * history, starting, per-item counts and confirmation all loop through this one method. countBusy
 * and the disabled panel keep commands from overlapping while a reply is pending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace ZalmeRia;

public partial class MainWindow
{
    // The stock count form that CountWindow opens and RunStockCount fills.
    Form countForm; StackPanel countPanel; TextBlock countMessage; string countClub; bool countBusy;

    // Stock count actions: read, history, start, count, confirm.
    async Task RunStockCount(string action, string sheet, string item, decimal? amount, string seen)
    {
        // A second call while one is in flight is dropped, not queued, so rapid clicks send one
        // command; countBusy is cleared only in finally.
        if (countBusy) return;
        countBusy = true;
        countPanel.IsEnabled = false;
        try
        {
            object reply = await Program.Cloud.AuthenticatedRpc("stock_count_command",
                new { action = action, club = countClub, sheet = sheet, item = item, amount = amount, seen = seen });
            // A single sheet arrives as a dictionary; a null state means no open sheet, while the
            // history reply is an array handled before state is used.
            var state = reply as Dictionary<string, object>;
            countPanel.Children.Clear();
            countMessage.Text = "";
            countPanel.Children.Add(UI.Button("Текущая ревизия", async () => await RunStockCount("read", null, null, null, null)));
            countPanel.Children.Add(UI.Button("История", async () => await RunStockCount("history", null, null, null, null)));
            if (action == "history")
            {
                // Each history entry becomes a button that reads that closed sheet by its id; hid
                // is copied per iteration so each button keeps its own id.
                foreach (Dictionary<string, object> h in (object[])reply)
                {
                    var hid = h["id"].ToString();
                    countPanel.Children.Add(UI.Button(Convert.ToString(h["closed_at"]), async () => await RunStockCount("read", hid, null, null, null)));
                }
                return;
            }
            if (state == null)
            {
                countPanel.Children.Add(UI.Button("Начать ревизию", async () => await RunStockCount("start", null, null, null, null)));
                return;
            }
            var id = Convert.ToString(state["id"]);
            // A sheet with closed_at set is shown read-only, with no save or confirm buttons.
            var done = state["closed_at"] != null;
            countMessage.Text = done ? "Подтверждена: " + state["owner_name"] : "Сохраните факт по каждому пересчитанному товару. Пусто — не считали.";
            foreach (object o in ((IEnumerable<object>)state["lines"]).ToArray())
            {
                var l = (Dictionary<string, object>)o;
                var pid = Convert.ToString(l["product_id"]);
                // The line's version is sent back as seen with the count, so the server receives
                // the version the user was looking at.
                var v = Convert.ToString(l["current_version"]);
                // The difference is actual minus expected, for example 8 counted against 10
                // expected shows -2; it stays a dash until a count is saved.
                countPanel.Children.Add(UI.Text(l["name"] + " · учёт: " + l["expected"] + " " + l["unit"] + " · факт: " + (l["actual"] ?? "—") + " · разница: " + (l["actual"] == null ? "—" : (Convert.ToDecimal(l["actual"]) - Convert.ToDecimal(l["expected"])).ToString()) + " · " + l["counter"], 15, "#FFFFFF"));
                if (!done) countPanel.Children.Add(UI.Button("Сохранить факт: " + l["name"], async () =>
                {
                    var dlg = new Form(countForm, "Фактический остаток: " + l["name"]);
                    var count = dlg.Input("Количество · пусто означает пропустить", Convert.ToString(l["actual"]));
                    dlg.Submit("Применить строку", () => { });
                    if (dlg.ShowDialog() != true) return;
                    decimal value = 0;
                    // A comma is accepted as the decimal separator, so "2,5" parses as 2.5;
                    // AllowDecimalPoint alone rejects a minus sign.
                    var text = count.Text.Trim().Replace(',', '.');
                    if (text != "" && !decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) { countMessage.Text = "Введите количество"; return; }
                    // An empty entry sends a null amount, which the form text describes as
                    // skipping the item.
                    await RunStockCount("count", id, pid, text == "" ? (decimal?)null : value, v);
                }));
            }
            // Only the owner role gets the button that confirms the saved counts.
            if (!done && S.User.S("role") == "owner") countPanel.Children.Add(UI.Button("Подтвердить сохранённые остатки", async () => await RunStockCount("confirm", id, null, null, null)));
        }
        catch (Exception ex)
        {
            countMessage.Text = ex.Message;
            // The retry button appears only if the failure came before the countPanel was rebuilt.
            if (countPanel.Children.Count == 0) countPanel.Children.Add(UI.Button("Повторить", async () => await RunStockCount("read", null, null, null, null)));
        }
        finally { countBusy = false; countPanel.IsEnabled = true; }
    }
}
