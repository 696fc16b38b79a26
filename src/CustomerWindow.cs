/*
 * Shows customers from a CustomerStore in a WPF dialog and lets the user search, edit, archive and
 * link visits to them. When picker is true, it instead acts as a chooser that hands back
 * SelectedCustomer and sets DialogResult to true. Load pulls every row from the store into the
 * rows field, and Filter rebuilds the list from those rows using the search text and the archive
 * checkbox, then re-selects the previous customer by id. Store calls go through Safe, whose busy
 * flag drops overlapping calls, disables the panel and blocks closing. Edit and the visit-linking
 * dialog open modal Form windows, each guarded by its own local flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalmeRia
{
    public sealed class CustomerWindow : Window
    {
        readonly CustomerStore store;
        readonly bool picker;
        readonly StackPanel panel = new StackPanel();
        /// <summary>
        /// Items are KeyValuePair entries of customer id and display text, and DisplayMemberPath
        /// shows the text part.
        /// </summary>
        readonly ListBox list = new ListBox { Height = 230, DisplayMemberPath = "Value", Background = new SolidColorBrush(Color.FromRgb(23, 24, 40)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(80, 70, 110)) };
        readonly TextBox search = new TextBox();
        readonly CheckBox archive = new CheckBox { Content = "Показать архив" };
        readonly TextBlock status = UI.Text("", 13, "#CED7E6");
        readonly TextBlock details = UI.Text("Выберите клиента.", 14, "#FFFFFF");
        /// <summary>
        /// Unfiltered result of the last Load; Filter only projects from it and never changes it.
        /// </summary>
        List<Row> rows = new List<Row>();
        /// <summary>
        /// Set and cleared only by Safe, and read by Edit and the window's Closing handler.
        /// </summary>
        bool busy;
        public Row SelectedCustomer { get; private set; }
        /// <summary>
        /// Maps the selected pair back to its row by id, giving null when nothing is selected or
        /// the id is no longer in rows.
        /// </summary>
        Row Current => list.SelectedItem is KeyValuePair<string, string> k ? rows.FirstOrDefault(r => r.S("id") == k.Key) : null;

        public CustomerWindow(Window owner, CustomerStore store, bool picker)
        {
            this.store = store;
            this.picker = picker;
            Owner = owner; Title = picker ? "Выбрать клиента" : "Клиенты"; Width = 760; Height = 760;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Style = (Style)Application.Current.FindResource(typeof(Window));
            panel.Margin = new Thickness(24);
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            panel.Children.Add(UI.Text(Title, 28, "#FFFFFF"));
            panel.Children.Add(UI.Text(store.Online ? "Общая база сайта · текущий филиал" : "Локальная база этого клуба · на сайт не отправляется", 13, "#CED7E6"));
            panel.Children.Add(UI.Text("Поиск по имени, телефону или email", 13, "#CED7E6"));
            panel.Children.Add(search);
            // The archive toggle exists only in management mode, so in picker mode it stays
            // unchecked and Filter lists only non-archived customers.
            if (!picker) panel.Children.Add(archive);
            panel.Children.Add(list); panel.Children.Add(status); panel.Children.Add(details);
            var actions = new WrapPanel(); panel.Children.Add(actions);
            actions.Children.Add(UI.Button("Обновить", async () => await Safe(Load)));
            actions.Children.Add(UI.Button("Добавить клиента", () => Edit(null)));
            actions.Children.Add(UI.Button("Изменить", () => { if (Current != null) Edit(Current); }));
            if (!picker)
            {
                if (store.Online)
                    actions.Children.Add(UI.Button("Бонусы и абонементы", () => { if (Current != null) new CustomerBenefitsWindow(this, store, Current).ShowDialog(); }));
                actions.Children.Add(UI.Button("В архив / восстановить", async () =>
                {
                    var row = Current; if (row == null) return;
                    // Sets the archived state to the opposite of the current one, then reloads
                    // inside the same Safe call so busy covers both steps.
                    await Safe(async () => { await store.Archive(row.S("id"), !CustomerStore.Archived(row)); await Load(); });
                }));
                actions.Children.Add(UI.Button("Привязать посещение", () =>
                {
                    // Archived customers cannot have visits linked to them.
                    var row = Current; if (row == null || CustomerStore.Archived(row)) return;
                    var f = new Form(this, "Привязать посещение");
                    // Sessions is called synchronously, and each entry's key is the session id,
                    // which is later converted to long for Link.
                    var choices = new ComboBox { ItemsSource = store.Sessions().Select(x => new KeyValuePair<long, string>(x.N("id"), "#" + x.N("id") + " · " + UI.Time(x.N("started")) + " · " + x.S("name"))).ToList(), DisplayMemberPath = "Value", SelectedValuePath = "Key" };
                    f.Fields.Children.Add(choices);
                    var hint = UI.Text("Выберите посещение из последних 200 загруженных сессий.", 13, "#CED7E6");
                    f.Fields.Children.Add(hint);
                    bool linking = false;
                    // Stops the form from closing while a Link call is still pending.
                    f.Closing += (sender, e) => { if (linking) e.Cancel = true; };
                    f.Fields.Children.Add(UI.Button("Привязать", async () =>
                    {
                        if (linking || choices.SelectedValue == null) return;
                        linking = true; f.Fields.IsEnabled = false;
                        // linking is cleared before Close so the Closing handler lets the form
                        // shut. On failure, the error text replaces the hint and the form stays
                        // open for another try.
                        try { await store.Link(row.S("id"), Convert.ToInt64(choices.SelectedValue)); linking = false; f.Close(); status.Text = "Посещение привязано."; }
                        catch (Exception ex) { hint.Text = ex.Message; }
                        finally { linking = false; f.Fields.IsEnabled = true; }
                    }, true));
                    f.ShowDialog();
                }));
                actions.Children.Add(UI.Button("История посещений", async () =>
                {
                    var row = Current; if (row == null) return;
                    // This local rows shadows the field, so only details and status change and the
                    // list is left as it was.
                    await Safe(async () => { var rows = await store.History(row.S("id")); details.Text = rows.Count == 0 ? "Привязанных посещений пока нет." : string.Join("\n", rows.Select(VisitLine)); status.Text = "Посещений: " + rows.Count; });
                }));
            }
            else actions.Children.Add(UI.Button("Выбрать", () =>
            {
                if (Current == null || CustomerStore.Archived(Current)) return;
                // Setting DialogResult on a window shown with ShowDialog closes it, and the caller
                // then reads SelectedCustomer.
                SelectedCustomer = Current; DialogResult = true;
            }, true));
            search.TextChanged += (s, e) => Filter();
            archive.Checked += (s, e) => Filter(); archive.Unchecked += (s, e) => Filter();
            list.SelectionChanged += (s, e) => { var r = Current; details.Text = r == null ? "Выберите клиента." : r.S("name") + "\n" + r.S("phone") + " · " + r.S("email") + "\nЛюбимые игры: " + r.S("favorite_games") + "\n" + r.S("notes"); };
            Loaded += async (s, e) => await Safe(Load);
            // Keeps the window open while a Safe call is in flight.
            Closing += (s, e) => { if (busy) e.Cancel = true; };
        }

        /// <summary>
        /// Turns a history row into one line. Known status codes become labels, and unknown codes
        /// pass through unchanged. Offline, it uses the numeric started value and place. Online, it
        /// parses started_at, shows it in local time as dd.MM.yyyy HH:mm, falls back to the raw
        /// text if parsing fails, and appends total with the tenge sign.
        /// </summary>
        private string VisitLine(Row row)
        {
            string status = row.S("status");
            switch (status)
            {
                case "active":
                case "open":
                    status = "Идёт игра"; break;
                case "paused":
                    status = "Пауза"; break;
                case "closed":
                case "completed":
                    status = "Завершено"; break;
                case "cancelled":
                    status = "Отменено"; break;
            }
            if (!store.Online) return UI.Time(row.N("started")) + " · " + row.S("place") + " · " + status;
            DateTimeOffset offset;
            string started = DateTimeOffset.TryParse(row.S("started_at"), out offset)
                ? offset.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                : row.S("started_at");
            return started + " · " + status + " · " + row.S("total") + " ₸";
        }

        void Filter()
        {
            // The selected id is captured before ItemsSource is replaced, because Current depends
            // on the list's selection.
            var id = Current == null ? "" : Current.S("id");
            // A row is shown only when its archived flag equals the checkbox state, so active and
            // archived customers never appear together. Results are sorted by name.
            list.ItemsSource = rows.Where(r => CustomerStore.Archived(r) == (archive.IsChecked == true) && CustomerStore.Matches(r, search.Text)).OrderBy(r => r.S("name")).Select(r => new KeyValuePair<string, string>(r.S("id"), r.S("name") + " · " + r.S("phone"))).ToList();
            // Selecting by Key restores the same customer if it is still visible, while an empty
            // id leaves nothing selected.
            list.SelectedValuePath = "Key"; list.SelectedValue = id;
        }

        async Task Load()
        {
            // The count covers all loaded rows, not just the filtered ones.
            rows = await store.List(); Filter(); status.Text = "Клиентов: " + rows.Count;
        }

        async Task Safe(Func<Task> action)
        {
            // A call made while busy is dropped silently rather than queued.
            if (busy) return; busy = true; panel.IsEnabled = false; status.Text = "Загрузка…";
            try { await action(); }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { busy = false; panel.IsEnabled = true; }
        }

        void Edit(Row original)
        {
            if (busy) return;
            // A new customer gets a fresh GUID up front, so Save always receives an id.
            var row = original ?? new Row { { "id", Guid.NewGuid().ToString() } };
            var f = new Form(this, original == null ? "Новый клиент" : "Карточка клиента");
            var name = f.Input("Имя", row.S("name")); var phone = f.Input("Телефон", row.S("phone")); var email = f.Input("Email", row.S("email"));
            var games = f.Input("Любимые игры", row.S("favorite_games")); var notes = f.Input("Заметки", row.S("notes"));
            // Consent counts as given for "1" or "true" in any case, and it is always saved back
            // as "1" or "0".
            var consent = f.Check("Клиент согласился получать сообщения", row.S("messaging_consent") == "1" || row.S("messaging_consent").Equals("true", StringComparison.OrdinalIgnoreCase));
            var message = UI.Text("", 13, "#CED7E6"); f.Fields.Children.Add(message);
            bool saving = false;
            f.Closing += (sender, e) => { if (saving) e.Cancel = true; };
            f.Fields.Children.Add(UI.Button("Сохранить", async () =>
            {
                if (saving) return; saving = true; f.Fields.IsEnabled = false;
                try
                {
                    // A new Row holding only these fields is sent, so other keys on the original
                    // row are not passed to Save.
                    await store.Save(new Row { { "id", row.S("id") }, { "name", name.Text }, { "phone", phone.Text }, { "email", email.Text },
                        { "favorite_games", games.Text }, { "notes", notes.Text }, { "messaging_consent", consent.IsChecked == true ? "1" : "0" } });
                    // saving is cleared before Close for the Closing guard, and the reload is
                    // skipped if another Safe call is running.
                    saving = false; f.Close(); await Safe(Load);
                }
                catch (Exception ex) { message.Text = ex.Message; }
                finally { saving = false; f.Fields.IsEnabled = true; }
            }, true));
            f.ShowDialog();
        }
    }
}
