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
        void Hall()
        {
            if (!S.Manager)
            {
                bool shift = S.Db.Num("SELECT count(*) FROM shifts WHERE closed IS NULL") > 0;
                Hint(shift ? "Выберите свободное место для новой игры. Откройте чек, чтобы добавить товары и принять оплату."
                           : "Сначала откройте смену, затем запускайте игры и принимайте оплату.");
                var bar = Bar();
                bar.Children.Add(UI.Button(shift ? "Моя смена" : "Открыть смену", () => { page = "Смены"; Refresh(); }, !shift));
                bar.Children.Add(UI.Button("К оплате", () => PendingPayments(), false));
                bar.Children.Add(UI.Button("Брони", () => { page = "Брони"; Refresh(); }, false));
            }
            amounts.Clear();
            hallSignature = HallSignature();
            var places = S.Db.Query("SELECT * FROM places WHERE active=1 ORDER BY id");
            var statusBar = Bar();
            statusBar.Children.Add(UI.Button("Все — " + places.Count, () => { statusFilter = "all"; Refresh(); }, false));
            foreach (var state in ClubService.PlaceStatuses)
            {
                string filter = state;
                var button = UI.Button(ClubService.StatusLabel(state) + " — " + places.Count(p => S.GetGamingPlaceStatus(p, ClubService.Now) == state), () => { statusFilter = filter; Refresh(); }, false);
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
                if (statusFilter == "ending_soon" ? !IsEndingSoon(p.N("id")) : statusFilter != "all" && status != statusFilter) continue;
                long pid = p.N("id");
                var panel = new StackPanel { Margin = new Thickness(16) };
                var card = new Border { Width = 295, MinHeight = 280, Background = UI.B("#172335"), CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 12, 12), Child = panel, BorderThickness = new Thickness(3), BorderBrush = UI.B(ClubService.StatusColor(status)) };
                grid.Children.Add(card);
                panel.Children.Add(UI.Text(p.S("name"), 24, "#FFFFFF"));
                panel.Children.Add(UI.Text(ClubService.StatusLabel(status), 18, ClubService.StatusColor(status)));
                var sessions = S.Db.Query("SELECT * FROM sessions WHERE place_id=" + pid + " AND status='open'");
                if (sessions.Count > 0)
                {
                    var s = sessions[0]; long sid = s.N("id");
                    panel.Children.Add(UI.Text(s.S("session_type") == "open" ? "Открытая сессия · прошло" : "Предоплаченная · осталось", 13, "#CED7E6"));
                    clocks[sid] = UI.Text("", 27, "#FFFFFF"); panel.Children.Add(clocks[sid]);
                    amounts[sid] = UI.Text("", 16, "#FFFFFF"); panel.Children.Add(amounts[sid]);
                    panel.Children.Add(UI.Text("Начало: " + UI.Time(s.N("started")), 12, "#CED7E6"));
                    panel.Children.Add(UI.Button(s.N("ended_at") > 0 ? "Ожидает оплаты" : "Открыть чек", () => SessionView(sid), true));
                }
                else if (status == "free" || status == "reservation_soon") panel.Children.Add(UI.Button("Начать сессию", () => Start(pid, 0), true));
                var next = S.Db.Query("SELECT * FROM bookings WHERE place_id=" + pid + " AND status='booked' AND ends>" + ClubService.Now + " ORDER BY starts LIMIT 1");
                if (next.Count > 0) { var b = next[0]; panel.Children.Add(UI.Text("Бронь: " + UI.Time(b.N("starts")) + " – " + UI.Time(b.N("ends")) + "\n" + b.S("guest"), 13, "#F4A64B")); panel.Children.Add(UI.Button("Открыть бронь", () => { page = "Брони"; Refresh(); }, false)); }
                if (S.Manager) panel.Children.Add(UI.Button("Состояние места", () => Place(pid), false));
                if (S.User.S("role")=="owner") panel.Children.Add(UI.Button("Звук в кабинке", () => CabinAudioSettings(pid), false));
                if (p.N("sleep_enabled") == 1) panel.Children.Add(UI.Button("В режим покоя", () => { S.ManualSleep(pid); Refresh(); }, false));
                if (S.User.S("role")=="owner" || S.ConsoleSetting(pid,"host","")!="") panel.Children.Add(UI.Button("Управление PS · LAN / Wi-Fi", () => NetworkControl(pid), false));
            }
            foreach (var job in S.Db.Query("SELECT j.*,p.name FROM console_jobs j JOIN places p ON p.id=j.place_id WHERE j.status IN ('pending','failed')"))
            {
                long jid = job.N("id");
                Hint(job.S("name") + ": " + (job.S("status") == "failed" ? "Ошибка режима покоя: " + job.S("error") : "Режим покоя в " + UI.Time(job.N("due"))));
                var jobBar = Bar();
                jobBar.Children.Add(UI.Button("Отменить", () => { S.CancelSleep(jid); Refresh(); }, false));
                if (job.S("status") == "failed") jobBar.Children.Add(UI.Button("Повторить", () => { S.RetrySleep(jid); Refresh(); }, false));
            }
        }
        void PendingPayments()
        {
            var f = new Form(this, "К оплате");
            var sessions = S.Db.Query("SELECT s.id,p.name FROM sessions s JOIN places p ON p.id=s.place_id WHERE s.status='open' AND s.ended_at>0");
            if (sessions.Count == 0) f.Note("Завершённых игр без оплаты нет. Для расчёта текущей игры откройте её чек в зале.");
            foreach (var s in sessions) { long id = s.N("id"); f.Fields.Children.Add(UI.Button(s.S("name") + " · Оплатить", () => { Checkout(id, 0, 0); f.Close(); Refresh(); }, true)); }
            f.ShowDialog();
        }

        void Tick()
        {
            if (S.User == null) return;
            try
            {
                if (page=="Зал" && body!=null && hallSignature != HallSignature()) { Refresh(); return; }
                foreach (var s in S.Db.Query("SELECT * FROM sessions WHERE status='open'")) {
                    TickCabinAudio(s);
                 long id = s.N("id"), ended = s.N("ended_at"); bool open = s.S("session_type")=="open"; long elapsed = ClubService.Elapsed(s, ClubService.Now), remaining = ClubService.Remaining(s);
                 if (clocks.ContainsKey(id)) clocks[id].Text = (ended>0 ? "К оплате · " : s.N("paused")==1 ? "Пауза · " : "") + Duration(open?elapsed:remaining);
                 if (amounts.ContainsKey(id)) amounts[id].Text = "Игра: " + Money(ClubService.PlayAmount(s, ClubService.Now)) + "\nС товарами: " + Money(ClubService.PlayAmount(s, ClubService.Now) + S.Goods(id));
                    long remainingSeconds = ClubService.Remaining(s);
                    if (!open && remainingSeconds <= WarningSeconds && s.N("ended_at") == 0 && s.N("paused") == 0 && S.Setting("sound", "1") == "1" && notified.Add(id + ":" + s.N("ends") + ":" + (remainingSeconds == 0 ? "end" : "warn"))) SystemSounds.Exclamation.Play();
                    if (!open && remainingSeconds <= WarningSeconds && s.N("ended_at") == 0 && s.N("paused") == 0 && notice != null) notice.Text = "Сессия #" + id + ": " + (remainingSeconds == 0 ? "время вышло" : "осталось " + Duration(remainingSeconds));
                }
                var pendingJobs = S.Db.Query("SELECT j.*,p.name FROM console_jobs j JOIN places p ON p.id=j.place_id WHERE j.status='pending' ORDER BY due LIMIT 1");
                if (pendingJobs.Count>0 && notice != null) notice.Text = pendingJobs[0].S("name")+" перейдёт в режим покоя через "+Duration(Math.Max(0,pendingJobs[0].N("due")-ClubService.Now));
                RunSleepWorker();
            }
            catch (Exception ex) { if (notice != null) notice.Text = ex.Message; }
        }
        async void RunSleepWorker() {
            foreach (var job in S.Db.Query("SELECT j.*,p.sleep_cooldown FROM console_jobs j JOIN places p ON p.id=j.place_id WHERE j.status='pending' AND j.due<=? AND p.console_state='ready'", ClubService.Now)) {
                long id=job.N("id"), place=job.N("place_id");
                if (S.Db.Num("SELECT count(*) FROM sessions WHERE place_id=? AND status='open'",place)>0) { S.Audit("auto_sleep","place",place,"Режим покоя отменён: кабинка занята"); S.Execute("UPDATE console_jobs SET status='cancelled',checked=? WHERE id=?",ClubService.Now,id); continue; }
                int lastSleep=(int)S.Db.Num("SELECT ifnull(last_sleep,0) FROM places WHERE id=?",place);
                long wait=lastSleep+job.N("sleep_cooldown")-ClubService.Now;
                if (wait>0) { S.SaveJob(id,false,"Выполнение на паузе: адаптер уже выполнял команду, повтор через "+wait+" сек."); continue; }
                S.Execute("UPDATE console_jobs SET status='checking',attempts=attempts+1 WHERE id=?",id);
                var result=await CallConsole(place,"status");
                S.SaveJob(id,result.State=="ready",result.Message);
                if (result.State=="ready") S.Audit("auto_sleep","place",place,"Успешно: "+result.Message);
                else if (result.WasBusy) S.Execute("UPDATE places SET last_sleep=? WHERE id=?",ClubService.Now,place);
            }
        }
        void SleepSettings(long place)
        {
            var p = S.Db.One("SELECT * FROM places WHERE id=" + place);
            var f = new Form(this, "Режим покоя PS"); f.Note("Требуется подключённый и сопряжённый адаптер управления консолью. Адрес ниже принимает POST {command: standby} и подтверждает выполненную команду ответом 2xx.");
            var en = f.Check("Включить автоматическое управление", p.N("sleep_enabled") == 1);
            var when = f.Select("Когда", new[] { C(0, ""), C(1, ""), C(2, "") }, p.S("sleep_when") == "finish" ? 1 : p.S("sleep_when") == "manual" ? 2 : 0);
            var delay = f.Input("Задержка, секунд", p.S("sleep_delay")); var endpoint = f.Input("Адрес адаптера этой PS", p.S("sleep_endpoint"));
            f.Submit("Сохранить", () => S.SetSleepSettings(place, en.IsChecked == true, new[] { "payment", "finish", "manual" }[Form.Id(when)], ClubService.Int(delay.Text, 0, 86400), endpoint.Text)); f.ShowDialog();
        }
        async void Start(long place, long booking)
        {
            var f = new Form(this, "Начало игры"); var kind = f.Select("Формат", new[] { C(0, "Открытая сессия"), C(1, "Предоплаченный пакет") }, 0L);
            var guest = f.Input("Клиент", ""); var people = f.Input("Игроков", "1"); var biz = f.Check("Бизнес-игрок", false);
            ComboBox tariff=null, card=null;
            f.Submit("Начать и включить PS", () => { try { long session = S.Start(place, Form.Id(kind), Form.Id(tariff), guest.Text, f.Day(false).Text + " " + f.Time(false).Text, booking, ClubService.Int(people.Text,1,8), biz.IsChecked==true, Form.Id(card)); if (Form.Id(kind)==1) SessionView(session); }
            catch (Exception e) { Show(e); } });
            while (true) {
                card = f.Select("Карта клиента", Customers().ToArray(), 0L);
                tariff = f.Select("Тариф", Choices("SELECT id,name FROM tariffs WHERE active=1"), 0L);
                if (S.Sync != null) { f.Note("Карта автоматически применяет закреплённые для неё тарифы. Вместо однократной скидки создайте карту с категорией «Именинник» или «Школьник»."); break; }
                if (Form.Id(card)<=0) { f.Note("Локальный режим: выберите карту клиента или создайте постоянную карту."); f.Fields.Children.Add(UI.Button("Создать карту",()=>{new CustomerCard(0,Customers(),null,true).ShowDialog();f.Close();Start(place,booking);})); break; }
                long cat=S.Db.Num("SELECT ifnull(tariff_category,0) FROM customers WHERE id=?",Form.Id(card));
                var allowed=cat==0?new DataTable():S.Sync.Query("SELECT t.id,t.name,discount_percent FROM time_tariff_discounts d JOIN time_tariffs t ON t.id=d.time_tariff_id WHERE client_category_id=? AND t.is_active=1",cat);
                if (allowed.Rows.Count==0) break;
                var rows=allowed.Rows.Cast<DataRow>().Select(r=> new Choice(r.N("id"),r.S("name")+" -"+r["discount_percent"].ToString())).ToArray();
                f.Fields.Children.Add(new TextBlock{Text="Для категории карты разрешены тарифы:",Foreground=System.Windows.Media.Brushes.White,Margin=new Thickness(0,8,0,4)});
                tariff=f.Select("Разрешённый тариф",rows,0L); break;
            }
            var note = f.Note("");
            if (booking == 0 && place > 0 && S.Sync != null) {
                string age = await S.Sync.BookingAgeAsync(place);
                var conflict = S.Sync.Query("SELECT id,starts_at,ends_at,customer_name FROM bookings WHERE place_id=? AND status IN ('new','confirmed') AND ends_at>@n ORDER BY starts_at LIMIT 1", place, ClubService.Now).Rows.Cast<DataRow>().FirstOrDefault();
                if (age != "") note.Text = "На сайте зафиксирована бронь: " + age + ".";
                if (conflict != null) f.Note("Закрепить за бронью: " + conflict.S("customer_name") + " · " + UI.Time(conflict.N("starts_at")) + "–" + UI.Time(conflict.N("ends_at")));
                f.Submit("Закрепить бронь на это место", () => { if (conflict != null && long.TryParse(conflict["id"].ToString(), out long id)) { Start(place, id); f.Close(); } });
                f.Submit("Начать свободную игру", () => { Start(place, 1); f.Close(); });
            }
            f.ShowDialog();
        }
        void SessionView(long id)
        {
            var s = S.Session(id); var f = new Form(this, "Сессия #" + id);
            f.Note("Начало: " + UI.Time(s.N("started")) + "\nКлиент: " + s.S("guest") + "\n" + s.S("comment"));
            var info = UI.Text("", 20, "#FFFFFF"); f.Fields.Children.Add(info);
            Action update = () => { var r = S.Db.One("SELECT * FROM sessions WHERE id=" + id); info.Text = Duration(ClubService.Elapsed(r, ClubService.Now)) + "\nИгра: " + Money(ClubService.PlayAmount(r, ClubService.Now)) + "\nТовары и услуги: " + Money(S.Goods(id)); };
            update(); var refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }; refresh.Tick += (x, e) => update(); refresh.Start(); f.Closed += (x, e) => refresh.Stop();
            if (s.N("ended_at") == 0)
            {
                if (s.S("session_type") == "prepaid") { var extra = f.Input("Продлить на минут", "30"); f.Fields.Children.Add(UI.Button("Продлить", () => { S.Extend(id, ClubService.Int(extra.Text, 1, 10080)); f.Close(); Refresh(); }, false)); }
                if (S.Manager) { f.Fields.Children.Add(UI.Button(s.N("paused") == 1 ? "Продолжить" : "Пауза", () => { S.Pause(id); f.Close(); Refresh(); }, false));
                    var target = f.Select("Пересадка с сохранением тарифа", Choices("SELECT id,name FROM places WHERE active=1 AND state='ready' AND id NOT IN (SELECT place_id FROM sessions WHERE status='open')"), 0L);
                    f.Fields.Children.Add(UI.Button("Пересадить", () => { S.Transfer(id, Form.Id(target)); f.Close(); Refresh(); }, false)); }
                f.Fields.Children.Add(UI.Button("+ Товар / услуга", () => { AddProduct(id); update(); }, false));
            }
            foreach (var l in S.Db.Query("SELECT * FROM lines WHERE session_id=" + id)) { f.Note(l.S("name") + " × " + l.N("qty") + " = " + Money(l.N("qty") * l.N("price"))); if (l.N("sale_id") == 0 && s.S("payment_status")!="paid") { long lineId=l.N("id"); f.Fields.Children.Add(UI.Button("Убрать позицию", () => { string reason=Reason("Причина отмены позиции"); if (reason!=null){ S.RemoveLine(lineId, reason); f.Close(); Refresh(); } }, false)); } }
            if (S.Manager && s.N("ended_at")==0) { var newTariff=f.Select("Перерасчёт: тариф для всей сессии", Choices("SELECT id,name FROM tariffs WHERE active=1"), s.N("tariff_id")); f.Fields.Children.Add(UI.Button("Применить новый тариф ко всему времени", () => { if (Ask("Пересчитать всю игру по новому тарифу? Товары и время сохранятся.")) { S.ChangeSessionTariff(id, Form.Id(newTariff)); f.Close(); Refresh(); } }, false)); }
            f.Fields.Children.Add(UI.Button(s.N("ended_at") > 0 ? "Перейти к оплате" : "Завершить сессию", () => { S.Finish(id); Checkout(id, 0, 0); f.Close(); Refresh(); }, true));
            f.ShowDialog();
        }
        void Tariff(long id)
        {
            var t = id == 0 ? new Row() : S.Db.One("SELECT * FROM tariffs WHERE id=" + id);
            var f = new Form(this, "Тариф"); var name = f.Input("Название", t.S("name")); var price = f.Input("Полная цена пакета, ₸", UI.Amount(t.N("price"))); var mins = f.Input("Время пакета, минут", id == 0 ? "60" : t.S("minutes"));
            var round = f.Input("Шаг округления вверх, минут (1 / 5 / 10 / 15 / 30 / свой)", id == 0 ? "1" : t.S("rounding_minutes"));
            var minimum = f.Input("Минимальная стоимость", UI.Amount(t.N("minimum_charge"))); var pauses = f.Check("Учитывать паузы в оплате", t.N("bill_pauses") == 1);
            f.Submit("Сохранить", () => { int r = ClubService.Int(round.Text, 1, 1440); long m = ClubService.Money(minimum.Text); S.SaveTariff(id, name.Text, ClubService.Money(price.Text), ClubService.Int(mins.Text, 1, 10080)); S.SaveBilling(id == 0 ? S.Db.Num("SELECT max(id) FROM tariffs") : id, r, m, pauses.IsChecked == true); });
            if (f.ShowDialog()==true) Refresh();
        }
        void CountWindow()
        {
            if (S.Sync == null || Program.Cloud == null || !S.User.S("login").StartsWith("cloud:")) { MessageBox.Show("Войдите в аккаунт сотрудника и подключитесь к интернету."); return; }
            string club=Program.Cloud.State.ClubId;
            var f = new Form(this, "Ревизия склада"); f.Height=700;
            var panel=new StackPanel(); var msg=UI.Text("",14,"#EEEEEE"); f.Fields.Children.Add(msg); f.Fields.Children.Add(panel);
            bool busy=false;
            Func<string,string,string,decimal?,string,Task> run=null;
            run=async (mode,counter,barcode,quantity,comment)=>{
                if(busy)return; busy=true; msg.Text="Отправляем…";
                try{ await Program.Cloud.CountAsync(club,counter,barcode,quantity,mode,comment); msg.Text="Сохранено";
                    DataTable items=await Program.Cloud.Api("list",new Dictionary<string,object>{{"club",club}});
                    panel.Children.Clear();
                    foreach(DataRow r in items.Rows){
                        var name=new Label{Content=r["name"].ToString()+" · "+r["uom"].ToString(),Foreground=System.Windows.Media.Brushes.White, Width=300};
                        var board=r["board_qty"]==DBNull.Value?"—":decimal.Parse(r["board_qty"].ToString()).ToString("0.###");
                        var note=UI.Text("В кассе: "+r["till_qty"]+" · Склад: "+board+" · Ваших проверок: "+r["counted_qty"],13,"#CED7E6");
                        var comboRow=new WrapPanel();
                        var qty=new TextBox{Width=140,Text=mode=="set"?r["board_qty"]?.ToString():"1"};
                        var btn=UI.Button("Счёт",()=>run(mode,counter,r["barcode"].ToString(),decimal.Parse(qty.Text),""),false);
                        var reason=new TextBox{Name="reason",Width=220,ToolTip="Причина списания или обоснованное исправление",Text="Ревизия склада"};
                        var reset=UI.Button("Списать 1",()=>{if(Ask("Списать единицу и записать причину в журнал?"))run("set",counter,r["barcode"].ToString(),Math.Max(0,(r["board_qty"]==DBNull.Value?0:decimal.Parse(r["board_qty"].ToString()))-1),reason.Text);},false);
                        comboRow.Children.Add(qty); comboRow.Children.Add(btn); comboRow.Children.Add(reset); comboRow.Children.Add(reason);
                        panel.Children.Add(UI.Text(r["barcode"].ToString(),12,"#CED7E6")); panel.Children.Add(name); panel.Children.Add(note); panel.Children.Add(comboRow);
                    }
                }catch(Exception ex){MessageBox.Show(ex.Message.StartsWith("ERROR:")?ex.Message.Substring(6):ex.Message);} finally{busy=false;}
            };
            f.Loaded += async (se,ev)=>{
                try{DataTable counters=await Program.Cloud.Api("list_counters",new Dictionary<string,object>{{"club",club}});
                    f.Fields.Children.Add(new Label{Content="Счётчик",Foreground=System.Windows.Media.Brushes.White});
                    var counterBox=new ComboBox();counterBox.Width=300;foreach(DataRow c in counters.Rows)counterBox.Items.Add(new Choice(Convert.ToInt64(c["id"]),c["name"].ToString()));counterBox.SelectedIndex=0;f.Fields.Children.Add(counterBox);
                    TextBox barcode=new TextBox{Width=300,Height=42,Text="ШК"};
                    TextBox count=new TextBox{Width=150,Height=42,Text="1"};
                    PasswordBox limit=new PasswordBox{Width=180,Height=42};
                    var comment=new TextBox{Width=300,Height=42,Text="Ревизия склада"};
                    Action<string,decimal,string> hit=(code,delta,check)=>{string m=check==null?"добавить":"set";decimal q=check==null?delta:(count.SelectedText.Length>0?decimal.Parse(count.SelectedText):0)+delta;run(m,((Choice)counterBox.SelectedItem).Id.ToString(),code,q,check+" "+comment.Text);barcode.Text="ШК";count.Text="1";};
                    barcode.PreviewKeyDown+=(o,k)=>{ if(k.Key==System.Windows.Input.Key.Enter){k.Handled=true;hit(barcode.Text,1,null);} };
                    count.PreviewKeyDown+=(o,k)=>{ if(k.Key==System.Windows.Input.Key.Enter){k.Handled=true;decimal q=Math.Max(0,decimal.Parse(count.Text.Length==0?"0":count.Text));hit(barcode.Text,q,count.Text);} };
                    f.Fields.Children.Add(new Label{Content="Код товара",Foreground=System.Windows.Media.Brushes.White});
                    f.Fields.Children.Add(barcode);f.Fields.Children.Add(new Label{Content="Количество для проверки",Foreground=System.Windows.Media.Brushes.White});f.Fields.Children.Add(count);
                    f.Fields.Children.Add(new Label{Content="Цифровой пароль подтверждения",Foreground=System.Windows.Media.Brushes.White});f.Fields.Children.Add(limit);
                    Action<string> confirm=null;
                    f.Fields.Children.Add(UI.Button("Подтвердить выбранный для проверки код",()=>confirm("подтвердить")));
                    f.Fields.Children.Add(UI.Button("Сообщить, что товара нет",()=>confirm("не найден до приёмки")));
                    f.Fields.Children.Add(UI.Button("Завести новую позицию (админ-пароль)",()=>{
                        var name=new TextBox{Width=300,Height=42};var uom=new TextBox{Width=300,Height=42,Text="шт"};var bc=new TextBox{Width=300,Height=42,Text=barcode.Text};
                        var q=new TextBox{Width=150,Height=42,Text=count.Text};
                        f.Fields.Children.Add(new Label{Content="Штрих-код",Foreground=System.Windows.Media.Brushes.White});bc.PreviewKeyDown+=(o,k)=>{if(k.Key==System.Windows.Input.Key.Enter){k.Handled=true;var n=name.Text.Trim();if(n.Length>0){run("new_item",counterBox.SelectedValue.ToString(),bc.Text,decimal.Parse(q.Text),n+"|"+uom.Text);}}};
                        f.Fields.Children.Add(bc);f.Fields.Children.Add(new Label{Content="Название",Foreground=System.Windows.Media.Brushes.White});f.Fields.Children.Add(name);f.Fields.Children.Add(new Label{Content="Единица",Foreground=System.Windows.Media.Brushes.White});f.Fields.Children.Add(uom);f.Fields.Children.Add(new Label{Content="Количество",Foreground=System.Windows.Media.Brushes.White});f.Fields.Children.Add(q);
                        f.Submit("Отправить действие",()=>{var n=name.Text.Trim();if(n.Length==0){MessageBox.Show("Введите название товара.");return;}run("new_item",counterBox.SelectedValue.ToString(),bc.Text,decimal.Parse(q.Text),n+"|"+uom.Text);});
                        f.Fields.Children.Add(UI.Button("Начать инвентаризацию по этому счётчику",()=>run("start_count",counterBox.SelectedValue.ToString(),"",null,"")));
                        f.Fields.Children.Add(UI.Button("Завершить инвентаризацию и обновить остатки",()=>run("finish_count",counterBox.SelectedValue.ToString(),"",null,"")));
                        f.Fields.Children.Add(UI.Button("Отменить последнее действие",()=>run("undo_last",counterBox.SelectedValue.ToString(),"",null,"")));
                    },false));
                    confirm=(action)=>{if(!S.AdminSet("count_limit"))run(action,counterBox.SelectedValue.ToString(),barcode.Text,null,"");
                        else if(S.PasswordOk(limit.Password)){run(action,counterBox.SelectedValue.ToString(),barcode.Text,null,"");limit.Password="";}
                        else MessageBox.Show("Неверный пароль.");};
                    if(S.Setting("wedge_lab6","")=="1") S.UsbWedge(this,code=>{if(f.IsActive){barcode.Text=code;hit(code,1,null);}});
                }catch(Exception ex){msg.Text=ex.Message;}};
            f.ShowDialog();
        }
        void TournamentsPage()
        {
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
        async void PollCloud()
        {
            if (Program.Cloud == null || S.User == null) return;
            try {
                var commands = await Program.Cloud.Api("pending_commands");
                foreach (DataRow command in commands.Rows) {
                    long id = command.N("id");
                    string payload = command.S("payload");
                    string[] parts = payload.Split('\x1e');
                    string mode = parts.Length > 0 ? parts[0] : (command.S("command_name") == "update_now" ? "manual" : "soft");
                    string version = parts.Length > 1 ? parts[1] : "";
                    try {
                        if (command.S("command_name") == "update_now") {
                            await Program.Cloud.Api("set_update_state", new Dictionary<string, object> { { "state", "downloading" }, { "version", version }, { "mode", mode } });
                            var updater = new UpdateManager("https://download.example/updates/?app=psclubmanager");
                            var info = updater.CheckForUpdates();
                            if (info == null || (version != "" && info.TargetFullRelease.Version.ToString() != version))
                                throw new Exception("Пакет обновления ещё не готов на сервере");
                            if (updater.IsInstalled)
                                await updater.DownloadUpdatesAsync(info);
                            await Program.Cloud.Api("set_update_state", new Dictionary<string, object> { { "state", "installing" }, { "version", version }, { "mode", mode } });
                            updater.WaitExitThenApplyUpdates(info.TargetFullRelease);
                            await Program.Cloud.Api("ack", new Dictionary<string, object> { { "id", id } });
                            await Dispatcher.InvokeAsync(() => Close());
                        } else {
                            if (command.S("command_name") == "export_backup") {
                                var dialog = new SaveFileDialog { FileName = "pscm-" + Program.Cloud.State.Version + ".sql", Filter = "Копии PS Club Manager|*.sql" };
                                if (dialog.ShowDialog() != true) { await Program.Cloud.Api("ack", new Dictionary<string, object> { { "id", id }, { "state", "failed" }, { "message", "Выгрузка отменена на компьютере" } }); continue; }
                                string path = S.Finish();
                                File.Copy(path, dialog.FileName, true);
                                await Program.Cloud.Api("ack", new Dictionary<string, object> { { "id", id }, { "state", "exported" }, { "message", "Копия выгружена из клуба" } });
                                Refresh();
                                continue;
                            }
                            if (command.S("command_name") == "restore_backup" && Program.Cloud.ActivateRestore(id, parts.Length > 0 ? parts[0] : ""))
                                return;
                            bool hard = mode == "hard";
                            if (hard) S.Finish();
                            await Program.Cloud.Api("ack", new Dictionary<string, object> { { "id", id }, { "mode", mode } });
                            if (hard) Process.Start(Program.BasePath + "ZalmeRiaManager.exe");
                            await Dispatcher.InvokeAsync(() => Close());
                        }
                    } catch (Exception inner) { await Program.Cloud.Api("ack", new Dictionary<string, object> { { "id", id }, { "state", "failed" }, { "message", inner.Message } }); }
                }
            } catch { }
        }
        async void CloudRun(Func<Task> action)
        {
            Program.Cloud.Message = "";
            try { await action(); }
            catch (Exception ex) { Program.Cloud.Message = ex.Message.StartsWith("ERROR:") ? ex.Message.Substring(6) : ex.Message; }
            Refresh();
        }
        void CloudPage()
        {
            if (Program.Cloud == null) { Hint("Облако недоступно в тестовом режиме."); return; }
            var c = Program.Cloud;
            if (S.User!=null && S.User.S("role")=="owner") Hint("Подписка: " + (c.State.SubscriptionPlan=="trial" ? "Пробные 14 дней" : "10 000 ₸ / 30 дней · 45 000 ₸ / 6 месяцев · 90 000 ₸ / год · без ограничения PS") + "\n" + (c.State.SubscriptionStatus=="cancelled" ? "Отменена" : (c.State.SubscriptionStatus=="active" && c.State.SubscriptionExpires>DateTime.UtcNow ? "Активна" : "Истекла или не активирована")) + "\nОсталось дней: " + (c.State.SubscriptionStatus=="active" ? Math.Max(0d,Math.Ceiling((c.State.SubscriptionExpires-DateTime.UtcNow).TotalDays)) : 0) + "\nДо: " + (c.State.SubscriptionExpires==DateTime.MinValue ? "—" : c.State.SubscriptionExpires.ToLocalTime().ToString("dd.MM.yyyy HH:mm")));
            Hint("Клуб: " + c.State.ClubName + "\n" + c.Status + "\nОфлайн-доступ до: " + c.State.OfflineUntil.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + "\nПоследняя отправленная копия: " + (c.State.LastBackup == DateTime.MinValue ? "Пока нет" : c.State.LastBackup.ToLocalTime().ToString("dd.MM.yyyy HH:mm")));
            Hint("Рабочие справочники, активные сессии и смены синхронизируются с облаком. Копия данных хранится на этом компьютере.");
            var bar = Bar();
            if (S.Sync != null) bar.Children.Add(UI.Button("Синхронизировать сейчас", () => { S.Sync.SyncNow(); Refresh(); }, true));
            bar.Children.Add(UI.Button("Проверить доступ", () => CloudRun(c.RefreshState), false));
            bar.Children.Add(UI.Button("Сохранить копию в облако", () => CloudRun(async () => { c.State.LastBackup = await c.SendBackupAsync(S.Finish()); c.Activate(); }), true));
            bar.Children.Add(UI.Button("Скачать копию", () => CloudRun(() => { var dialog = new SaveFileDialog { FileName = "pscm-" + c.State.Version + ".sql", Filter = "Копии PS Club Manager|*.sql" }; return dialog.ShowDialog() == true ? c.DownloadBackupAsync(dialog.FileName) : Task.CompletedTask; }), false));
            Hint("Для восстановления скачайте копию и закройте приложение. Не заменяйте рабочую базу при открытой программе. Подробности — в инструкции версии 1.1.");
        }
    }
}
