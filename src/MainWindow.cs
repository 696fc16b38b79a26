using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace ZalmeRia {
public partial class MainWindow : Window {
 /// <summary>
 /// statusFilter starts at "all", which is presumably the unfiltered view; appearanceLoading is a
 /// flag, but nothing in this code sets or reads it.
 /// </summary>
 bool appearanceLoading; string statusFilter="all";
 /// <summary>
 /// amounts and the two busy flags are keyed or set elsewhere. cloudBusy and sleepBusy are checked
 /// twice in RestartForBranch, so a branch switch is refused while either is true.
 /// </summary>
 string hallSignature=""; Dictionary<long,TextBlock> amounts=new Dictionary<long,TextBlock>(); bool sleepBusy; DispatcherTimer cloudTimer; DispatcherTimer appearanceTimer; bool cloudBusy;
 /// <summary>
 /// page holds the caption of the current navigation button, and HighlightNavigation compares it to
 /// button text. clocks and cards map session or place ids to live controls and are cleared
 /// whenever the layout is replaced.
 /// </summary>
 ClubService S; StackPanel body; TextBlock notice; string page="Зал"; DispatcherTimer timer; Dictionary<long,TextBlock> clocks=new Dictionary<long,TextBlock>(); Dictionary<long,Border> cards=new Dictionary<long,Border>(); HashSet<string> notified=new HashSet<string>(); DateTime reportStart,reportEnd;
 void SwitchStaff(){
  // The account button is only offered when the cloud is in account mode. A successful account
  // login closes this form itself, so the cashier submit below never runs in that case.
  var f=new Form(this,"Сменить сотрудника"); if(Program.Cloud!=null && Program.Cloud.AccountMode){
   f.Fields.Children.Add(UI.Button("Войти другим аккаунтом клуба",()=>{var a=new AccountLoginWindow(Program.Cloud,false); if(a.ShowDialog()==true){S.UseCloudAccount(Program.Cloud);f.Close();page="Зал";Shell();}},false));
  }
  // Only active users with the cashier role are listed, and the first one is preselected.
  var employee=f.Select("Кассир",Choices("SELECT id,name FROM users WHERE role='cashier' AND active=1"),0); var pin=f.Password("PIN кассира");
  // Both successful paths reset page to "Зал" before Shell rebuilds the window, so the new user
  // always starts on the hall view.
  f.Submit("Войти кассиром",()=>S.LoginPin(Form.Id(employee),pin.Password)); if(f.ShowDialog()==true){page="Зал";Shell();}
 }
 /// <summary>
 /// The per-session control maps and the notice are cleared because the old layout is discarded.
 /// This screen is a plain Grid rather than a DockPanel, so OnContentChanged adds no appearance
 /// button here.
 /// </summary>
 void AccountScreen(){clocks.Clear();cards.Clear();notice=null;var p=new StackPanel{Width=420,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center};var root=new Grid();root.Children.Add(p);Content=root;
  p.Children.Add(UI.Text("Войти в свой клуб",29,"#FFFFFF")); p.Children.Add(UI.Button("Войти по email и паролю",()=>{var w=new AccountLoginWindow(Program.Cloud,false);if(w.ShowDialog()==true){S.UseCloudAccount(Program.Cloud);page="Зал";Shell();}},true));
 }
 void HighlightNavigation(){
  // The highlight assumes a layout of a DockPanel holding a ScrollViewer whose content is a
  // StackPanel of buttons. Any other shape returns silently without changing anything.
  if(!(Content is DockPanel r))return;var content=r.Children.OfType<ScrollViewer>().FirstOrDefault();if(content==null)return;
  var body=content.Content as StackPanel;if(body==null)return;
  foreach(var button in body.Children.OfType<Button>()){
   // A button is active only when its text matches page exactly, using an ordinal comparison with
   // no case folding.
   bool active=string.Equals(button.Content as string,page,StringComparison.Ordinal);
   button.Background=UI.B(active?"#7557F6":"#1C2032");button.BorderBrush=UI.B(active?"#9B88FF":"#30354D");button.FontWeight=active?FontWeights.SemiBold:FontWeights.Normal;
  }
 }
 protected override void OnContentChanged(object oldContent,object newContent){
  base.OnContentChanged(oldContent,newContent);
  if(!(newContent is DockPanel root))return;
  // The work is deferred to Loaded priority so it runs after the new tree has been built and laid
  // out.
  Dispatcher.BeginInvoke(new Action(()=>{
   // Content may have been replaced again before this callback runs; the stale root is then
   // skipped.
   if(!ReferenceEquals(Content,root))return;
   root.Background=AppearancePrefs.Canvas();
   // The appearance tick is run once at once, so a fresh layout does not wait for the next timer
   // interval.
   AppearanceTimerTick(this,EventArgs.Empty);
   var nav=root.Children.OfType<DockPanel>().FirstOrDefault();if(nav==null)return;
   var bottom=nav.Children.OfType<DockPanel>().FirstOrDefault();if(bottom==null)return;
   // The button is looked up by its text, so a layout that already has one, for example after
   // re-entering the same content, gets no duplicate.
   if(bottom.Children.OfType<Button>().Any(b=>string.Equals(b.Content as string,"Оформление",StringComparison.Ordinal)))return;
   var appearance=UI.Button("Оформление",ApplyAppearance,false);DockPanel.SetDock(appearance,Dock.Right);
   // The button is inserted before the last child of the bottom bar, so the last element stays
   // last. Math.Max turns an empty bar into an insert at index 0 instead of -1.
   bottom.Children.Insert(Math.Max(0,bottom.Children.Count-1),appearance);
  }),DispatcherPriority.Loaded);
 }
 void RestartForBranch(){
  if(Program.Cloud==null||!Program.Cloud.AccountMode)return;
  if(cloudBusy||sleepBusy){MessageBox.Show(this,"Дождитесь окончания синхронизации или команды PlayStation.");return;}
  if(MessageBox.Show(this,"Программа закроет текущую кассу и предложит выбрать филиал при повторном входе. Данные сохранятся отдельно. Локальное управление PS текущего клуба остановится до возвращения в него.","Сменить филиал",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
  // The busy flags are checked again because the modal question keeps the dispatcher running. A
  // timer tick can therefore start a sync or a console command while the user is reading it.
  if(cloudBusy||sleepBusy){MessageBox.Show(this,"Дождитесь окончания текущей операции.");return;}
  // The timers are stopped before Close so no tick touches the service during shutdown.
  // Program.RestartForBranch tells the caller to reopen with the branch choice.
  timer.Stop(); if(cloudTimer!=null)cloudTimer.Stop(); Program.RestartForBranch=true; Close();
 }
 /// <summary>
 /// Audio settings live in the shared settings table under keys of the form
 /// "audio:&lt;place&gt;:&lt;key&gt;". For example, place 3 enabled is stored as "audio:3:enabled".
 /// </summary>
 string AudioGet(long place,string key,string fallback){return S.Setting("audio:"+place+":"+key,fallback);}
 /// <summary>
 /// INSERT OR REPLACE overwrites an existing key, and both key and value go through Database.Q
 /// before being joined into the SQL.
 /// </summary>
 void AudioPut(long place,string key,string value){S.Db.Run("INSERT OR REPLACE INTO settings(key,value) VALUES("+Database.Q("audio:"+place+":"+key)+","+Database.Q(value)+")");}
 void TickCabinAudio(Row session){
  long place=session.N("place_id");if(AudioGet(place,"enabled","0")!="1")return;
  // With the default "15,5,0", a cue is due at 15, 5 and 0 minutes before the end. The marks that
  // are not yet due are skipped.
  foreach(int m in CabinAudio.Minutes(AudioGet(place,"minutes","15,5,0"))){if(!CabinAudio.Due(session,m,ClubService.Now))continue;
   // The reservation key includes the session's current ends value. Extending a session therefore
   // makes its marks fire again, while repeated ticks at the same end time fire once.
   string reservation="audio-event:"+session.N("id")+":"+session.N("ends")+":"+m;if(S.Setting(reservation,"")!="")continue;
   // The mark is stored as attempted before Notify is called, so a failing or interrupted
   // notification is not retried on later ticks.
   S.Db.Run("INSERT OR REPLACE INTO settings(key,value) VALUES("+Database.Q(reservation)+",'attempted')");
   Notify(place,m,Guid.NewGuid().ToString());
  }
 }

 /// <summary>
 /// With no host saved there is nothing to talk to, so the settings dialog opens instead.
 /// </summary>
 void NetworkControl(long place){var host=S.ConsoleSetting(place,"host","");if(host==""){NetworkSettings(place);return;}
  var f=new Form(this,"Управление PS · LAN / Wi-Fi");f.Note(S.Db.One("SELECT name FROM places WHERE id="+place).S("name")+" · "+S.ConsoleSetting(place,"host","")+" · "+(S.ConsoleSetting(place,"transport","lan")=="lan"?"LAN":"Wi-Fi"));
  f.Note("Включение выполняется из режима покоя. Полное выключение и обесточивание не используются.");
  TextBlock result=UI.Text("Проверьте связь с приставкой.",15,"#CED7E6");f.Fields.Children.Add(result);
  var buttons=new StackPanel();f.Fields.Children.Add(buttons);
  foreach(var cmd in new[]{"status","wake","standby"}){
   // Each button captures its own cmd, because the foreach variable is a new variable per
   // iteration. The wake button is the one drawn in the highlighted style.
   buttons.Children.Add(UI.Button(cmd=="status"?"Проверить связь":cmd=="wake"?"Включить PS":"Перевести в режим покоя",()=>RunConsoleCommand(place,cmd,result,buttons),cmd=="wake"));
  }
  // Connection settings are offered only to the owner role.
  if(S.User.S("role")=="owner")f.Fields.Children.Add(UI.Button("Настройки подключения",()=>OpenNetworkSettings(f,place),false));
  f.ShowDialog();
 }
 void NetworkSettings(long place) {
  S.Owner();var cur=S.Db.One("SELECT * FROM places WHERE id="+place);
  var f=new Form(this,"Подключение PS · LAN / Wi-Fi"){Width=640}; f.Note(cur.S("name")+" · Подключите компьютер и приставку к одному роутеру.");
  var steps=new StackPanel(); steps.Children.Add(UI.Text("1. На PlayStation включите Remote Play и найдите IP в настройках сети.",13,"#CED7E6")); steps.Children.Add(UI.Text("2. На этом компьютере один раз выполните setup-console.ps1, затем pair-console.ps1 из папки console-network. Следуйте инструкции README в этой папке.",13,"#CED7E6")); steps.Children.Add(UI.Text("3. Введите IP ниже и сохраните. Затем нажмите «Проверить связь» в управлении PS. Для другой приставки повторите сопряжение.",13,"#CED7E6"));
  f.Fields.Children.Add(new Expander{Header="Первое подключение · 3 шага",Content=steps,Margin=new Thickness(0,0,0,20),Foreground=UI.B("#CED7E6")});
  // The transport select uses index 0 for "lan" and 1 for "wifi". The same order is used by the
  // array that maps it back when saving.
  var host=f.Input("IP-адрес PS (например 192.168.1.50)",S.ConsoleSetting(place,"host",""));var transport=f.Select("Подключение приставки",new[]{C(0,"Кабель LAN"),C(1,"Отдельный Wi-Fi")},S.ConsoleSetting(place,"transport","lan")=="wifi"?1:0);f.Note("IP можно посмотреть на приставке: Настройки → Сеть → Состояние подключения.");
  var enabled=f.Check("Переводить PS в покой автоматически",cur.N("sleep_enabled")==1);
  // Every field added after this point, until the loop below, is moved into a panel that is shown
  // only while the auto-standby box is checked.
  int startAdvanced=f.Fields.Children.Count;
  // A stored sleep_when of "finish" maps to index 1 and "manual" to index 2. Any other value,
  // including an empty one, falls back to 0, which is payment.
  var when=f.Select("Когда переводить в покой",new[]{C(0,"Сразу после оплаты"),C(1,"После завершения времени"),C(2,"Вручную")},cur.S("sleep_when")=="finish"?1:cur.S("sleep_when")=="manual"?2:0);
  var delay=f.Input("Задержка, секунд",cur.S("sleep_delay"));
  var automation=new StackPanel(); while(f.Fields.Children.Count>startAdvanced){var move=f.Fields.Children[startAdvanced];f.Fields.Children.RemoveAt(startAdvanced);automation.Children.Add(move);}automation.Visibility=enabled.IsChecked==true?Visibility.Visible:Visibility.Collapsed;f.Fields.Children.Add(automation);enabled.Checked+=(_,__)=>automation.Visibility=Visibility.Visible;enabled.Unchecked+=(_,__)=>automation.Visibility=Visibility.Collapsed;
  int advanced=f.Fields.Children.Count;f.Note("Меняйте эти параметры только при настройке нескольких профилей или другого локального модуля.");var profile=f.Input("Профиль PSN · оставьте пустым, если он один",S.ConsoleSetting(place,"profile",""));var python=f.Input("Путь к Python",S.ConsoleSetting(place,"python",ConsoleNetwork.DefaultPython));
  f.Fields.Children.Add(UI.Button("Старое подключение через HTTP",()=>{f.Close();SleepSettings(place);},false));
  // The same move trick puts the note, profile, Python path and the HTTP button into a collapsed
  // expander.
  var extra=new StackPanel(); while(f.Fields.Children.Count>advanced){var move=f.Fields.Children[advanced];f.Fields.Children.RemoveAt(advanced);extra.Children.Add(move);}f.Fields.Children.Add(new Expander{Header="Дополнительные настройки",Content=extra,Margin=new Thickness(0,12,0,16),Foreground=UI.B("#CED7E6")});
  f.Note("Сопряжение хранится на этом компьютере. Сохранение настроек само по себе не подключает приставку.");
  // The delay is passed through ClubService.Int with the bounds 0 and 86400, which is one day in
  // seconds.
  f.Submit("Сохранить",()=>S.SaveConsoleNetwork(place,host.Text,new[]{"lan","wifi"}[Form.Id(transport)],profile.Text,python.Text,enabled.IsChecked==true,new[]{"payment","finish","manual"}[Form.Id(when)],ClubService.Int(delay.Text,0,86400)));
  if(f.ShowDialog()==true)Refresh();
 }
 /// <summary>
 /// A new store is built on every call, so each window gets its own instance.
 /// </summary>
 CustomerStore CustomersStore(){return new CustomerStore(S,Program.Cloud);}
 void CustomersPage(){Hint("Контакты и история посещений текущего филиала.");body.Children.Add(UI.Button("Открыть клиентов",()=>new CustomerWindow(this,CustomersStore(),false).ShowDialog(),true));}
 void KitchenPage(){
  // The kitchen needs the shared club database, so without a sync connection only a hint is shown.
  if(S.Sync==null){Hint("Кухня работает с общей базой клуба. Войдите в аккаунт и подключитесь к интернету.");return;}
  body.Children.Add(UI.Button("Открыть кухню и ингредиенты",()=>new KitchenWindow(this,CustomersStore()).ShowDialog(),true));
 }
 /// <summary>
 /// PasswordChange holds the form and its fields, and its OnClosing handler is attached to the
 /// form's Closing event.
 /// </summary>
 void ChangePasswordDialog(){var f=new Form(this,"Мой пароль");f.Note(PasswordPolicy.Hint);var p=new PasswordChange{form=f,owner=this,current=f.Password("Текущий пароль"),next=f.Password("Новый пароль"),confirm=f.Password("Повторите новый пароль"),status=UI.Text("",13,"#F5B95E")};f.Fields.Children.Add(p.status);f.Fields.Children.Add(UI.Button("Забыли пароль? Восстановить по email",()=>Process.Start(new ProcessStartInfo("https://arcade-hall.example/forgot/"){UseShellExecute=true}),false));f.Fields.Children.Add(UI.Button("Сохранить пароль",p.Save,true));f.Fields.Children.Add(UI.Button("Отмена",p.Cancel,false));f.Closing+=p.OnClosing;f.ShowDialog();}
 /// <summary>
 /// The "warning" setting is in minutes and falls back to 10 when it is not a number. For example,
 /// "5" becomes 300 seconds.
 /// </summary>
 long WarningSeconds{get{int m;return (int.TryParse(S.Setting("warning","10"),out m)?m:10)*60L;}}
 /// <summary>
 /// A place counts as ending soon if any open, prepaid, not-ended session on it has at most
 /// WarningSeconds left.
 /// </summary>
 bool IsEndingSoon(long place){return S.Db.Query("SELECT * FROM sessions WHERE place_id="+place+" AND status='open' AND session_type='prepaid' AND ended_at=0").Any(r=>ClubService.Remaining(r)<=WarningSeconds);}
 /// <summary>
 /// The result combines each active place's id, status and ending-soon flag with the id, ended_at,
 /// paused and place_id of each open session. Any change in these values changes the string, so two
 /// results can be compared to detect a change in the hall.
 /// </summary>
 string HallSignature(){return string.Join("|",S.Db.Query("SELECT * FROM places WHERE active=1 ORDER BY id").Select(p=>p.N("id")+":"+S.GetGamingPlaceStatus(p,ClubService.Now)+":"+IsEndingSoon(p.N("id"))))+"/"+string.Join(",",S.Db.Query("SELECT id,ended_at,paused,place_id FROM sessions WHERE status='open' ORDER BY id").Select(s=>string.Join(":",s.Values)));}
 /// <summary>
 /// Hours are not wrapped at 24. For example, 3725 gives 01:02:05 and 90000 gives 25:00:00.
 /// </summary>
 static string Duration(long n){return string.Format("{0:00}:{1:00}:{2:00}",n/3600,n/60%60,n%60);}
}}
