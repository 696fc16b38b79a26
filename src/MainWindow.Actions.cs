/*
 * Runs the main window's actions for PS console commands, scheduled console jobs, password
 * changes, starting sessions and revision steps. Console commands and pending jobs share the
 * sleepBusy flag, so only one PS operation runs at a time. Each of them runs in Task.Run with its
 * own Database opened on the data path and a ClubService carrying the current user. A password
 * change goes to the cloud account or to the local store depending on the login prefix. Starting a
 * session uses a dialog whose submit begins an open or package session, and any chosen customer is
 * linked to it afterwards.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZalmeRia {
 public partial class MainWindow:Window {
  void OpenNetworkSettings(Form f,long place) {
   // The form is closed before the network settings open.
   f.Close();
   NetworkSettings(place);
  }
  async void RunConsoleCommand(long place,string command,TextBlock result,StackPanel buttons) {
   // sleepBusy is shared with RunConsoleJobs, so a command is refused while a scheduled job is
   // still running.
   if(sleepBusy) {result.Text="Дождитесь завершения предыдущей команды PS.";return;}
   if(command=="standby"&&!Ask("Перевести PS в режим покоя?"))return;
   // Standby is refused while the place has an open session whose ended_at is still 0.
   if(command=="standby"&&S.Db.Num("SELECT count(*) FROM sessions WHERE place_id="+place+" AND status='open' AND ended_at=0")>0) {result.Text="На PS идёт игра. Сначала завершите сессию.";return;}
   sleepBusy=true;
   buttons.IsEnabled=false;
   result.Text="Ожидаю подтверждение от PS…";
   // The path and user are read here on the calling thread, so the background lambda only uses
   // these copies.
   var path=Program.DataPath;
   var user=S.User;
   try {
    try {
     // If Auth throws, the catch below shows its message and the background work never starts.
     S.Auth();
     result.Text=await Task.Run(()=>{
      using(var db=new Database(path)) {
       var service=new ClubService(db){User=user};
       return service.RunConsoleNetwork(place,command);
      }
     });
    } catch(Exception ex) {result.Text=ex.Message;}
   } finally {
    // The flag and buttons are reset whether the command succeeded or threw.
    sleepBusy=false;
    buttons.IsEnabled=true;
   }
  }
  /// <summary>
  /// Holds the password dialog's controls; busy stops a second Save and, through OnClosing, stops
  /// the dialog closing while a save is running.
  /// </summary>
  sealed class PasswordChange {
   public Form form;
   public PasswordBox current;
   public PasswordBox next;
   public PasswordBox confirm;
   public TextBlock status;
   public bool busy;
   public MainWindow owner;
   public async void Save() {
    if(busy)return;
    busy=true;
    form.Fields.IsEnabled=false;
    status.Text="Проверяем и сохраняем…";
    try {
     try {
      if(next.Password!=confirm.Password)throw new Exception("Пароли не совпадают.");
      PasswordPolicy.Validate(next.Password);
      // Logins starting with "cloud:" must match the signed-in cloud user id before the change
      // goes to the cloud.
      if(owner.S.User.S("login").StartsWith("cloud:",StringComparison.Ordinal)) {
       if(Program.Cloud==null||owner.S.User.S("login")!="cloud:"+Program.Cloud.State.UserId)throw new Exception("Войдите заново в свой аккаунт.");
       await Program.Cloud.ChangePassword(current.Password,next.Password);
      } else owner.S.ChangeOwnPassword(current.Password,next.Password);
      current.Clear();
      next.Clear();
      confirm.Clear();
      // busy is cleared before Close, otherwise OnClosing would cancel the close.
      busy=false;
      form.Close();
      MessageBox.Show(owner,"Пароль изменён.","PS Club Manager");
     } catch(Exception ex) {
      // Connection failures and timeouts are reported as a generic no-connection message, and
      // other errors show their own text.
      status.Text=ex is HttpRequestException||ex is TaskCanceledException?"Нет связи с сервером. Проверьте интернет и повторите.":ex.Message;
     }
    } finally {
     busy=false;
     form.Fields.IsEnabled=true;
    }
   }
   public void Cancel() {
    form.Close();
   }
   public void OnClosing(object sender,CancelEventArgs e) {
    if(busy)e.Cancel=true;
   }
  }
  async void RunConsoleJobs() {
   // Returns early if another PS operation holds the flag or no pending job is due yet.
   if(sleepBusy||S.Db.Num("SELECT count(*) FROM console_jobs WHERE status='pending' AND due<="+ClubService.Now)==0)return;
   sleepBusy=true;
   try {
    try {
     var path=Program.DataPath;
     var user=S.User;
     await Task.Run(()=>{
      using(var db=new Database(path)) {
       var service=new ClubService(db){User=user};
       service.ProcessSleepJobs(service.SendConsoleSleep);
      }
     });
     // The view is refreshed only when the hall page is showing.
     if(page=="Зал")Refresh();
    } catch(Exception ex) {
     // Errors are shown only if a notice element exists.
     if(notice!=null)notice.Text="Управление PS: "+ex.Message;
    }
   } finally {
    sleepBusy=false;
   }
  }
  async void StartSession(long place,long booking) {
   Row selectedCustomer=null;
   long startedSession=0;
   var f=new Form(this,"Как начать сессию?");
   f.Note(S.Db.One("SELECT name FROM places WHERE id="+place).S("name"));
   var clientLabel=UI.Text("Клиент не выбран",13,"#CED7E6");
   if(S.Manager) {
    f.Fields.Children.Add(clientLabel);
    f.Fields.Children.Add(UI.Button("Выбрать клиента",()=>{
     var picker=new CustomerWindow(f,CustomersStore(),true);
     if(picker.ShowDialog()==true) {
      selectedCustomer=picker.SelectedCustomer;
      clientLabel.Text=selectedCustomer.S("name");
     }
    },false));
    f.Fields.Children.Add(UI.Button("Без клиента",()=>{
     selectedCustomer=null;
     clientLabel.Text="Клиент не выбран";
    },false));
   }
   // Mode 1 is a fixed package and mode 0 is open time, as calc and the submit handler read it.
   var mode=f.Select("Режим",new Choice[]{C(1L,""),C(0L,"")},0L);
   var tariff=f.Select("Тариф",Choices("SELECT id,name FROM tariffs WHERE active=1 AND minutes BETWEEN 1 AND 10080 AND price>=100"),0L);
   var preview=UI.Text("",15,"#CED7E6");
   f.Fields.Children.Add(preview);
   Action calc=()=>{
    try {
     var row=S.Db.One("SELECT * FROM tariffs WHERE id="+Form.Id(tariff));
     preview.Text=Form.Id(mode)==1L
      ?row.N("minutes")+" минут · "+Money(row.N("price"))+" за весь пакет"
      :"00:00:00 · время считается вверх\n"+Money(ClubService.Price(row.N("price"),60L,row.N("minutes")))+" / час";
    } catch {
     // Any failure, such as no tariff being selected, turns into a hint to add a tariff.
     preview.Text="Добавьте тариф в разделе «Тарифы».";
    }
   };
   tariff.SelectionChanged+=(a,b)=>calc();
   mode.SelectionChanged+=(a,b)=>calc();
   calc();
   // Finds the earliest other booked reservation for this place that has not ended yet.
   var future=S.Db.Query("SELECT * FROM bookings WHERE place_id="+place+" AND status='booked' AND id<>"+booking+" AND ends>"+ClubService.Now+" ORDER BY starts LIMIT 1");
   if(future.Count>0)f.Note("Следующая бронь: "+UI.Time(future[0].N("starts")));
   f.Submit("Начать",()=>{
    if(Form.Id(mode)==0L) {
     // Throwing stops the start when the user declines the warning about the upcoming booking.
     if(future.Count>0&&!Ask("Подтверждаете завершение игры до следующей брони?"))throw new Exception("Запуск отменён.");
     string guest="";
     int guests=1;
     if(booking>0) {
      var row=S.Db.One("SELECT * FROM bookings WHERE id="+booking);
      guest=row.S("guest");
      // The guest count is at least 1, so a booking with 0 guests starts with 1.
      guests=(int)Math.Max(1L,row.N("guests"));
     }
     // A chosen customer's name replaces the booking's guest name.
     startedSession=S.StartOpen(place,Form.Id(tariff),selectedCustomer==null?guest:selectedCustomer.S("name"),guests,"",booking);
     return;
    }
    startedSession=S.StartPackage(place,Form.Id(tariff),booking);
   });
   if(f.ShowDialog()!=true)return;
   Refresh();
   // Linking happens only after a successful start with a customer chosen.
   if(selectedCustomer==null||startedSession<=0)return;
   try {
    // A failed link does not undo the started session, so the message warns against starting it
    // again.
    await CustomersStore().Link(selectedCustomer.S("id"),startedSession);
   } catch(Exception ex) {
    MessageBox.Show("Игра уже запущена. Не запускайте её повторно. Не удалось привязать клиента: "+ex.Message+" Привяжите посещение в разделе Клиенты.");
   }
  }
  async void ApproveRevision(Func<string,string,string,decimal?,string,Task> run,string id) {
   // Approving needs a Yes confirmation, while reading runs straight away.
   if(MessageBox.Show("Применить только сохранённые строки?","Ревизия",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
   await run("approve",id,null,null,null);
  }
  async void ReadRevision(Func<string,string,string,decimal?,string,Task> run,string id) {
   await run("read",id,null,null,null);
  }
 }
}
