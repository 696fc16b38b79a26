/*
 * A WPF window that lists tournaments from the shared store, shows the selected tournament's
 * entrants and bracket, and offers the actions allowed by its status. Load reads tournaments,
 * entries and matches through TournamentRows and rebuilds the content panel from scratch. Changes
 * go through TournamentCommand, either directly via Command or from a dialog via Submit, and both
 * reload afterwards. The busy flag guards against overlapping loads and commands and blocks
 * closing. The selected id feeds Payload, and the entries list lets Player turn ids into names, so
 * names are only right after Load has filled entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZalmeRia
{
    public sealed class TournamentWindow : Window
    {
        private readonly CustomerStore store;
        private readonly StackPanel panel = new StackPanel { Margin = new Thickness(24) };
        private readonly StackPanel content = new StackPanel();
        private readonly TextBlock status = UI.Text("", 14, "#CED7E6");
        /// <summary>
        /// Items are id-to-label pairs, so SelectedValue is a tournament id and the label is shown.
        /// </summary>
        private readonly ComboBox select = new ComboBox { DisplayMemberPath = "Value", SelectedValuePath = "Key" };
        private List<Row> tournaments = new List<Row>();
        /// <summary>
        /// Entries of the selected tournament in registration order; Player looks names up here.
        /// </summary>
        private List<Row> entries = new List<Row>();
        /// <summary>
        /// While true, Load, Command and selection reloads return at once, the panel is disabled
        /// and the window cannot close.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Id of the shown tournament; when empty, Load picks the one with the latest starts_at.
        /// </summary>
        private string selected = "";

        public TournamentWindow(Window owner, CustomerStore store)
        {
            this.store = store;
            Owner = owner;
            Title = "Турниры";
            Width = 850;
            Height = 780;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Style = (Style)Application.Current.FindResource(typeof(Window));
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            panel.Children.Add(UI.Text("Турниры", 28, "#FFFFFF"));
            panel.Children.Add(UI.Text("Сетка на выбывание · от 2 до 64 участников · общие данные сайта", 14, "#CED7E6"));
            panel.Children.Add(status);
            panel.Children.Add(UI.Button("Обновить", async () => await Load(), false));
            panel.Children.Add(UI.Button("Создать турнир", () => Create(), true));
            panel.Children.Add(select);
            panel.Children.Add(content);
            // Load itself sets ItemsSource and SelectedValue, which raises this event while busy
            // is true; the check keeps that from starting a nested reload.
            select.SelectionChanged += async (s, e) => { if (!busy) { selected = Convert.ToString(select.SelectedValue); await Load(); } };
            Loaded += async (s, e) => await Load();
            Closing += (s, e) => { if (busy) e.Cancel = true; };
        }

        /// <summary>
        /// Status codes other than the four known ones are shown as they are.
        /// </summary>
        private static string State(string s)
        {
            switch (s) { case "registration": return "Регистрация"; case "running": return "Идёт"; case "finished": return "Завершён"; case "cancelled": return "Отменён"; default: return s; }
        }

        /// <summary>
        /// Any id not among the entries, including an empty slot, shows as the waiting-for-opponent
        /// text, so an unfilled player2 reads as a pending pairing.
        /// </summary>
        private string Player(string id)
        {
            var row = entries.FirstOrDefault(r => r.S("id") == id);
            return row == null ? "Ожидает соперника" : row.S("name");
        }

        private Dictionary<string, object> Payload() =>
            new Dictionary<string, object> { { "tournament_id", selected } };

        /// <summary>
        /// Rebuilds the whole view: tournament list, header, status-dependent buttons and the
        /// bracket grouped by round.
        /// </summary>
        private async Task Load()
        {
            if (busy) return;
            busy = true;
            panel.IsEnabled = false;
            // The old content is cleared first, so neither a failed load nor an unknown tournament
            // leaves stale buttons on screen.
            content.Children.Clear();
            status.Text = "Загрузка…";
            try
            {
                tournaments = await store.TournamentRows("tournaments", "");
                // starts_at values are compared as strings, both for the default choice and for
                // the list order.
                if (string.IsNullOrEmpty(selected) && tournaments.Count > 0)
                    selected = tournaments.OrderByDescending(r => r.S("starts_at")).First().S("id");
                select.ItemsSource = tournaments.OrderByDescending(r => r.S("starts_at")).Select(r => new KeyValuePair<string,string>(r.S("id"), r.S("name") + " · " + State(r.S("status")))).ToList();
                select.SelectedValue = selected;
                var current = tournaments.FirstOrDefault(r => r.S("id") == selected);
                // With no tournaments, or a selected id that no longer exists, the content stays
                // empty.
                if (current == null) { status.Text = "Данные обновлены."; return; }
                // Ordering by created_at and then id matches the registration-order pairing the
                // hint text describes.
                entries = (await store.TournamentRows("tournament_entries", selected)).OrderBy(r => r.S("created_at")).ThenBy(r => r.S("id")).ToList();
                var matches = await store.TournamentRows("tournament_matches", selected);
                content.Children.Add(UI.Text(current.S("name") + " · " + current.S("game"), 23, "#FFFFFF"));
                content.Children.Add(UI.Text(State(current.S("status")) + " · участников: " + entries.Count + " · взнос: " + current.S("entry_fee") + " ₸", 14, "#CED7E6"));
                if (current.S("status") == "finished")
                    content.Children.Add(UI.Text("Победитель: " + Player(current.S("winner_id")), 22, "#FFFFFF"));
                if (current.S("status") == "registration")
                {
                    content.Children.Add(UI.Button("Добавить участника", () => AddEntry(), false));
                    foreach (var entry in entries)
                    { content.Children.Add(UI.Button("Убрать: " + entry.S("name"), async () => { if (MessageBox.Show(this, "Убрать участника «" + entry.S("name") + "»?", "Участник", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; var body = Payload(); body["entry_id"] = entry.S("id"); await Command("remove_entry", body); }, false)); }
                    content.Children.Add(UI.Text("Пары формируются по порядку регистрации. После старта состав и результаты нельзя редактировать.", 14, "#CED7E6"));
                    var start = UI.Button("Сформировать сетку и начать", async () => { if (MessageBox.Show(this, "Закрыть регистрацию и начать турнир?", "Начало турнира", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; await Command("start_tournament", Payload()); }, true);
                    // A bracket needs at least two entrants, so start stays disabled below that.
                    start.IsEnabled = entries.Count >= 2;
                    content.Children.Add(start);
                }
                if (current.S("status") == "registration" || current.S("status") == "running")
                    content.Children.Add(UI.Button("Отменить турнир", async () => { if (MessageBox.Show(this, "Отменить турнир? Возобновить его будет нельзя.", "Отмена турнира", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; await Command("cancel_tournament", Payload()); }, false));
                // Sorting before grouping keeps groups in ascending round order and matches by
                // position within each round.
                foreach (var group in matches.OrderBy(r => r.N("round")).ThenBy(r => r.N("position")).GroupBy(r => r.N("round")))
                {
                    content.Children.Add(UI.Text("Раунд " + group.Key, 21, "#FFFFFF"));
                    foreach (var match in group)
                    {
                        content.Children.Add(UI.Text(Player(match.S("player1")) + " — " + Player(match.S("player2")), 17, "#FFFFFF"));
                        if (match.S("winner") != "") content.Children.Add(UI.Text("Победитель: " + Player(match.S("winner")) + " · " + match.S("score"), 14, "#CED7E6"));
                        else if (current.S("status") == "running" && match.S("player1") != "" && match.S("player2") != "") content.Children.Add(UI.Button("Записать результат", () => Result(match), false));
                    }
                }
                status.Text = "Данные обновлены.";
            }
            catch (Exception ex)
            {
                // The content was already cleared, so only the error message remains.
                status.Text = ex.Message;
            }
            finally
            {
                busy = false;
                panel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sends one action, then reloads; on failure the view is cleared because the server state
        /// is unknown.
        /// </summary>
        private async Task Command(string action, Dictionary<string, object> payload)
        {
            if (busy) return;
            busy = true;
            panel.IsEnabled = false;
            // busy is reset before Load, because Load returns at once while busy is true and would
            // skip the refresh.
            try { await store.TournamentCommand(action, payload); busy = false; await Load(); }
            catch (Exception ex) { content.Children.Clear(); status.Text = ex.Message + "\nОбновите список и проверьте результат перед повтором."; }
            finally { busy = false; panel.IsEnabled = true; }
        }

        /// <summary>
        /// Adds an error line and a save button to the dialog, then shows it modally. build
        /// validates input and throws to show a message without sending anything.
        /// </summary>
        private void Submit(Form f, string action, Func<Dictionary<string, object>> build)
        {
            bool saving = false;
            var error = UI.Text("", 14, "#CED7E6");
            f.Fields.Children.Add(error);
            f.Fields.Children.Add(UI.Button("Сохранить", async () =>
            {
                if (saving) return;
                Dictionary<string, object> body;
                try { body = build(); } catch (Exception ex) { error.Text = ex.Message; return; }
                saving = true;
                f.Fields.IsEnabled = false;
                try
                {
                    await store.TournamentCommand(action, body);
                    // After creating, the new tournament becomes the selected one, so the reload
                    // shows it.
                    if (action == "create_tournament") selected = Convert.ToString(body["id"]);
                    // saving is reset before Close, because the Closing handler cancels closing
                    // while a save is in progress.
                    saving = false;
                    f.Close();
                    await Load();
                }
                catch (Exception ex)
                {
                    // On network errors or timeouts the outcome is unknown, so the dialog closes
                    // and the user is asked to refresh. Other errors leave the dialog open with
                    // the message.
                    if (ex is HttpRequestException || ex is TaskCanceledException)
                    {
                        saving = false;
                        f.Close();
                        content.Children.Clear();
                        status.Text = "Ответ не подтверждён. Нажмите «Обновить» и проверьте список перед повтором: операция могла сохраниться.";
                    }
                    else error.Text = ex.Message;
                }
                finally { saving = false; f.Fields.IsEnabled = true; }
            }, true));
            // Closing is blocked while a request is in flight.
            f.Closing += (s, e) => { if (saving) e.Cancel = true; };
            f.ShowDialog();
        }

        private void Create()
        {
            var f = new Form(this, "Новый турнир");
            var name = f.Input("Название", "");
            var game = f.Input("Игра", "FC");
            var date = f.Input("Начало, время компьютера: дд.ММ.гггг ЧЧ:мм", DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            var fee = f.Input("Объявленный взнос, ₸", "0");
            f.Fields.Children.Add(UI.Text("Создание турнира не списывает деньги с участников.", 14, "#CED7E6"));
            // The id is generated once per dialog, so pressing save again after an error resends
            // the same id.
            var id = Guid.NewGuid().ToString();
            Submit(f, "create_tournament", () =>
            {
                if (string.IsNullOrWhiteSpace(name.Text) || name.Text.Length > 160 || string.IsNullOrWhiteSpace(game.Text) || game.Text.Length > 100) throw new Exception("Проверьте название и игру.");
                DateTime start; decimal amount;
                // The fee must be a whole number from 0 to 999999999999. "1500" passes, while
                // "12.5" parses but fails the truncate check. The date must match the pattern
                // exactly.
                if (!DateTime.TryParseExact(date.Text, "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out start) || !decimal.TryParse(fee.Text, out amount) || amount < 0 || amount > 999999999999M || amount != decimal.Truncate(amount)) throw new Exception("Проверьте дату и целую сумму взноса.");
                // The start is read as local time and sent as UTC in round-trip format; at UTC+5,
                // 18:00 local becomes 13:00Z.
                return new Dictionary<string, object> { { "id", id }, { "name", name.Text.Trim() }, { "game", game.Text.Trim() }, { "starts_at", DateTime.SpecifyKind(start, DateTimeKind.Local).ToUniversalTime().ToString("o") }, { "entry_fee", amount } };
            });
        }

        private void AddEntry()
        {
            var f = new Form(this, "Участник");
            var name = f.Input("Имя", "");
            Submit(f, "add_entry", () =>
            {
                // Only the name is collected; the tournament id comes from Payload.
                if (string.IsNullOrWhiteSpace(name.Text) || name.Text.Length > 160) throw new Exception("Введите имя до 160 символов.");
                var body = Payload();
                body["name"] = name.Text.Trim();
                return body;
            });
        }

        private void Result(Row m)
        {
            var f = new Form(this, "Результат матча");
            var winner = new ComboBox { DisplayMemberPath = "Value", SelectedValuePath = "Key" };
            // The two choices are the match's player ids, labelled with names resolved from
            // entries.
            winner.ItemsSource = new[] { m.S("player1"), m.S("player2") }.Select(id => new KeyValuePair<string,string>(id, Player(id))).ToList();
            f.Fields.Children.Add(UI.Text("Победитель", 16, "#FFFFFF"));
            f.Fields.Children.Add(winner);
            var score = f.Input("Счёт, например 3:1", "");
            f.Fields.Children.Add(UI.Text("Проверьте результат. Победитель перейдёт в следующий раунд, изменить запись нельзя.", 14, "#CED7E6"));
            Submit(f, "match_result", () =>
            {
                // The score may be empty; only its length is limited.
                if (winner.SelectedValue == null || score.Text.Length > 60) throw new Exception("Выберите победителя; счёт — до 60 символов.");
                var body = Payload();
                body["match_id"] = m.S("id");
                // The winner is sent as the entry id taken from the combo box key.
                body["winner_id"] = winner.SelectedValue;
                body["score"] = score.Text;
                return body;
            });
        }
    }
}
