/*
 * Shows a customer's bonus-point ledger and hour passes, and lets staff award points, sell a pass,
 * or pay a finished visit with points or a pass. Load fetches bonuses, passes and payable sessions
 * from the store, rebuilds the content panel, and caches sessions and balance for Pay. Each action
 * opens a Form, and Submit builds its payload, sends it through BenefitCommand, then reloads. The
 * busy and saving flags stop overlapping requests and block closing a window while a request is in
 * flight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Web.Script.Serialization;
using Velopack;

namespace ZalmeRia {
 public sealed class CustomerBenefitsWindow : Window {
  /// <summary>
  /// Load writes sessions and balance, and Pay reads them, so Pay works from the figures of the
  /// most recent Load.
  /// </summary>
  readonly CustomerStore store; readonly Row customer; readonly StackPanel panel=new StackPanel{Margin=new Thickness(24)}; readonly StackPanel content=new StackPanel(); readonly TextBlock message=UI.Text("",14,"#CED7E6"); bool busy; List<Row> sessions=new List<Row>(); decimal balance;
  /// <summary>
  /// Closing is cancelled while busy, so the window cannot close while Load is awaiting the store.
  /// </summary>
  public CustomerBenefitsWindow(Window owner,CustomerStore store,Row customer){ this.store=store;this.customer=customer;Owner=owner;Title="Бонусы и абонементы";Width=760;Height=720;WindowStartupLocation=WindowStartupLocation.CenterOwner;Style=(Style)Application.Current.FindResource(typeof(Window));Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};panel.Children.Add(UI.Text(customer.S("name"),28,"#FFFFFF"));panel.Children.Add(UI.Text("Общая база клуба · нужен интернет. Оплата доступна только для завершённых посещений, привязанных к клиенту.",14,"#CED7E6"));panel.Children.Add(message);panel.Children.Add(UI.Button("Обновить",async()=>await Load(),false));panel.Children.Add(content);Loaded+=async(s,e)=>await Load();Closing+=(s,e)=>{if(busy)e.Cancel=true;}; }
  /// <summary>
  /// Balance is the sum of the points column over every ledger row, so rows of 100 and -30 give 70.
  /// Only the 100 entries with the highest created_at are listed, ordered by string comparison.
  /// Archived customers get no action buttons. A pass gets a pay button only if it has minutes left
  /// and its expires_at parses to a future instant.
  /// </summary>
  async Task Load(){if(busy)return;busy=true;panel.IsEnabled=false;content.Children.Clear();message.Text="Загрузка…";try{try{var b=await store.Bonuses(customer.S("id"));var p=await store.Passes(customer.S("id"));sessions=await store.BenefitSessions(customer.S("id"));balance=b.Sum(r=>CustomerStore.Amount(r,"points"));content.Children.Add(UI.Text("Бонусы: "+balance+" баллов",22,"#FFFFFF"));content.Children.Add(UI.Text("1 балл = 1 ₸ скидки. Начисление вручную с причиной.",14,"#CED7E6"));if(!CustomerStore.Archived(customer)){content.Children.Add(UI.Button("Начислить бонусы",Award,false));if(balance>0)content.Children.Add(UI.Button("Оплатить с бонусами",()=>Pay(null),false));}foreach(var x in b.OrderByDescending(r=>r.S("created_at")).Take(100))content.Children.Add(UI.Text(x.S("created_at")+" · "+x.S("points")+" · "+x.S("reason"),13,"#CED7E6"));content.Children.Add(UI.Text("Абонементы на часы",22,"#FFFFFF"));content.Children.Add(UI.Text("Только открытое время, без других скидок. Минуты рассчитывает сервер. Товары оплачиваются отдельно. Для продажи нужна открытая смена.",14,"#CED7E6"));if(!CustomerStore.Archived(customer))content.Children.Add(UI.Button("Продать / выдать абонемент",Sell,true));foreach(var a in p){content.Children.Add(UI.Text(a.S("name")+" · осталось "+a.S("remaining_minutes")+" из "+a.S("total_minutes")+" мин",17,"#FFFFFF"));content.Children.Add(UI.Text("До "+a.S("expires_at")+" · "+a.S("price")+" ₸",13,"#CED7E6"));if(!CustomerStore.Archived(customer)&&CustomerStore.Amount(a,"remaining_minutes")>0&&DateTimeOffset.TryParse(a.S("expires_at"),out var due)&&due>DateTimeOffset.UtcNow)content.Children.Add(UI.Button("Оплатить этим абонементом",()=>Pay(a),false));}message.Text="Данные обновлены.";}catch(Exception ex){message.Text=ex.Message;}}finally{busy=false;panel.IsEnabled=true;} }
  /// <summary>
  /// Every call to Payload makes a new operation_id, so rebuilding a payload counts as a new
  /// operation. Number accepts only whole numbers in range under the current culture: "150" with a
  /// range of 1..1000000 returns 150, and "1.5" throws the range message.
  /// </summary>
  Dictionary<string,object> Payload()=>new Dictionary<string,object>{["customer_id"]=customer.S("id"),["operation_id"]=Guid.NewGuid().ToString()};static decimal Number(string text,decimal min,decimal max){decimal n;if(!decimal.TryParse(text,NumberStyles.Number,CultureInfo.CurrentCulture,out n)||n<min||n>max||n!=Math.Truncate(n))throw new Exception("Введите целое число от "+min+" до "+max+".");return n;}
  static ComboBox Method(Form f){var c=new ComboBox{ItemsSource=new[]{"Наличные","Карта","Kaspi"},SelectedIndex=0};f.Fields.Children.Add(UI.Text("Способ оплаты",14,"#CED7E6"));f.Fields.Children.Add(c);return c;}
  /// <summary>
  /// The index order here must match the item order in Method, because the selected position is
  /// mapped straight to a code.
  /// </summary>
  static string Code(ComboBox c)=>new[]{"cash","card","kaspi"}[c.SelectedIndex];
  /// <summary>
  /// pending is built once and kept after an HttpRequestException or TaskCanceledException, so a
  /// retry resends the same operation_id. Any other error clears it, so the next click rebuilds
  /// from the edited fields with a new id. saving is reset before f.Close() because the Closing
  /// handler would otherwise cancel the close.
  /// </summary>
  void Submit(Form f,bool pass,string action,Func<Dictionary<string,object>> build){var saving=false;Dictionary<string,object> pending=null;var error=UI.Text("",14,"#CED7E6");f.Fields.Children.Add(error);var button=UI.Button("Подтвердить",async()=>{if(saving)return;try{if(pending==null)pending=build();}catch(Exception ex){error.Text=ex.Message;return;}saving=true;f.Fields.IsEnabled=false;try{await store.BenefitCommand(pass,action,pending);saving=false;f.Close();await Load();}catch(Exception ex){error.Text=ex.Message;if(ex is HttpRequestException||ex is TaskCanceledException){error.Text+="\nОтвет не подтверждён. Повторите ту же операцию: повтор защищён от двойного списания.";RetryOnly(f);}else pending=null;}finally{saving=false;f.Fields.IsEnabled=true;}},true);f.Fields.Children.Add(button);f.Closing+=(s,e)=>{if(saving)e.Cancel=true;};f.ShowDialog();}
  /// <summary>
  /// Every button is relabelled and other controls are disabled, so the inputs cannot drift from
  /// the kept payload. Re-enabling Fields in Submit's finally does not undo these per-control
  /// settings.
  /// </summary>
  static void RetryOnly(Form f){foreach(var control in f.Fields.Children)if(control is Button b)b.Content="Повторить ту же операцию";else if(control is Control c)c.IsEnabled=false;}
  /// <summary>
  /// The reason must have at least 3 characters after trimming, and points must be 1..1000000.
  /// </summary>
  void Award(){var f=new Form(this,"Начислить бонусы");var points=f.Input("Баллов","100");var reason=f.Input("Причина","");Submit(f,false,"award",()=>{if(reason.Text.Trim().Length<3)throw new Exception("Укажите причину (минимум 3 символа).");var p=Payload();p["points"]=Number(points.Text,1,1000000);p["reason"]=reason.Text.Trim();return p;});}
  /// <summary>
  /// The expiry is read as local computer time in the fixed format, must be in the future, and is
  /// sent as UTC in round-trip "o" format. The 160-character limit is checked on the untrimmed
  /// name. A price of 0 is allowed.
  /// </summary>
  void Sell(){var f=new Form(this,"Продать / выдать абонемент");var name=f.Input("Название","10 часов");var minutes=f.Input("Количество минут","600");var price=f.Input("Цена, ₸ (0 — подарок)","0");var expiry=f.Input("Действует до, время компьютера: дд.ММ.гггг ЧЧ:мм",DateTime.Now.AddMonths(1).ToString("dd.MM.yyyy HH:mm"));var method=Method(f);Submit(f,true,"sell",()=>{DateTime d;if(!DateTime.TryParseExact(expiry.Text,"dd.MM.yyyy HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out d)||d<=DateTime.Now)throw new Exception("Укажите будущую дату: дд.ММ.гггг ЧЧ:мм.");if(string.IsNullOrWhiteSpace(name.Text)||name.Text.Length>160)throw new Exception("Название должно содержать от 1 до 160 символов.");var p=Payload();p["name"]=name.Text.Trim();p["minutes"]=Number(minutes.Text,1,1000000);p["price"]=Number(price.Text,0,999999999999);p["expires_at"]=DateTime.SpecifyKind(d,DateTimeKind.Local).ToUniversalTime().ToString("o");p["method"]=Code(method);return p;});}
  /// <summary>
  /// Bonus payment offers every cached session, while pass payment offers only open sessions with
  /// no discount. The amount used is the typed points or the session's play_amount, and extra = due
  /// − used. For example, due 1500 with 400 points leaves 1100 to pay by the chosen method, and an
  /// extra of 0 sends an empty payments list. Points are capped at the smaller of balance and due.
  /// The preview treats unparsable points as 0, but submitting re-validates them.
  /// </summary>
  void Pay(Row pass){var eligible=sessions.Where(r=>pass==null||r.S("session_type")=="open"&&CustomerStore.Amount(r,"discount_amount")==0).ToList();if(eligible.Count==0){message.Text="Нет подходящих завершённых неоплаченных посещений. Сначала завершите игру и привяжите посещение к клиенту.";return;}var f=new Form(this,pass==null?"Оплата с бонусами":"Оплата абонементом");var choice=new ComboBox{ItemsSource=eligible.Select(r=>new KeyValuePair<string,string>(r.S("id"),r.S("started_at")+" · остаток "+r.S("due")+" ₸")).ToList(),DisplayMemberPath="Value",SelectedValuePath="Key",SelectedIndex=0};f.Fields.Children.Add(choice);var points=pass==null?f.Input("Баллов (доступно "+balance+")","1"):null;var method=Method(f);var summary=UI.Text("",14,"#FFFFFF");f.Fields.Children.Add(summary);Action show=()=>{var x=eligible.First(r=>r.S("id")==Convert.ToString(choice.SelectedValue));decimal used=pass==null?0:CustomerStore.Amount(x,"play_amount");if(points!=null)decimal.TryParse(points.Text,out used);summary.Text="Доплата: "+Math.Max(0,CustomerStore.Amount(x,"due")-used)+" ₸. Подтверждение закрывает чек.";};choice.SelectionChanged+=(s,e)=>show();if(points!=null)points.TextChanged+=(s,e)=>show();show();Submit(f,pass!=null,"pay",()=>{var x=eligible.First(r=>r.S("id")==Convert.ToString(choice.SelectedValue));decimal used=pass==null?Number(points.Text,1,Math.Min(balance,CustomerStore.Amount(x,"due"))):CustomerStore.Amount(x,"play_amount");decimal extra=CustomerStore.Amount(x,"due")-used;if(extra<0)throw new Exception("Предоплата превышает доплату. Урегулируйте предоплату или оплатите обычным способом.");var p=Payload();p["session_id"]=x.S("id");if(pass==null)p["points"]=used;else p["pass_id"]=pass.S("id");p["payments"]=extra>0?new object[]{new{method=Code(method),amount=extra}}:new object[0];return p;});}
 }
}
