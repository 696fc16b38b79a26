/*
 * Builds the main hall screen and the dialogs opened from it: place cards with session clocks,
 * status filters, pending payments, session, tariff, sleep-mode, stock-count, tournament and cloud
 * pages. Hall renders one card per active place and records a text block per open session in the
 * clocks and amounts dictionaries, keyed by session id, together with a hallSignature snapshot.
 * Tick later fills those text blocks from fresh session rows. When the signature no longer
 * matches, Tick rebuilds the hall through Refresh instead. Most buttons call a method on S, then
 * close their Form and call Refresh so the screen re-reads the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Threading;
using Velopack;
using Velopack.Sources;
using Microsoft.Win32;

namespace ZalmeRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Renders the hall into body: a staff bar, a status filter bar, a wrap panel of place
        /// cards, and one hint plus bar per pending or failed console job. It reads statusFilter to
        /// decide which cards to show.
        /// </summary>
        void Hall()
        {
            // Only non-manager staff get the shift prompt and the shortcut bar. Managers go
            // straight to the place grid.
            if (!S.Manager)
            {
                // A shift counts as open when any shifts row has no closed value. The hint text
                // and the first button's label both depend on this.
                bool shift = S.Db.Num("SELECT count(*) FROM shifts WHERE closed IS NULL") > 0;
                Hint(shift ? "Выберите свободное место для новой игры. Откройте чек, чтобы добавить товары и принять оплату."
                           : "Сначала откройте смену, затем запускайте игры и принимайте оплату.");
                var bar = Bar();
                bar.Children.Add(UI.Button(shift ? "Моя смена" : "Открыть смену", () => { page = "Смены"; Refresh(); }, !shift));
                bar.Children.Add(UI.Button("К оплате", () => PendingPayments(), false));
                bar.Children.Add(UI.Button("Брони", () => { page = "Брони"; Refresh(); }, false));
            }
            // Clearing amounts stops Tick from writing totals into text blocks from an earlier
            // render. Each clocks entry is overwritten below when its session is drawn again.
            amounts.Clear();
            // This snapshot is what Tick compares against HallSignature() to decide whether the
            // hall must be rebuilt.
            hallSignature = HallSignature();
            var places = S.Db.Query("SELECT * FROM places WHERE active=1 ORDER BY id");
            var statusBar = Bar();
            statusBar.Children.Add(UI.Button("Все — " + places.Count, () => { statusFilter = "all"; Refresh(); }, false));
            foreach (var state in ClubService.PlaceStatuses)
            {
                // Each count recomputes the status of every place at ClubService.Now. For example,
                // with 10 places of which 3 report "busy", that button reads the busy label
                // followed by " — 3".
                var button = UI.Button(ClubService.StatusLabel(state) + " — " + places.Count(p => S.GetGamingPlaceStatus(p, ClubService.Now) == state), () => { statusFilter = state; Refresh(); }, false);
                button.BorderThickness = new Thickness(0, 0, 0, 3);
                button.BorderBrush = UI.B(ClubService.StatusColor(state));
                button.Foreground = UI.B(ClubService.StatusColor(state));
                statusBar.Children.Add(button);
            }
            statusBar.Children.Add(UI.Button("Скоро освободятся", () => { statusFilter = "ending_soon"; Refresh(); }, false));
            if (S.Manager) statusBar.Children.Add(UI.Button("+ Место", () => Place(0), false));
            var grid = new WrapPanel(); body.Children.Add(grid);
            foreach (var p in places)
            {
                string status = S.GetGamingPlaceStatus(p, ClubService.Now);
                // "ending_soon" shows only places for which IsEndingSoon is true. "all" shows
                // every place. Any other filter value must equal the place's current status
                // exactly.
                if (statusFilter == "ending_soon" ? !IsEndingSoon(p.N("id")) : statusFilter != "all" && status != statusFilter) continue;
                long pid = p.N("id");
                var panel = new StackPanel { Margin = new Thickness(16) };
                var card = new Border { Width = 295, MinHeight = 280, Background = UI.B("#172335"), CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 12, 12), Child = panel, BorderThickness = new Thickness(3), BorderBrush = UI.B(ClubService.StatusColor(status)) };
                grid.Children.Add(card);
                panel.Children.Add(UI.Text(p.S("name"), 24, "#FFFFFF"));
                panel.Children.Add(UI.Text(ClubService.StatusLabel(status), 18, ClubService.StatusColor(status)));
                // Only the first open session row is drawn on the card, even if the query returns
                // more than one.
                var sessions = S.Db.Query("SELECT * FROM sessions WHERE place_id=" + pid + " AND status='open'");
                if (sessions.Count > 0)
                {
                    var s = sessions[0]; long sid = s.N("id");
                    // Open sessions count time upward, so Tick shows elapsed time; the other type
                    // counts down, so Tick shows remaining time.
                    panel.Children.Add(UI.Text(s.S("session_type") == "open" ? "Открытая сессия · прошло" : "Предоплаченная · осталось", 13, "#CED7E6"));
                    // Both text blocks start empty. Tick fills them on its next pass, using sid as
                    // the key.
                    clocks[sid] = UI.Text("", 27, "#FFFFFF"); panel.Children.Add(clocks[sid]);
                    amounts[sid] = UI.Text("", 16, "#FFFFFF"); panel.Children.Add(amounts[sid]);
                    panel.Children.Add(UI.Text("Начало: " + UI.Time(s.N("started")), 12, "#CED7E6"));
                    // A non-zero ended_at marks a session that has finished but is still open,
                    // waiting for payment.
                    panel.Children.Add(UI.Button(s.N("ended_at") > 0 ? "Ожидает оплаты" : "Открыть чек", () => SessionView(sid), true));
                }
                else if (status == "free" || status == "reservation_soon") panel.Children.Add(UI.Button("Начать сессию", () => StartSession(pid, 0), true));
                // Picks the earliest-starting booked reservation that has not yet ended. A booking
                // already in progress is included because the filter is on ends, not starts.
                var next = S.Db.Query("SELECT * FROM bookings WHERE place_id=" + pid + " AND status='booked' AND ends>" + ClubService.Now + " ORDER BY starts LIMIT 1");
                if (next.Count > 0) { var b = next[0]; panel.Children.Add(UI.Text("Бронь: " + UI.Time(b.N("starts")) + " – " + UI.Time(b.N("ends")) + "\n" + b.S("guest"), 13, "#F4A64B")); panel.Children.Add(UI.Button("Открыть бронь", () => { page = "Брони"; Refresh(); }, false)); }
                if (S.Manager) panel.Children.Add(UI.Button("Состояние места", () => Place(pid), false));
                if (S.User.S("role")=="owner") panel.Children.Add(UI.Button("Звук в кабинке", () => CabinSound(pid), false));
                if (p.N("sleep_enabled") == 1) panel.Children.Add(UI.Button("В режим покоя", () => { S.ManualSleep(pid); Refresh(); }, false));
                // The console control button appears for the owner, or for any user once the place
                // has a non-empty "host" console setting.
                if (S.User.S("role")=="owner" || S.ConsoleSetting(pid,"host","")!="") panel.Children.Add(UI.Button("Управление PS · LAN / Wi-Fi", () => NetworkControl(pid), false));
            }
            // Each pending or failed sleep job gets its own hint and bar. Retry is offered only
            // for failed jobs, and cancel is offered for both.
            foreach (var job in S.Db.Query("SELECT j.*,p.name FROM console_jobs j JOIN places p ON p.id=j.place_id WHERE j.status IN ('pending','failed')"))
            {
                long jid = job.N("id");
                Hint(job.S("name") + ": " + (job.S("status") == "failed" ? "Ошибка режима покоя: " + job.S("error") : "Режим покоя в " + UI.Time(job.N("due"))));
                var jobBar = Bar();
                jobBar.Children.Add(UI.Button("Отменить", () => { S.CancelSleep(jid); Refresh(); }, false));
                if (job.S("status") == "failed") jobBar.Children.Add(UI.Button("Повторить", () => { S.RetrySleep(jid); Refresh(); }, false));
            }
        }
        /// <summary>
        /// Lists sessions that are finished (ended_at &gt; 0) but still open. Each button opens
        /// Checkout for that session, then closes the list and redraws the hall.
        /// </summary>
        void PendingPayments()
        {
            var f = new Form(this, "К оплате");
            var sessions = S.Db.Query("SELECT s.id,p.name FROM sessions s JOIN places p ON p.id=s.place_id WHERE s.status='open' AND s.ended_at>0");
            if (sessions.Count == 0) f.Note("Завершённых игр без оплаты нет. Для расчёта текущей игры откройте её чек в зале.");
            foreach (var s in sessions) { long id = s.N("id"); f.Fields.Children.Add(UI.Button(s.S("name") + " · Оплатить", () => { Checkout(id, 0, 0); f.Close(); Refresh(); }, true)); }
            f.ShowDialog();
        }

        /// <summary>
        /// Runs the periodic update. With no logged-in user it does nothing, and any exception is
        /// shown in notice instead of propagating.
        /// </summary>
        void Tick()
        {
            if (S.User == null) return;
            try
            {
                // If the hall data changed since the last render, the hall is rebuilt and this
                // pass ends. The new text blocks are filled on the following call.
                if (page=="Зал" && body!=null && hallSignature != HallSignature()) { Refresh(); return; }
                foreach (var s in S.Db.Query("SELECT * FROM sessions WHERE status='open'")) {
                    TickCabinAudio(s);
                 // Elapsed is taken at ClubService.Now. Remaining is computed by ClubService from
                 // the session row alone.
                 long id = s.N("id"), ended = s.N("ended_at"); bool open = s.S("session_type")=="open"; long elapsed = ClubService.Elapsed(s, ClubService.Now), remaining = ClubService.Remaining(s);
                 // Finished sessions get a payment prefix and paused ones a pause prefix. Only
                 // sessions whose card registered a clock are updated.
                 if (clocks.ContainsKey(id)) clocks[id].Text = (ended>0 ? "К оплате · " : s.N("paused")==1 ? "Пауза · " : "") + Duration(open?elapsed:remaining);
                 // The second line adds the session's goods total from S.Goods to the play amount,
                 // both formatted by Money.
                 if (amounts.ContainsKey(id)) amounts[id].Text = "Игра: " + Money(ClubService.PlayAmount(s, ClubService.Now)) + "\nС товарами: " + Money(ClubService.PlayAmount(s, ClubService.Now) + S.Goods(id));
                    // The sound plays at most once per key, because notified.Add returns false for
                    // a key it already holds. The key joins id, ends and "warn" or "end". For
                    // session 7 with ends 1000 and 120 seconds left (if WarningSeconds is at least
                    // 120), the key is "7:1000:warn". At zero it becomes "7:1000:end", and
                    // extending the session changes ends, which re-arms both sounds.
                    if (!open && remaining <= WarningSeconds && s.N("ended_at") == 0 && s.N("paused") == 0 && S.Setting("sound", "1") == "1" && notified.Add(id + ":" + s.N("ends") + ":" + (remaining == 0 ? "end" : "warn"))) SystemSounds.Exclamation.Play();
                    // Later sessions in the loop overwrite earlier ones, so notice shows the last
                    // qualifying session.
                    if (!open && remaining <= WarningSeconds && s.N("ended_at") == 0 && s.N("paused") == 0 && notice != null) notice.Text = "Сессия #" + id + ": " + (remaining == 0 ? "время вышло" : "осталось " + Duration(remaining));
                }
                var pendingJobs = S.Db.Query("SELECT j.*,p.name FROM console_jobs j JOIN places p ON p.id=j.place_id WHERE j.status='pending' ORDER BY due LIMIT 1");
                // Written after the session loop, so the soonest pending sleep job takes over
                // notice. Math.Max shows an overdue job as zero instead of a negative duration.
                if (pendingJobs.Count>0 && notice != null) notice.Text = pendingJobs[0].S("name")+" перейдёт в режим покоя через "+Duration(Math.Max(0,pendingJobs[0].N("due")-ClubService.Now));
                RunConsoleJobs();
            }
            catch (Exception ex) { if (notice != null) notice.Text = ex.Message; }
        }
        /// <summary>
        /// Edits a place's sleep-mode settings. The stored sleep_when maps to a select index:
        /// "finish" to 1, "manual" to 2, anything else to 0.
        /// </summary>
        void SleepSettings(long place)
        {
            var p = S.Db.One("SELECT * FROM places WHERE id=" + place);
            var f = new Form(this, "Режим покоя PS"); f.Note("Требуется подключённый и сопряжённый адаптер управления консолью. Адрес ниже принимает POST {command: standby} и подтверждает выполненную команду ответом 2xx.");
            var enabled = f.Check("Включить автоматическое управление", p.N("sleep_enabled") == 1);
            var when = f.Select("Когда", new[] { C(0, ""), C(1, ""), C(2, "") }, p.S("sleep_when") == "finish" ? 1 : p.S("sleep_when") == "manual" ? 2 : 0);
            var delay = f.Input("Задержка, секунд", p.S("sleep_delay")); var endpoint = f.Input("Адрес адаптера этой PS", p.S("sleep_endpoint"));
            // The selected index is mapped back through the same order, and the delay text is
            // passed to ClubService.Int with bounds 0 and 86400 seconds.
            f.Submit("Сохранить", () => S.SetSleepSettings(place, enabled.IsChecked == true, new[] { "payment", "finish", "manual" }[Form.Id(when)], ClubService.Int(delay.Text, 0, 86400), endpoint.Text)); f.ShowDialog();
        }
        /// <summary>
        /// Shows a live view of one session. Its action buttons each change the session through S,
        /// then close the dialog and refresh the hall.
        /// </summary>
        void SessionView(long id)
        {
            var s = S.Session(id); var f = new Form(this, "Сессия #" + id);
            f.Note("Начало: " + UI.Time(s.N("started")) + "\nКлиент: " + s.S("guest") + "\n" + s.S("comment"));
            var info = UI.Text("", 20, "#FFFFFF"); f.Fields.Children.Add(info);
            // Re-reads the session row each time it runs, so pauses, transfers or added goods
            // appear without reopening the dialog.
            Action update = () => { var r = S.Db.One("SELECT * FROM sessions WHERE id=" + id); info.Text = Duration(ClubService.Elapsed(r, ClubService.Now)) + "\nИгра: " + Money(ClubService.PlayAmount(r, ClubService.Now)) + "\nТовары и услуги: " + Money(S.Goods(id)); };
            // The one-second timer is stopped when the form closes, so update stops reading the
            // database afterwards.
            update(); var refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }; refresh.Tick += (x, e) => update(); refresh.Start(); f.Closed += (x, e) => refresh.Stop();
            // Extending, pausing, transferring and adding goods are offered only while the session
            // has not ended.
            if (s.N("ended_at") == 0)
            {
                // Minutes are passed to ClubService.Int with bounds 1 and 10080, and S.Extend
                // receives the result.
                if (s.S("session_type") == "prepaid") { var extra = f.Input("Продлить на минут", "30"); f.Fields.Children.Add(UI.Button("Продлить", () => { S.Extend(id, ClubService.Int(extra.Text, 1, 10080)); f.Close(); Refresh(); }, false)); }
                if (S.Manager) { f.Fields.Children.Add(UI.Button(s.N("paused") == 1 ? "Продолжить" : "Пауза", () => { S.Pause(id); f.Close(); Refresh(); }, false));
                    // Transfer targets are active places in state 'ready' that have no open
                    // session of their own.
                    var target = f.Select("Пересадка с сохранением тарифа", Choices("SELECT id,name FROM places WHERE active=1 AND state='ready' AND id NOT IN (SELECT place_id FROM sessions WHERE status='open')"), 0L);
                    f.Fields.Children.Add(UI.Button("Пересадить", () => { S.Transfer(id, Form.Id(target)); f.Close(); Refresh(); }, false)); }
                f.Fields.Children.Add(UI.Button("+ Товар / услуга", () => { AddProduct(id); update(); }, false));
            }
            // A line can be removed only while it has no sale_id and the session is not paid. A
            // null reason means the prompt was cancelled, and then nothing changes.
            foreach (var l in S.Db.Query("SELECT * FROM lines WHERE session_id=" + id)) { f.Note(l.S("name") + " × " + l.N("qty") + " = " + Money(l.N("qty") * l.N("price"))); if (l.N("sale_id") == 0 && s.S("payment_status")!="paid") { long lineId=l.N("id"); f.Fields.Children.Add(UI.Button("Убрать позицию", () => { string reason=Reason("Причина отмены позиции"); if (reason!=null){ S.RemoveLine(lineId, reason); f.Close(); Refresh(); } }, false)); } }
            if (S.Manager && s.N("ended_at")==0) { var newTariff=f.Select("Перерасчёт: тариф для всей сессии", Choices("SELECT id,name FROM tariffs WHERE active=1"), s.N("tariff_id")); f.Fields.Children.Add(UI.Button("Применить новый тариф ко всему времени", () => { if (Ask("Пересчитать всю игру по новому тарифу? Товары и время сохранятся.")) { S.ChangeSessionTariff(id, Form.Id(newTariff)); f.Close(); Refresh(); } }, false)); }
            // For a session that has already ended, S.Finish is still called before Checkout.
            f.Fields.Children.Add(UI.Button(s.N("ended_at") > 0 ? "Перейти к оплате" : "Завершить сессию", () => { S.Finish(id); Checkout(id, 0, 0); f.Close(); Refresh(); }, true));
            f.ShowDialog();
        }
        /// <summary>
        /// Creates a tariff when id is 0 and edits it otherwise. New tariffs default to 60 minutes
        /// and a 1-minute rounding step.
        /// </summary>
        void Tariff(long id)
        {
            var t = id == 0 ? new Row() : S.Db.One("SELECT * FROM tariffs WHERE id=" + id);
            var f = new Form(this, "Тариф"); var name = f.Input("Название", t.S("name")); var price = f.Input("Полная цена пакета, ₸", UI.Amount(t.N("price"))); var mins = f.Input("Время пакета, минут", id == 0 ? "60" : t.S("minutes"));
            var round = f.Input("Шаг округления вверх, минут (1 / 5 / 10 / 15 / 30 / свой)", id == 0 ? "1" : t.S("rounding_minutes"));
            var minimum = f.Input("Минимальная стоимость", UI.Amount(t.N("minimum_charge"))); var pauses = f.Check("Учитывать паузы в оплате", t.N("bill_pauses") == 1);
            // SaveTariff must run first. For a new tariff, the billing settings go to max(id) from
            // tariffs, which assumes the inserted row has the largest id. Rounding is bounded to
            // 1–1440 minutes and duration to 1–10080.
            f.Submit("Сохранить", () => { int r = ClubService.Int(round.Text, 1, 1440); long m = ClubService.Money(minimum.Text); S.SaveTariff(id, name.Text, ClubService.Money(price.Text), ClubService.Int(mins.Text, 1, 10080)); S.SaveBilling(id == 0 ? S.Db.Num("SELECT max(id) FROM tariffs") : id, r, m, pauses.IsChecked == true); });
            // The hall is refreshed only when the form reports a true dialog result.
            if (f.ShowDialog()==true) Refresh();
        }
        /// <summary>
        /// Opens the stock count dialog. It needs a sync link, a cloud client and a login starting
        /// with "cloud:". The club id and form controls are kept in fields for ReadRevision and
        /// RunStockCount, and the revision is read once the form has loaded.
        /// </summary>
        void CountWindow()
        {
            if (S.Sync == null || Program.Cloud == null || !S.User.S("login").StartsWith("cloud:")) { MessageBox.Show("Войдите в аккаунт сотрудника и подключитесь к интернету."); return; }
            countClub=Program.Cloud.State.ClubId;
            countForm = new Form(this, "Ревизия склада"); countForm.Height=700;
            countPanel=new StackPanel(); countMessage=UI.Text("",14,"#EEEEEE"); countForm.Fields.Children.Add(countMessage); countForm.Fields.Children.Add(countPanel);
            countForm.Loaded += (se,ev)=>ReadRevision(RunStockCount,null);
            countForm.ShowDialog();
        }
        void TournamentsPage()
        {
            // Without a sync link, only the explanatory hint is shown and no button is added.
            if (S.Sync == null) {
                Hint("Турниры работают с общей базой сайта. Войдите в аккаунт клуба и подключитесь к интернету.");
                return;
            }
            Hint("Создание турниров, участники и результаты текущего филиала.");
            body.Children.Add(UI.Button("Открыть турниры",
                () => new TournamentWindow(this,
                        CustomersStore()).ShowDialog(),
                true));
        }
        /// <summary>
        /// Shows cloud account status and backup actions. It returns after a single hint when
        /// Program.Cloud is null.
        /// </summary>
        void CloudPage()
        {
            if (Program.Cloud == null) { Hint("Облако недоступно в тестовом режиме."); return; }
            var c = Program.Cloud;
            // Days left is the ceiling of the time until expiry, clamped at zero; 2.3 days shows
            // as 3. An expiry of DateTime.MinValue shows a dash instead of a date.
            if (S.User!=null && S.User.S("role")=="owner") Hint("Подписка: " + (c.State.SubscriptionPlan=="trial" ? "Пробные 14 дней" : "10 000 ₸ / 30 дней · 45 000 ₸ / 6 месяцев · 90 000 ₸ / год · без ограничения PS") + "\n" + (c.State.SubscriptionStatus=="cancelled" ? "Отменена" : (c.State.SubscriptionStatus=="active" && c.State.SubscriptionExpires>DateTime.UtcNow ? "Активна" : "Истекла или не активирована")) + "\nОсталось дней: " + (c.State.SubscriptionStatus=="active" ? Math.Max(0d,Math.Ceiling((c.State.SubscriptionExpires-DateTime.UtcNow).TotalDays)) : 0) + "\nДо: " + (c.State.SubscriptionExpires==DateTime.MinValue ? "—" : c.State.SubscriptionExpires.ToLocalTime().ToString("dd.MM.yyyy HH:mm")));
            // A LastBackup of DateTime.MinValue means no copy has been sent yet.
            Hint("Клуб: " + c.State.ClubName + "\n" + c.Status + "\nОфлайн-доступ до: " + c.State.OfflineUntil.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + "\nПоследняя отправленная копия: " + (c.State.LastBackup == DateTime.MinValue ? "Пока нет" : c.State.LastBackup.ToLocalTime().ToString("dd.MM.yyyy HH:mm")));
            Hint("Рабочие справочники, активные сессии и смены синхронизируются с облаком. Копия данных хранится на этом компьютере.");
            var bar = Bar();
            if (S.Sync != null) bar.Children.Add(UI.Button("Синхронизировать сейчас", () => { S.Sync.SyncNow(); Refresh(); }, true));
            bar.Children.Add(UI.Button("Проверить доступ", () => CloudRun(c.Refresh), false));
            bar.Children.Add(UI.Button("Сохранить копию в облако", () => CloudRun(() => c.Upload(S.Db)), true));
            // The suggested file name carries the local timestamp. The downloaded bytes are
            // written only if the user confirms the save dialog.
            bar.Children.Add(UI.Button("Скачать копию", () => CloudRun(async () => { var dialog = new SaveFileDialog { FileName = "pscm-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".sqlite", Filter = "SQLite|*.sqlite" }; if (dialog.ShowDialog() == true) File.WriteAllBytes(dialog.FileName, await c.Download()); }), false));
            Hint("Для восстановления скачайте копию и закройте приложение. Не заменяйте рабочую базу при открытой программе. Подробности — в инструкции версии 1.1.");
        }
    }
}
