/*
 * Builds the settings-related screens of the main window and the handlers behind them. Export runs
 * a SQL query through S.Db and writes the rows as .xlsx or as semicolon-separated CSV, and the
 * journal screen passes its own query to it. The employee, club-settings and payment-method
 * screens add buttons to a bar and fill a grid through Table, and their buttons read the grid's
 * selection only when clicked. The timer handlers and ApplyAppearance use AppearanceCloud when an
 * account session with a refresh token exists, and AppearancePrefs otherwise. CabinSound stores
 * per-place receiver settings through AudioPut, and Notify reads them back to play an alert.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZalmeRia {
public partial class MainWindow:Window{
/// <summary>
/// An empty result is rejected before the dialog opens, because the CSV header is taken from the
/// first row's keys and would otherwise index an empty list.
/// </summary>
void Export(string sql){var rows=S.Db.Query(sql);if(rows.Count==0)throw new Exception("Нет данных для экспорта.");
var d=new Microsoft.Win32.SaveFileDialog{Filter="Excel|*.xlsx|CSV|*.csv",FileName="ZalmeRia-report.xlsx"};if(d.ShowDialog()!=true)return;
if(System.IO.Path.GetExtension(d.FileName).Equals(".xlsx",StringComparison.OrdinalIgnoreCase)){
// The workbook is written to a uniquely named temporary file next to the target and then copied
// over it, so a failed Excel write leaves any existing target untouched; the finally block removes
// the temporary file whether or not the copy succeeded.
var partial=d.FileName+"."+Guid.NewGuid().ToString("N")+".tmp";try{ReportExport.Excel(partial,rows);System.IO.File.Copy(partial,d.FileName,true);}finally{if(System.IO.File.Exists(partial))System.IO.File.Delete(partial);}
}else{Func<string,string> escape=v=>"\""+ (v.StartsWith("=")||v.StartsWith("+")||v.StartsWith("-")||v.StartsWith("@")?"'":"")+v.Replace("\"","\"\"")+"\"";
// The header line comes from the first row's column names, and each row contributes one line of
// its values in enumeration order, all joined with semicolons.
var csv=new System.Collections.Generic.List<string>{string.Join(";",rows[0].Keys.Select(escape))};csv.AddRange(rows.Select(r=>string.Join(";",r.Values.Select(escape))));
System.IO.File.WriteAllLines(d.FileName,csv,System.Text.Encoding.UTF8);}}

void RunSync(){S.Sync.SyncNow();}
void History(){Hint("Журнал операций: входы, продажи, продления, паузы, изменения справочников и возвраты.");
// The newest 2000 audit entries are shown, and the word Supabase is replaced with the word for
// cloud in the action and detail columns. The same query string is passed to Export, so the file
// matches the grid.
var bar=Bar();var q="SELECT id AS 'ID',"+SQLTime("created","Дата")+",user_name AS 'Сотрудник',replace(action,'Supabase','облако') AS 'Действие',replace(detail,'Supabase','облако') AS 'Подробности' FROM audit ORDER BY id DESC LIMIT 2000";bar.Children.Add(UI.Button("Экспорт Excel / CSV",()=>Export(q)));Table(q);}
void Users(){
if(Program.Cloud!=null&&Program.Cloud.AccountMode)body.Children.Add(UI.Button("Права сотрудников сайта и программы",()=>new ClubOwnerToolsWindow(Program.Cloud,true){Owner=this}.ShowDialog(),true));
// grid starts as null and the button lambdas capture the variable itself, so Selected(grid) sees
// the grid that Table assigns below; the buttons only work once that assignment has run.
var bar=Bar();DataGrid grid=null;
bar.Children.Add(UI.Button("+ Сотрудник",()=>UserForm(0),true));
bar.Children.Add(UI.Button("Изменить / отключить",()=>UserForm(Selected(grid))));
bar.Children.Add(UI.Button("Выдать / изменить PIN",()=>{var id=Selected(grid);var f=new Form(this,"PIN кассира");var pin=f.Password("Новый PIN · 4–6 цифр");
f.Submit("Сохранить",()=>S.SetPin(id,pin.Password));f.ShowDialog();}));
bar.Children.Add(UI.Button("Разблокировать PIN",()=>{S.UnlockPin(Selected(grid));Refresh();}));
grid=Table("SELECT id AS 'ID',name AS 'Имя',login AS 'Логин',CASE role WHEN 'owner' THEN 'Владелец' WHEN 'admin' THEN 'Администратор' ELSE 'Кассир' END AS 'Роль',CASE active WHEN 1 THEN 'Активен' ELSE 'Отключён' END AS 'Статус' FROM users");}
/// <summary>
/// An id of 0 means a new employee, so an empty Row supplies blank defaults instead of a database
/// lookup.
/// </summary>
void UserForm(long id){var r=id==0?new Row():S.Db.One("SELECT * FROM users WHERE id="+id);var f=new Form(this,"Сотрудник");
var name=f.Input("Имя",r.S("name"));var login=f.Input("Логин",r.S("login"));var pass=f.Password(id==0?"Кассир: PIN 4–6 цифр; остальные: пароль от 8 символов":"Новый PIN / пароль (пусто — оставить прежний)");
var role=f.Select("Роль",new[]{C(0,"Кассир"),C(1,"Администратор"),C(2,"Владелец")},r.S("role")=="owner"?2:r.S("role")=="admin"?1:0);
// New employees default to active; existing ones are checked only when their active column equals
// 1.
var active=f.Check("Активен",id==0||r.N("active")==1);
f.Submit("Сохранить",()=>S.SaveEmployee(id,name.Text,login.Text,pass.Password,new[]{"cashier","admin","owner"}[Form.Id(role)],active.IsChecked==true));
if(f.ShowDialog()==true)Refresh();}
void Settings(){if(Program.Cloud!=null&&Program.Cloud.AccountMode)body.Children.Add(UI.Button("Обзор филиалов",()=>new ClubOwnerToolsWindow(Program.Cloud,false){Owner=this}.ShowDialog(),true));
body.Children.Add(UI.Button("Проверить обновления",()=>Updates.CheckInBackground(this,true)));Hint("Первый запуск: 1. Способы оплаты → 2. Тарифы → 3. Места → 4. Товары и склад → 5. Смена.");var bar=Bar();
bar.Children.Add(UI.Button("Настройки клуба",()=>{var f=new Form(this,"Настройки клуба");
var name=f.Input("Название",S.Setting("club",""));var currency=f.Input("Обозначение валюты",S.Setting("currency","₸"));var warning=f.Input("Предупредить за минут",S.Setting("warning","10"));var sound=f.Check("Звуковые предупреждения",S.Setting("sound","1")=="1");
// The warning minutes are passed to ClubService.Int with the bounds 1 and 120 before saving.
f.Submit("Сохранить",()=>{S.SaveSettings(name.Text,currency.Text,ClubService.Int(warning.Text,1,120),sound.IsChecked==true);});
// Shell is called only when the form reports success, so the rest of the window reflects the new
// name and currency.
if(f.ShowDialog()==true)Shell();},true));
bar.Children.Add(UI.Button("Резервная копия SQLite",()=>{var d=new Microsoft.Win32.SaveFileDialog{Filter="SQLite|*.sqlite",FileName="ZalmeRia-backup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".sqlite"};if(d.ShowDialog()==true){
// An existing file is refused rather than overwritten, so each manual backup needs a new name.
if(System.IO.File.Exists(d.FileName))throw new Exception("Выберите новое имя файла копии.");
S.Db.Backup(d.FileName);S.Audit("Резервная копия",d.FileName);MessageBox.Show("Резервная копия сохранена.");}}));
bar.Children.Add(UI.Button("Изменить мой пароль",ChangePasswordDialog));
bar.Children.Add(UI.Button("Проверить звук",()=>System.Media.SystemSounds.Exclamation.Play()));
Hint("Способы оплаты создаются вручную. Отметка «наличные» включает способ в расчёт остатка кассы.");
var methodsBar=Bar();DataGrid grid=null;
methodsBar.Children.Add(UI.Button("+ Способ оплаты",()=>{var f=new Form(this,"Способ оплаты");
var name=f.Input("Название","");var cash=f.Check("Наличные (учитывать в остатке кассы)",false);
f.Submit("Добавить",()=>S.SaveMethod(name.Text,cash.IsChecked==true));
if(f.ShowDialog()==true)Refresh();}));
// After archiving, Refresh re-runs the grid query, and since it lists only rows with active=1, the
// archived method drops out of the list.
methodsBar.Children.Add(UI.Button("В архив",()=>{if(Ask("Архивировать способ оплаты?")){S.Archive("methods",Selected(grid));Refresh();}}));
grid=Table("SELECT id AS 'ID',name AS 'Название',CASE cash WHEN 1 THEN 'Да' ELSE 'Нет' END AS 'Наличные' FROM methods WHERE active=1");
Hint("Данные: "+Program.DataPath+"\nАвтоматическая копия создаётся при запуске (до 7 последних). При входе через аккаунт клуба данные сохраняются также на этом компьютере.");}
void ClockTick(object sender,EventArgs e){Tick();}
async void AppearanceTimerTick(object sender,EventArgs e){
// A tick is skipped while an earlier load is still running, or while any owned dialog is open, so
// that Shell does not rebuild the window under an open form.
if(appearanceLoading||OwnedWindows.Count>0)return;
var cloud=Program.Cloud;
if(cloud==null||!cloud.AccountMode||String.IsNullOrEmpty(cloud.State.RefreshToken))return;
appearanceLoading=true;
// Shell runs only if Load returns true and a user is signed in. Errors are swallowed so a periodic
// tick never shows a message, and the finally block clears the flag so the next tick can try
// again.
try{if(await AppearanceCloud.Load(cloud)&&S.User!=null)Shell();}catch{}finally{appearanceLoading=false;}}
void StopAppearanceTimer(object sender,EventArgs e){appearanceTimer.Stop();}
void CloudTimerTick(object sender,EventArgs e){InitCloud();}
void StopCloudTimer(object sender,EventArgs e){cloudTimer.Stop();}
async void ApplyAppearance(){
var cloud=Program.Cloud;
var online=cloud!=null&&cloud.AccountMode&&!String.IsNullOrEmpty(cloud.State.RefreshToken);
// When online, the latest cloud appearance is loaded first so the dialog starts from current
// values; if that fails, the dialog is not opened at all.
if(online)try{await AppearanceCloud.Load(cloud);}catch(Exception ex){MessageBox.Show("Не удалось загрузить оформление аккаунта. "+ex.Message);return;}
var f=new Form(this,"Оформление программы");
f.Note("Выберите цветовую тему и при желании установите свои обои. После входа тема и обои сохраняются в аккаунте и доступны на сайте и других компьютерах. Без входа — только на этом компьютере.");
var theme=f.Select("Цветовая тема",new[]{new Choice{Id=0,Name="Фиолетовая"},new Choice{Id=1,Name="Синяя"},new Choice{Id=2,Name="Зелёная"}},
AppearancePrefs.Theme=="ocean"?1:AppearancePrefs.Theme=="emerald"?2:0);
var wallpaper=AppearancePrefs.Wallpaper;
var label=UI.Text(String.IsNullOrWhiteSpace(wallpaper)?"Фон игрового клуба":"Выбраны: "+System.IO.Path.GetFileName(wallpaper),12,"#9CADC5");
f.Fields.Children.Add(label);
f.Fields.Children.Add(UI.Button("Выбрать изображение",()=>{var d=new Microsoft.Win32.OpenFileDialog{Title="Выбрать обои",Filter="Изображения|*.png;*.jpg;*.jpeg;*.bmp",CheckFileExists=true};
if(d.ShowDialog(this)==true){wallpaper=d.FileName;label.Text="Выбраны: "+System.IO.Path.GetFileName(wallpaper);}}));
// An empty wallpaper string is what this dialog uses for the club background.
f.Fields.Children.Add(UI.Button("Вернуть фон клуба",()=>{wallpaper="";label.Text="Фон игрового клуба";}));
var saving=false;
var status=UI.Text("",13,"#F5B95E");
f.Fields.Children.Add(status);
// The saving flag and the disabled fields block a second click while the save is awaited. Setting
// DialogResult to true closes the modal form, and on an error the form stays open with the message
// shown in status.
f.Fields.Children.Add(UI.Button("Сохранить",async()=>{if(saving)return;saving=true;f.Fields.IsEnabled=false;try{
var key=Form.Id(theme)==1?"ocean":Form.Id(theme)==2?"emerald":"violet";
if(online)await AppearanceCloud.Save(cloud,key,wallpaper);else AppearancePrefs.Save(key,wallpaper);
f.DialogResult=true;}catch(Exception ex){status.Text=ex.Message;}finally{saving=false;f.Fields.IsEnabled=true;}},true));
// Closing is cancelled while a save is still in progress, unless that save has already set the
// result.
f.Closing+=(sender,e)=>{if(saving&&f.DialogResult!=true)e.Cancel=true;};
if(f.ShowDialog()==true)Shell();}
void CabinSound(long place){
var f=new Form(this,"Звук для кабинки #"+place);
f.Note("Режим приходит по сети на приёмник ESP32-S3. Загруженный WAV в Wi-Fi-звук не входит.");
var enabled=f.Check("Включить уведомления в кабинке",AudioGet(place,"enabled","0")=="1");
var host=f.Input("Адрес приёмника",AudioGet(place,"host",""));
var key=f.Password("Новый ключ приёмника (пусто — не менять)");
var mode=f.Select("Режим",new[]{new Choice{Id=0,Name="Голос: осталось 5 минут"},new Choice{Id=1,Name="Голос: мужской из API"},new Choice{Id=2,Name="WAV-файл из аккаунта"}},
AudioGet(place,"sound","voice")=="voice"?0:AudioGet(place,"sound","")=="voice-male"?1:2);
var sound=f.Input("Имя WAV-файла",AudioGet(place,"sound","")=="voice"||AudioGet(place,"sound","")=="voice-male"?"":AudioGet(place,"sound",""));
var minutes=f.Input("Минуты уведомлений",AudioGet(place,"minutes","10"));
var volume=f.Input("Громкость 0–100",AudioGet(place,"volume","70"));
TextBlock result=UI.Text("",13,"#9CADC5");
f.Fields.Children.Add(result);
Func<string> chosen=()=>mode.SelectedIndex==0?"voice":mode.SelectedIndex==1?"voice-male":sound.Text.Trim();
// A blank key field keeps the stored key, so the receiver key never has to be re-entered.
Func<string> secret=()=>key.Password.Length>0?key.Password:AudioGet(place,"key","");
bool busy=false;
async void check(){if(busy)return;busy=true;result.Text="Проверяем…";
// A test plays through the form's current values with a new id and 15 as the minutes argument;
// busy stops overlapping tests.
try{var id=Guid.NewGuid().ToString();await CabinAudio.Send(host.Text.Trim(),secret(),chosen(),ClubService.Int(volume.Text,0,100),15,id);result.Text="Приёмник завершил воспроизведение. Проверьте слышимость у игроков.";}catch(Exception ex){result.Text=ex.Message;}finally{busy=false;}}
void save(){S.Owner();
// An empty chosen sound is possible only in WAV mode with no file name.
if(chosen().Length==0)throw new Exception("Укажите имя WAV-файла.");
var schedule=CabinAudio.Minutes(minutes.Text);var level=ClubService.Int(volume.Text,0,100);
// The host and the 32-character key minimum are checked only when notifications are enabled, so a
// disabled cabin can be saved with incomplete details.
if(enabled.IsChecked==true){ConsoleNetwork.Address(host.Text.Trim());if(secret().Length<32)throw new Exception("Нужен ключ приёмника от 32 символов.");}
// All six values are written inside one S.Db transaction.
S.Db.Tx(()=>{AudioPut(place,"enabled",enabled.IsChecked==true?"1":"0");AudioPut(place,"host",host.Text.Trim());AudioPut(place,"key",secret());AudioPut(place,"minutes",String.Join(",",schedule));
AudioPut(place,"sound",chosen());AudioPut(place,"volume",level.ToString());});}
f.Fields.Children.Add(UI.Button("Проверить приёмник",check));
f.Fields.Children.Add(UI.Button("Сохранить",save,true));f.ShowDialog();}
/// <summary>
/// The stored settings are sent as they are, with volume parsed by int.Parse. Any failure only
/// updates notice, if it exists, asking the user to check the receiver from the cabin sound dialog.
/// </summary>
async void Notify(long place,int minutes,string id){try{await CabinAudio.Send(AudioGet(place,"host",""),AudioGet(place,"key",""),AudioGet(place,"sound","voice"),int.Parse(AudioGet(place,"volume","70")),minutes,id);}catch{if(notice!=null)notice.Text="Не подтверждён звук в кабинке #"+place+". Проверьте приёмник через «Звук в кабинке».";}}}}
