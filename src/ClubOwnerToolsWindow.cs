/*
 * A window that works in one of two modes, chosen once by the constructor flag: managing staff
 * roles, or showing receipts and expenses per branch for a date range. The toolbar buttons and the
 * Loaded event run Load through Safe, which allows one run at a time and puts any exception
 * message in the status line. Load calls an authenticated RPC and copies the returned rows into a
 * DataTable, which the grid shows through columns bound by name. In staff mode, ChangeRole reads
 * the hidden ID and role columns of the selected row, asks for confirmation, sends the new role
 * and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZalmeRia
{
    public sealed class ClubOwnerToolsWindow : Window
    {
        readonly CloudAccess cloud;
        /// <summary>
        /// Fixed for the life of the window; it decides the title, the toolbar, which RPC Load
        /// calls and whether ChangeRole can be reached.
        /// </summary>
        readonly bool staff;
        readonly DataGrid grid;
        readonly TextBlock status;
        /// <summary>
        /// Both pickers start at today, so the first overview covers a single day; they exist in
        /// staff mode too but are never shown there.
        /// </summary>
        readonly DatePicker from = new DatePicker { SelectedDate = DateTime.Today }, to = new DatePicker { SelectedDate = DateTime.Today };
        /// <summary>
        /// ChangeRole maps index 0 to "cashier" and any other index to "admin", so the order of
        /// these items must match that mapping.
        /// </summary>
        readonly ComboBox role = new ComboBox { ItemsSource = new[] { "Кассир", "Управляющий" }, SelectedIndex = 0, MinWidth = 160 };
        /// <summary>
        /// Set only by Safe; while true, further clicks and the Loaded handler are ignored, not
        /// queued.
        /// </summary>
        bool busy;

        public ClubOwnerToolsWindow(CloudAccess access, bool employees)
        {
            cloud = access;
            staff = employees;
            Title = staff ? "Права сотрудников сайта и программы" : "Обзор филиалов";
            Width = 1000;
            Height = 660;
            MinWidth = 760;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // FindResource throws if the application defines no implicit Window style.
            Style = (Style)Application.Current.FindResource(typeof(Window));

            StackPanel body = new StackPanel { Margin = new Thickness(24) };
            Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            body.Children.Add(UI.Text(Title, 25, "#FFFFFF"));
            body.Children.Add(UI.Text(staff
                ? "Кассир: зал, чеки, брони и смены. Управляющий: также склад, тарифы, расходы, отчёты и история. Роль владельца здесь изменить нельзя."
                : "Поступления и расходы по каждому доступному клубу. Кассы и данные филиалов остаются отдельными.", 14, "#A9B9D0"));

            WrapPanel toolbar = new WrapPanel();
            body.Children.Add(toolbar);
            if (!staff)
            {
                toolbar.Children.Add(UI.Text("С даты", 14, "#A9B9D0"));
                toolbar.Children.Add(from);
                toolbar.Children.Add(UI.Text("По дату", 14, "#A9B9D0"));
                toolbar.Children.Add(to);
            }
            toolbar.Children.Add(UI.Button("Обновить", async () => await Safe(Load), true));
            if (staff)
            {
                toolbar.Children.Add(role);
                toolbar.Children.Add(UI.Button("Назначить выбранную роль", async () => await Safe(ChangeRole), false));
            }
            else toolbar.Children.Add(UI.Button("Подключить филиал / отозвать доступ на сайте", () => Process.Start(new ProcessStartInfo("https://arcade-hall.example/app/branches/") { UseShellExecute = true }), false));

            grid = new DataGrid { Height = 350, IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Single };
            body.Children.Add(grid);
            status = UI.Text("", 14, "#A9B9D0");
            body.Children.Add(status);
            if (!staff) body.Children.Add(UI.Text("Период включительно, по часовому поясу каждого клуба. Разница поступлений и расходов не является чистой прибылью.", 14, "#A9B9D0"));
            // The first load runs once the window is loaded, through Safe like the button clicks.
            Loaded += async (sender, args) => await Safe(Load);
        }

        /// <summary>
        /// On failure it clears the grid, so no stale rows stay beside the error, and finally
        /// resets busy even when the action throws.
        /// </summary>
        async System.Threading.Tasks.Task Safe(Func<System.Threading.Tasks.Task> action)
        {
            if (busy) return;
            busy = true;
            status.Text = "Загружаем…";
            try { await action(); }
            catch (Exception exception) { grid.ItemsSource = null; status.Text = exception.Message; }
            finally { busy = false; }
        }
        /// <summary>
        /// The binding path "[name]" reads the DataRowView column of that name, so each header must
        /// equal a DataTable column name; table columns not listed here, such as ID and role, stay
        /// hidden but readable.
        /// </summary>
        void Columns(params string[] names)
        {
            grid.Columns.Clear();
            foreach (string name in names)
                grid.Columns.Add(new DataGridTextColumn { Header = name, Binding = new System.Windows.Data.Binding("[" + name + "]") });
        }
        async System.Threading.Tasks.Task Load()
        {
            // Both modes need account mode; the message is shown by Safe.
            if (cloud == null || !cloud.AccountMode) throw new Exception("Войдите в аккаунт владельца клуба через интернет.");
            if (staff)
            {
                // The casts expect an array of string-keyed dictionaries; any other shape throws
                // and ends up in the status line.
                object[] employees = (object[])await cloud.AuthenticatedRpc("list_staff_roles", new EmptyRequest());
                DataTable table = new DataTable();
                foreach (string column in new[] { "ID", "Сотрудник", "Роль", "role" }) table.Columns.Add(column);
                foreach (Dictionary<string, object> employee in employees)
                {
                    string value = Convert.ToString(employee["role"]);
                    // An unknown role gets a generic label, while the raw value stays in the
                    // hidden role column for ChangeRole to check.
                    table.Rows.Add(employee["id"], employee["name"], value == "owner" ? "Владелец" : value == "admin" ? "Управляющий" : value == "cashier" ? "Кассир" : "Защищённая роль", value);
                }
                Columns("Сотрудник", "Роль");
                grid.ItemsSource = table.DefaultView;
                status.Text = "Выберите сотрудника и назначьте роль. Новые права проверяются сервером.";
                return;
            }
            if (!from.SelectedDate.HasValue || !to.SelectedDate.HasValue) throw new Exception("Выберите даты.");
            // Both dates are sent as yyyy-MM-dd strings.
            object[] rows = (object[])await cloud.AuthenticatedRpc("branch_overview", new BranchOverviewRequest(from.SelectedDate.Value.ToString("yyyy-MM-dd"), to.SelectedDate.Value.ToString("yyyy-MM-dd")));
            DataTable overviewTable = new DataTable();
            foreach (string column in new[] { "Филиал", "В игре / мест", "Поступления", "Расходы", "Разница" }) overviewTable.Columns.Add(column);
            // Totals are summed as decimals before formatting; for rows of 12000/4500 and
            // 3000/1000 the status shows receipts 15000, expenses 5500 and a difference of 9500,
            // with group separators from the current culture.
            decimal receipts = 0, expenses = 0;
            foreach (Dictionary<string, object> row in rows)
            {
                decimal receipt = Convert.ToDecimal(row["receipts"]);
                decimal expense = Convert.ToDecimal(row["expenses"]);
                receipts += receipt;
                expenses += expense;
                // The cells hold formatted strings, so sorting a column in the grid compares text,
                // not amounts.
                overviewTable.Rows.Add(row["name"], row["active_sessions"] + " / " + row["places"], receipt.ToString("N0") + " ₸", expense.ToString("N0") + " ₸", (receipt - expense).ToString("N0") + " ₸");
            }
            Columns("Филиал", "В игре / мест", "Поступления", "Расходы", "Разница");
            grid.ItemsSource = overviewTable.DefaultView;
            status.Text = "Всего поступления: " + receipts.ToString("N0") + " ₸ · Расходы: " + expenses.ToString("N0") + " ₸ · Разница: " + (receipts - expenses).ToString("N0") + " ₸";
        }

        async System.Threading.Tasks.Task ChangeRole()
        {
            // Null when no row is selected.
            DataRowView selected = grid.SelectedItem as DataRowView;
            if (selected == null) throw new Exception("Выберите сотрудника.");
            string current = Convert.ToString(selected["role"]);
            // Only cashier and admin rows can be changed here; owner and unrecognised roles are
            // refused before any request.
            if (current != "cashier" && current != "admin") throw new Exception("Эта роль защищена.");
            if (MessageBox.Show(this, "Изменить роль сотрудника " + selected["Сотрудник"] + " на " + role.SelectedItem + "?", "Права сотрудника", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                status.Text = "Изменение отменено.";
                return;
            }
            // The user id comes from the hidden ID column.
            await cloud.AuthenticatedRpc("set_staff_role", new SetStaffRoleRequest(Convert.ToString(selected["ID"]), role.SelectedIndex == 0 ? "cashier" : "admin"));
            // Load runs inside the same Safe call, so busy stays set; the status is written after
            // it because Load sets its own status text.
            await Load();
            status.Text = "Права сохранены. Сотруднику нужно обновить страницу или повторно войти в программу.";
        }
    }

    // RPC payloads of the owner tools, serialized by JavaScriptSerializer with the p_ names of the
    // server function's parameters.
    public sealed class EmptyRequest { }

    /// <summary>
    /// Load fills both dates in yyyy-MM-dd form.
    /// </summary>
    public sealed class BranchOverviewRequest
    {
        public string p_from, p_to;
        public BranchOverviewRequest(string from, string to) { p_from = from; p_to = to; }
    }

    /// <summary>
    /// ChangeRole only ever passes "cashier" or "admin" as the role.
    /// </summary>
    public sealed class SetStaffRoleRequest
    {
        public string p_user_id, p_role;
        public SetStaffRoleRequest(string user, string role) { p_user_id = user; p_role = role; }
    }
}
