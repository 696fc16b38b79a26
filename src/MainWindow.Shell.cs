/*
 * Builds the main club-management window: it chooses between a sign-in screen and the working
 * shell, builds the shell's navigation, and redraws the page body each time the selected page
 * changes. Refresh clears the body and dispatches on the page field to one page builder, so Shell
 * must have created body and notice first. Shared helpers add hints, button bars and SQL-backed
 * grids to that body, and format money stored in hundredths. Smoke is a UI self-test that renders
 * windows and pages to PNG files and writes PASS lines to a results file. The constructor also
 * starts clock, appearance and optional cloud timers and stops the last two when the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
namespace ZalmeRia
{
public partial class MainWindow : Window {
    /// <summary>
    /// Runs the UI self-test into the given folder: two standalone windows, every listed page
    /// before and after sample data, then a list of modals, collecting one PASS string per step.
    /// </summary>
    public void Smoke(string directory) {
        Directory.CreateDirectory(directory);
        var results = new List<string>();
        // Render the two-branch selector.
        var branchPicker = new BranchSelectionWindow(this, new object[] { new Dictionary<string, object> {
            ["id"] = Guid.NewGuid().ToString(), ["name"] = "Центральный клуб", ["address"] = "Демо · центр", ["is_selected"] = true }, new Dictionary<string, object> {
            ["id"] = Guid.NewGuid().ToString(), ["name"] = "Второй филиал", ["address"] = "Демо · север", ["is_selected"] = false } }, null);
        branchPicker.Show();
        branchPicker.UpdateLayout();
        // ActualWidth and ActualHeight are only measured after layout, which is why Show and
        // UpdateLayout come first; the picture is rendered at 96 DPI, so one pixel equals one
        // device-independent unit.
        var branchBitmap = new RenderTargetBitmap((int)branchPicker.ActualWidth, (int)branchPicker.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        branchBitmap.Render(branchPicker);
        var branchEncoder = new PngBitmapEncoder();
        branchEncoder.Frames.Add(BitmapFrame.Create(branchBitmap));
        using (var file = File.Create(Path.Combine(directory, "branch-picker.png"))) branchEncoder.Save(file);
        branchPicker.Close();
        results.Add("PASS: native two-branch picker rendered");

        // Render the account sign-in window.
        using (var accountFixture = new CloudAccess(Path.Combine(directory, "login-fixture")))
        {
            var login = new AccountLoginWindow(accountFixture, false);
            login.Show();
            login.UpdateLayout();
            // Only the window's content element is rendered, so the PNG shows the form without the
            // window frame; Capture does the same for this window.
            var host = (FrameworkElement)login.Content;
            var bitmap = new RenderTargetBitmap((int)host.ActualWidth, (int)host.ActualHeight, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(host);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(Path.Combine(directory, "email-login.png"))) encoder.Save(file);
            login.Close();
            results.Add("PASS: native email/password login window rendered without activation code");
        }
        // Creates the owner account that Shell reads; without a signed-in user, Shell would have
        // no name or role to show.
        S.Setup("UI test owner", "ui-test", "ui-test-password", "PS Club", "₸");
        Shell();
        foreach (string page in new[] { "Зал", "Касса", "Брони", "Товары и услуги", "Склад", "Тарифы", "Смены", "Расходы", "Отчёты", "История", "Сотрудники", "Настройки" })
        {
            // Setting the page field and calling Refresh is the same path a navigation button
            // takes, so each of the 12 pages is built exactly as a click would build it.
            this.page = page;
            Refresh();
            UpdateLayout();
            results.Add("PASS: empty screen " + page);
            if (page == "Зал") Capture(Path.Combine(directory, "empty-hall.png"));
        }

        // Each save with id 0 creates a new record, matching how Place treats 0 as new; the modal
        // list below then opens record 1 and the session id returned by Start.
        S.SavePlace(0, "UI TEST", "PS", "Test fixture only", "ready");
        S.SaveTariff(0, "UI TEST", 100000, 60);
        S.SaveProduct(0, "UI TEST", "Test", "unit", 20000, 5000, true, 1);
        S.SaveMethod("UI cash", true);
        S.Stock(1, 5, "UI test");
        S.OpenShift(0);
        long sid = S.Start(1, 1, 60, "UI guest", 1, 0);
        S.AddLine(sid, 1, 1);
        S.Checkout(0, 1, 1, 0, "", 1, 20000, 0, 0, false);
        S.Expense("UI test", 1000, 1, "UI test");
        foreach (string page in new[] { "Зал", "Касса", "Брони", "Товары и услуги", "Склад", "Тарифы", "Смены", "Расходы", "Отчёты", "История", "Сотрудники", "Настройки" })
        {
            this.page = page;
            Refresh();
            UpdateLayout();
            results.Add("PASS: populated screen " + page);
            if (page == "Зал" || page == "Отчёты") Capture(Path.Combine(directory, page == "Зал" ? "test-hall.png" : "test-report.png"));
        }
        // Sixteen actions, each opening one form or dialog; several of them block in a modal loop
        // until that window is closed.
        Action[] forms = {
            () => Place(1), () => Tariff(1), () => Product(1), () => UserForm(1), () => StartSession(1, 0),
            () => SessionView(sid), () => AddProduct(sid), () => Checkout(sid, 0, 0), () => Receipt(1),
            () => NetworkSettings(1), () => ChangePasswordDialog(), () => CabinSound(1),
            () => new CustomerWindow(this, CustomersStore(), false).ShowDialog(),
            () => CustomerCloudTests.ShowBenefits(this, false, false),
            () => CustomerCloudTests.ShowBenefits(this, true, false),
            () => CustomerCloudTests.ShowBenefits(this, false, true)
        };
        foreach (Action open in forms)
        {
            // Appends the current results count before each modal, so if a dialog never closes,
            // the last line in progress.txt shows how far the run got.
            File.AppendAllText(Path.Combine(directory, "progress.txt"), "Opening modal " + results.Count + "\n");
            // The callback has to be queued before open() runs, because a modal call does not
            // return until its window closes. The ApplicationIdle priority makes it run once the
            // new dialog is shown and idle.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => {
                foreach (Window owned in OwnedWindows)
                    if (owned.IsVisible)
                    {
                        owned.UpdateLayout();
                        // Only windows with these titles are saved as images; any other visible
                        // owned window is closed without a picture.
                        if (owned.Title == "Кухня и ингредиенты" || owned.Title == "Турниры" || owned.Title == "Бонусы и абонементы" || owned.Title == "Клиенты" || owned.Title.StartsWith("Звук для кабинки") || owned.Title == "Мой пароль" || owned.Title.Contains("Подключение PS") || owned.Title.StartsWith("Чек #"))
                        {
                            var bitmap = new RenderTargetBitmap((int)owned.ActualWidth, (int)owned.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                            bitmap.Render(owned);
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmap));
                            // Maps each title to a file name; a title that matches none of the
                            // earlier tests, which here means the one containing "Подключение PS",
                            // falls through to console-network-settings.png.
                            using (var file = File.Create(Path.Combine(directory, owned.Title == "Кухня и ингредиенты" ? "kitchen.png" : owned.Title == "Турниры" ? "tournaments.png" : owned.Title == "Бонусы и абонементы" ? "benefits.png" : owned.Title == "Клиенты" ? "customers.png" : owned.Title.StartsWith("Звук для кабинки") ? "cabin-audio.png" : owned.Title == "Мой пароль" ? "password-change.png" : owned.Title.StartsWith("Чек #") ? "receipt.png" : "console-network-settings.png")))
                                encoder.Save(file);
                        }
                        owned.Close();
                        // Stops after the first visible owned window, so each callback handles one
                        // dialog and closing it lets open() return.
                        break;
                    }
            }));
            open();
            results.Add("PASS: modal constructed and displayed");
        }
        // Self-test checks that need the WPF runtime.
        PasswordTests.Field(results);
        DesktopRegressionTests.AppearanceTests(results);
        // The results file is written only at the end, so an exception partway through leaves
        // progress.txt as the only record of the run.
        File.WriteAllLines(Path.Combine(directory, "ui-results.txt"), results);
    }
    /// <summary>
    /// Saves a PNG of this window's current content at its laid-out size, overwriting any existing
    /// file at the path.
    /// </summary>
    public void Capture(string path)
    {
        UpdateLayout();
        var host = (FrameworkElement)Content;
        var bitmap = new RenderTargetBitmap((int)host.ActualWidth, (int)host.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(host);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var file = File.Create(path))
            encoder.Save(file);
    }

    public MainWindow(ClubService service)
    {
        // The style is looked up by the Window type key from application resources; if no such
        // resource exists, FindResource throws.
        Style = (Style)Application.Current.FindResource(typeof(Window));
        // S is assigned before anything that reads it, because the choice between Shell and
        // LoginScreen below depends on S.User.
        S = service;
        Title = "PS Club Manager";
        Width = 1320;
        Height = 850;
        MinWidth = 1000;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += ClockTick;
        timer.Start();
        if (S.User != null) Shell(); else LoginScreen();

        // Re-read appearance from cache/cloud without restarting the app.
        appearanceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        appearanceTimer.Tick += AppearanceTimerTick;
        appearanceTimer.Start();
        // Stopping the timer when the window closes keeps its Tick handler from running on a
        // closed window.
        Closed += StopAppearanceTimer;
        if (Program.Cloud != null)
        {
            // The cloud timer exists only when Program.Cloud is set, so StopCloudTimer is attached
            // only in that case.
            cloudTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            cloudTimer.Tick += CloudTimerTick;
            cloudTimer.Start();
            Closed += StopCloudTimer;
        }
    }

    /// <summary>
    /// Amounts are stored in hundredths: 100000 becomes 1,000.00 under an en-US culture, followed
    /// by the currency setting or ₸ when it is unset; grouping and decimal marks follow the current
    /// culture.
    /// </summary>
    private string Money(long n) { return ((decimal)n / 100m).ToString("N2") + " " + S.Setting("currency", "₸"); }

    /// <summary>
    /// The query must return columns named id and name; each row becomes one Choice.
    /// </summary>
    private List<Choice> Choices(string sql) { return S.Db.Query(sql).Select(r => new Choice { Id = r.N("id"), Name = r.S("name") }).ToList(); }
    /// <summary>
    /// Shorthand for building a Choice from literal values, used for fixed option lists.
    /// </summary>
    private static Choice C(long id, string name) { return new Choice { Id = id, Name = name }; }

    private void LoginScreen()
    {
        // In cloud account mode the local sign-in form is skipped entirely.
        if (Program.Cloud != null && Program.Cloud.AccountMode) { AccountScreen(); return; }
        clocks.Clear(); cards.Clear();
        var panel = new StackPanel { Width = 410, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var canvas = new Grid { Background = UI.B("#0D1320") };
        canvas.Children.Add(panel);
        Content = canvas;
        panel.Children.Add(UI.Text("PS / CLUB MANAGER", 15, "#9B88FF"));
        // With no users yet, the same screen becomes first-run setup, adding name, club and
        // currency inputs and calling Setup instead of Login.
        var setup = S.Db.Num("SELECT count(*) FROM users") == 0;
        panel.Children.Add(UI.Text(setup ? "Ваш клуб. Ваши правила." : "С возвращением", 32, "#FFFFFF"));
        panel.Children.Add(UI.Text(setup ? "Создайте владельца. Все справочники останутся пустыми." : "Войдите, чтобы продолжить работу клуба.", 14, "#9CADC5"));
        var f = new Form(this, "");
        TextBox name = null, club = null, currency = null;
        if (setup) { name = f.Input("Ваше имя"); club = f.Input("Название клуба"); currency = f.Input("Валюта", "₸"); }
        var login = f.Input("Логин"); var pass = f.Password("Пароль · минимум 8 символов");
        ((ScrollViewer)f.Fields.Parent).Content = null;
        panel.Children.Add(f.Fields);
        // Shell runs only if Setup or Login returns without throwing.
        panel.Children.Add(UI.Button(setup ? "Создать клуб" : "Войти", () => { if (setup) S.Setup(name.Text, login.Text, pass.Password, club.Text, currency.Text); else S.Login(login.Text, pass.Password); Shell(); }, true));
        if (!setup) panel.Children.Add(UI.Button("Войти кассиром по PIN", () => {
            var form = new Form(this, "Вход кассира");
            // Lists only active cashiers and preselects the first; the PIN sign-in is offered only
            // when users already exist.
            var employee = form.Select("Сотрудник", S.Db.Query("SELECT id,name FROM users WHERE role='cashier' AND active=1").Select(r => C(r.N("id"), r.S("name"))), 0);
            var pin = form.Password("PIN · 4–6 цифр");
            form.Submit("Войти", () => S.LoginPin(Form.Id(employee), pin.Password));
            // The shell opens only when the dialog reports success through its submit action.
            if (form.ShowDialog() == true) Shell();
        }));
        panel.Children.Add(UI.Text("Локальная база • Работа без интернета", 12, "#6D829F"));
    }

    private void Shell()
    {
        // Appearance is scoped to the cloud user id only in account mode with a stored refresh
        // token; otherwise an empty string is passed.
        AppearanceCloud.Scope(Program.Cloud != null && Program.Cloud.AccountMode &&
            !string.IsNullOrEmpty(Program.Cloud.State.RefreshToken) ? Program.Cloud.State.UserId : "");
        var root = new DockPanel { Background = UI.B("#0D1320") }; Content = root;
        var nav = new StackPanel { Width = 210, Background = UI.B("#111322") };
        var navScroll = new ScrollViewer { Content = nav,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Width = 210, Background = UI.B("#111322") };
        DockPanel.SetDock(navScroll, Dock.Left);
        root.Children.Add(navScroll);
        var brand = UI.Text("PS / CLUB\nMANAGER", 22, "#FFFFFF"); brand.Margin = new Thickness(22, 28, 10, 28); nav.Children.Add(brand);
        foreach (var item in new[] { "Зал", "Касса", "Брони", "Товары и услуги", "Склад", "Тарифы", "Смены", "Расходы", "Отчёты", "История", "Клиенты", "Турниры", "Кухня", "Сотрудники", "Настройки", "Облако" })
        {
            // A non-manager keeps only these five items; the owner check below then also drops
            // Сотрудники, Настройки and Облако for every other role, so a manager who is not the
            // owner sees 13 of the 16 items.
            if (!S.Manager && !new[] { "Зал", "Касса", "Брони", "Смены", "Склад" }.Contains(item)) continue;
            if (!S.Manager && (item == "Тарифы" || item == "Расходы" || item == "Отчёты" || item == "История")) continue;
            if (S.User.S("role") != "owner" && (item == "Сотрудники" || item == "Настройки" || item == "Облако")) continue;
            // The foreach variable is fresh on each iteration, so each button's lambda sets its
            // own page name.
            var b = UI.Button(item, () => { page = item; Refresh(); }); b.Margin = new Thickness(12,0,12,5); b.HorizontalContentAlignment = HorizontalAlignment.Left; nav.Children.Add(b);
        }
        var content = new DockPanel { Margin = new Thickness(28, 22, 28, 20) }; root.Children.Add(content);
        var top = new DockPanel(); DockPanel.SetDock(top, Dock.Top); content.Children.Add(top);
        // Branch switching is offered only to cloud-account sessions whose login starts with
        // "cloud:".
        if (Program.Cloud != null && Program.Cloud.AccountMode && S.User.S("login").StartsWith("cloud:"))
        {
            var clubButton = UI.Button("Сменить филиал", () => RestartForBranch());
            DockPanel.SetDock(clubButton, Dock.Right);
            top.Children.Add(clubButton);
        }
        var staffButton = UI.Button("Сменить сотрудника", () => SwitchStaff());
        DockPanel.SetDock(staffButton, Dock.Right); top.Children.Add(staffButton);
        // The audit entry is written while S.User is still set; the user is cleared, any cloud
        // session is signed out, and the login screen is rebuilt.
        var logout = UI.Button("Выйти", () => { S.Audit("Выход", ""); S.User = null; if (Program.Cloud != null && Program.Cloud.AccountMode) Program.Cloud.SignOut(); LoginScreen(); }); DockPanel.SetDock(logout, Dock.Right); top.Children.Add(logout);
        top.Children.Add(UI.Text(S.Setting("club", "PS Club") + "  /  " + S.User.S("name") + " · " + Role(S.User.S("role")), 16, "#ADBDD4"));
        // notice and body are recreated on every Shell call; Refresh writes into body, so it must
        // not run before this.
        notice = UI.Text("", 13, "#F5B95E"); DockPanel.SetDock(notice, Dock.Top); content.Children.Add(notice);
        body = new StackPanel(); content.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Refresh();
    }
    private static string Role(string r) { return r == "owner" ? "Владелец" : r == "admin" ? "Администратор" : "Кассир"; }

    private void Refresh()
    {
        HighlightNavigation();
        // clocks and cards are emptied before the page builder refills them, so entries from the
        // previous page do not survive a redraw.
        clocks.Clear(); cards.Clear(); body.Children.Clear(); body.Children.Add(UI.Text(page, 30, "#FFFFFF"));
        // An unknown page name matches no case and leaves only the title.
        switch (page)
        {
            case "Зал": Hall(); break; case "Касса": Cash(); break; case "Брони": Bookings(); break; case "Товары и услуги": Products(); break;
            case "Склад": Stock(); break; case "Тарифы": Tariffs(); break; case "Смены": Shifts(); break; case "Расходы": Expenses(); break;
            case "Отчёты": Reports(); break; case "История": History(); break;
            case "Клиенты": CustomersPage(); break; case "Турниры": TournamentsPage(); break; case "Кухня": KitchenPage(); break;
            case "Сотрудники": Users(); break;
            case "Настройки": Settings(); break; case "Облако": CloudPage(); break;
        }
        // Tick runs after the page is built, so it sees the clocks and cards this page registered.
        Tick();
    }
    private void Hint(string t) { body.Children.Add(UI.Text(t, 14, "#9CADC5")); }
    private WrapPanel Bar() { var w = new WrapPanel { Margin = new Thickness(0, 8, 0, 12) }; body.Children.Add(w); return w; }
    /// <summary>
    /// Grid columns come from the first row's keys, and each row's values are added in that key
    /// order; with no rows the grid has no columns and an empty-state hint is added below it. The
    /// height is kept between 100 and 440.
    /// </summary>
    private DataGrid Table(string sql) { var t = new DataTable(); var rows = S.Db.Query(sql); if (rows.Count > 0) { foreach (var k in rows[0].Keys) t.Columns.Add(k); foreach (var r in rows) t.Rows.Add(r.Values.Cast<object>().ToArray()); } var g = new DataGrid { ItemsSource = t.DefaultView, AutoGenerateColumns = true, MinHeight = 100, MaxHeight = 440, Margin = new Thickness(0, 0, 0, 16) }; body.Children.Add(g); if (rows.Count == 0) Hint("Пока нет записей. Добавьте первую запись с помощью кнопки выше."); return g; }
    /// <summary>
    /// Returns the first column of the selected row as a number, so grids used with it must list
    /// their id column first, as the tariff query does; with nothing selected it throws with a
    /// message for the user.
    /// </summary>
    private long Selected(DataGrid g) { if (!(g.SelectedItem is DataRowView rv)) throw new Exception("Выберите строку в таблице."); return Convert.ToInt64(rv[0]); }
    /// <summary>
    /// SQLMoney("price", "Цена пакета") yields printf('%.2f',(price)/100.0) AS 'Цена пакета', so a
    /// stored 100000 is shown as 1000.00.
    /// </summary>
    private string SQLMoney(string field, string label) { return "printf('%.2f',(" + field + ")/100.0) AS '" + label + "'"; }
    private string SQLTime(string field, string label) { return "local_time(" + field + ") AS '" + label + "'"; }
    private bool Ask(string text) { return MessageBox.Show(this, text, "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes; }
    /// <summary>
    /// Returns the entered reason, or null when the dialog is cancelled; ClubService.Required
    /// checks the text when the form is submitted.
    /// </summary>
    private string Reason(string title) { var f = new Form(this, title); var c = f.Input("Причина"); f.Submit("Подтвердить", () => ClubService.Required(c.Text)); return f.ShowDialog() == true ? c.Text : null; }

    // ---------- Hall and catalogues ----------
    private void Place(long id)
    {
        // id 0 means a new place and starts from an empty Row, so every field begins blank.
        var r = id == 0 ? new Row() : S.Db.One("SELECT * FROM places WHERE id=" + id);
        var f = new Form(this, id == 0 ? "Новое игровое место" : "Настройка места");
        var name = f.Input("Название", r.S("name")); var kind = f.Input("Тип (свой вариант)", r.S("kind")); var note = f.Input("Комментарий", r.S("note"));
        // A stored state of "broken" preselects index 1; any other value preselects 0. On save the
        // index maps back as 0 to "ready" and 1 to "broken".
        var state = f.Select("Доступность", new Choice[] { C(0, "В работе"), C(1, "На ремонте") }, r.S("state") == "broken" ? 1 : 0);
        f.Submit("Сохранить", () => S.SavePlace(id, name.Text, kind.Text, note.Text, new[] { "ready", "broken" }[Form.Id(state)]));
        // Archiving is offered only for existing places; it closes the form and redraws the page
        // itself, since the dialog then does not return true.
        if (id > 0) f.Fields.Children.Add(UI.Button("В архив", () => { if (Ask("Убрать место из зала? История сохранится.")) { S.Archive("places", id); f.Close(); Refresh(); } }));
        if (f.ShowDialog() == true) Refresh();
    }
    private void Tariffs()
    {
        Hint("Готовые пакеты: фиксированные минуты и полная цена. Открытое время считается по выбранному тарифу.");
        var b = Bar();
        DataGrid tariffGrid = null;
        // The button lambdas read tariffGrid when clicked, not when created, so they see the grid
        // assigned below even though it is still null here; users other than the owner get no
        // buttons, only the table.
        if (S.User.S("role") == "owner") { b.Children.Add(UI.Button("+ Тариф", () => Tariff(0), true)); b.Children.Add(UI.Button("Изменить", () => Tariff(Selected(tariffGrid)))); b.Children.Add(UI.Button("Удалить", () => { if (Ask("Убрать тариф из выбора? Старые чеки и запущенные сессии сохранятся.")) { S.Archive("tariffs", Selected(tariffGrid)); Refresh(); } })); }
        tariffGrid = Table("SELECT id AS 'ID',name AS 'Название'," + SQLMoney("price", "Цена пакета") + ",minutes AS 'Минут в пакете' FROM tariffs WHERE active=1");
    }
}
}
