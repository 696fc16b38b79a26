/*
 * A WPF window for kitchen recipes. Load fetches products, recipes and the latest batches through
 * the store and rebuilds the list, with edit and prepare actions for each recipe. Both dialogs go
 * through Save, which builds a payload, sends it as a kitchen command and reloads the list on
 * success. A busy flag blocks overlapping loads and closing the window during a load. Each
 * dialog's own saving flag blocks double submits and closing while a send is in flight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace ZalmeRia {
 public sealed class KitchenWindow:Window {
  /// <summary>
  /// panel holds the fixed header and buttons, while content is cleared and rebuilt on every Load.
  /// </summary>
  readonly CustomerStore store;readonly StackPanel panel=new StackPanel{Margin=new System.Windows.Thickness(24)},content=new StackPanel();
  /// <summary>
  /// products is the catalog cached by the last Load. Product and ProductChoice read only this
  /// cache, so it stays empty until the first load finishes.
  /// </summary>
  readonly TextBlock status=UI.Text("",14,"#CED7E6");bool busy;List<Dictionary<string,object>> products=new List<Dictionary<string,object>>();
  /// <summary>
  /// V gives an empty string for a missing key. Active compares text case-insensitively, so a
  /// boolean true, which converts to "True", counts as active.
  /// </summary>
  static string V(Dictionary<string,object> r,string k){object x;return r.TryGetValue(k,out x)?Convert.ToString(x,CultureInfo.InvariantCulture):"";}static bool Active(Dictionary<string,object> r,string key){return V(r,key).Equals("true",StringComparison.OrdinalIgnoreCase);}
  public KitchenWindow(Window owner,CustomerStore store){this.store=store;Owner=owner;Title="Кухня и ингредиенты";Width=850;Height=780;WindowStartupLocation=WindowStartupLocation.CenterOwner;
   Style=(Style)Application.Current.FindResource(typeof(Window));Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
   panel.Children.Add(UI.Text(Title,28,"#FFFFFF"));panel.Children.Add(UI.Text("Рецепт на одну единицу готового товара. Приготовление списывает ингредиенты и пополняет склад. Готовый товар продавайте через кассу.",14,"#CED7E6"));
   panel.Children.Add(status);panel.Children.Add(UI.Button("Обновить",async()=>await Load(),false));panel.Children.Add(UI.Button("Добавить рецепт",()=>Edit(null),true));panel.Children.Add(content);
   // The first load runs once the window is shown.
   Loaded+=async(s,e)=>await Load();Closing+=(s,e)=>{if(busy)e.Cancel=true;};}
  /// <summary>
  /// Ids not in the cached catalog show the archived label instead of a name.
  /// </summary>
  string Product(string id){var row=products.FirstOrDefault(r=>V(r,"id")==id);return row==null?"Архивный товар":V(row,"name")+" · "+V(row,"unit");}
  /// <summary>
  /// Products are fetched first so the Product lookups below resolve. The panel is disabled until
  /// the finally block re-enables it.
  /// </summary>
  async Task Load(){if(busy)return;busy=true;panel.IsEnabled=false;content.Children.Clear();try{products=await store.KitchenRows("products");var recipes=await store.KitchenRows("kitchen_recipes");var batches=await store.KitchenRows("kitchen_batches");
   foreach(var r in recipes){content.Children.Add(UI.Text(V(r,"name")+(Active(r,"active")?"":" · выключен"),22,"#FFFFFF"));content.Children.Add(UI.Text("Выход: "+Product(V(r,"product_id")),14,"#CED7E6"));
    foreach(Dictionary<string,object> i in (object[])r["ingredients"])content.Children.Add(UI.Text(Product(V(i,"product_id"))+" — "+V(i,"quantity"),14,"#CED7E6"));
    // Each button's lambda captures the current r. Prepare is offered only for active recipes.
    content.Children.Add(UI.Button("Изменить рецепт",()=>Edit(r),false));if(Active(r,"active"))content.Children.Add(UI.Button("Приготовить",()=>Prepare(r),true));}
   // Batches whose recipe_id matches no loaded recipe get a generic label.
   content.Children.Add(UI.Text("Последние 50 приготовлений",22,"#FFFFFF"));foreach(var b in batches){var recipe=recipes.FirstOrDefault(x=>V(x,"id")==V(b,"recipe_id"));content.Children.Add(UI.Text(V(b,"created_at")+" · "+(recipe==null?"Рецепт":V(recipe,"name"))+" · "+V(b,"portions")+" ед. · себестоимость "+V(b,"cost")+" ₸",14,"#CED7E6"));}
   // Any failure ends the load with the exception message shown in the status line.
   status.Text="Данные обновлены. Изменения остатков появятся после синхронизации склада.";}catch(Exception e){status.Text=e.Message;}finally{busy=false;panel.IsEnabled=true;}}
  /// <summary>
  /// Only active, non-service products are listed. A selected id absent from that list leaves the
  /// box empty.
  /// </summary>
  ComboBox ProductChoice(string selected){var box=new ComboBox{DisplayMemberPath="Value",SelectedValuePath="Key",ItemsSource=products.Where(p=>Active(p,"is_active")&&!Active(p,"is_service")).Select(p=>new KeyValuePair<string,string>(V(p,"id"),Product(V(p,"id")))).ToList()};box.SelectedValue=selected;return box;}
  void Save(Form f,string action,Func<Dictionary<string,object>> build){bool saving=false;Dictionary<string,object> pending=null;var msg=UI.Text("",14,"#F5B95E");
   // build runs only while pending is null, so a retry resends the exact payload from the first
   // attempt. A validation exception is shown without sending anything.
   f.Fields.Children.Add(msg);f.Fields.Children.Add(UI.Button("Подтвердить",async()=>{if(saving)return;try{if(pending==null)pending=build();}catch(Exception e){msg.Text=e.Message;return;}saving=true;f.Fields.IsEnabled=false;
    // Network and timeout errors keep pending so a retry repeats the same operation. Any other
    // error clears it, so the next click rebuilds from the edited fields. saving is reset before
    // Close so the Closing guard lets the dialog close.
    try{await store.KitchenCommand(action,pending);saving=false;f.Close();await Load();}catch(Exception e){if(!(e is HttpRequestException)&&!(e is TaskCanceledException))pending=null;msg.Text=e.Message+" Если связь прервалась, повторите ту же операцию: повторное списание защищено.";}finally{saving=false;f.Fields.IsEnabled=true;}},true));
   f.Fields.Children.Add(UI.Button("Закрыть",()=>f.Close(),false));f.Closing+=(s,e)=>{if(saving)e.Cancel=true;};f.ShowDialog();}
  void Prepare(Dictionary<string,object> r){var f=new Form(this,"Приготовить · "+V(r,"name"));var portions=f.Input("Количество готового товара","1");f.Note("Ингредиенты спишутся со склада. Повтор после обрыва связи не создаёт второе списание.");
   // For example, "3" sends portions 3, while "0", "2.5" and "10001" are rejected.
   Save(f,"prepare",()=>{int q;if(!int.TryParse(portions.Text,out q)||q<1||q>10000)throw new Exception("Введите целое количество от 1 до 10000.");return new Dictionary<string,object>{{"recipe_id",V(r,"id")},{"portions",q}};});}
  void Edit(Dictionary<string,object> r){var f=new Form(this,"Рецепт");f.Height=760;var name=f.Input("Название",r==null?"":V(r,"name"));f.Note("Готовый товар и ингредиенты заранее создаются в каталоге. Количество — в складской единице ингредиента; автоматического пересчёта граммов в килограммы нет.");
   var output=ProductChoice(r==null?"":V(r,"product_id"));f.Fields.Children.Add(UI.Text("Готовый товар",14,"#FFFFFF"));f.Fields.Children.Add(output);var active=new CheckBox{Content="Рецепт включён",IsChecked=r==null||Active(r,"active")};f.Fields.Children.Add(active);
   // add silently ignores calls once 30 ingredient rows exist.
   var rows=new List<Tuple<ComboBox,TextBox,StackPanel>>();var parts=new StackPanel();f.Fields.Children.Add(parts);Action<string,string> add=(id,qty)=>{if(rows.Count>=30)return;var box=new StackPanel();var product=ProductChoice(id);var q=new TextBox{Text=qty};
    box.Children.Add(UI.Text("Ингредиент и количество на одну единицу",14,"#CED7E6"));box.Children.Add(product);box.Children.Add(q);var row=Tuple.Create(product,q,box);rows.Add(row);box.Children.Add(UI.Button("Убрать ингредиент",()=>{rows.Remove(row);parts.Children.Remove(box);},false));parts.Children.Add(box);};
   if(r==null)add("","1");else foreach(Dictionary<string,object> i in (object[])r["ingredients"])add(V(i,"product_id"),V(i,"quantity"));
   // A new recipe gets its GUID once per dialog, so resent payloads keep the same recipe_id.
   f.Fields.Children.Add(UI.Button("Ещё ингредиент",()=>add("","1"),false));string rid=r==null?Guid.NewGuid().ToString():V(r,"id");
   // Each ingredient must be chosen, differ from the output product, appear once, and be above 0
   // and at most 100000 with at most two decimals. Commas become dots: "0,25" passes, but "1,255"
   // fails because rounding gives 1.26. A minus sign fails parsing, since only a decimal point is
   // allowed.
   Save(f,"save",()=>{if(string.IsNullOrWhiteSpace(name.Text)||name.Text.Trim().Length>160||output.SelectedValue==null||rows.Count<1)throw new Exception("Укажите название, готовый товар и ингредиенты.");var items=new List<object>();var seen=new HashSet<string>();foreach(var row in rows){string pid=Convert.ToString(row.Item1.SelectedValue);decimal q;if(string.IsNullOrEmpty(pid)||pid==Convert.ToString(output.SelectedValue)||!seen.Add(pid)||!decimal.TryParse(row.Item2.Text.Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out q)||q<=0||q>100000||decimal.Round(q,2)!=q)throw new Exception("Проверьте ингредиенты: без повторов, количество больше нуля, до двух знаков после запятой.");items.Add(new{product_id=pid,quantity=q});}
    // IsChecked==true maps an unset checkbox to false.
    return new Dictionary<string,object>{{"recipe_id",rid},{"name",name.Text.Trim()},{"product_id",output.SelectedValue},{"active",active.IsChecked==true},{"ingredients",items}};});}
 }
}
