/*
 * Keeps a club's customers, visit links, bonus and pass operations, kitchen data and tournaments
 * in one of two modes, chosen when the object is built. With sync and a cloud login, reads use
 * paged REST requests scoped to the club, and writes use authenticated RPC commands. Without them,
 * customers and visit links live in local tables that the constructor creates. Most entry points
 * run Guard first, directly or through Read, so a club switch since construction stops the call.
 * Bonus, pass and kitchen prepare commands keep an operation id in the local settings table, so a
 * retried identical request reuses it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZalmeRia {
public sealed class CustomerStore {
 /// <summary>
 /// A null cloud means local mode. The club id is fixed at construction, and Guard checks the live
 /// state against it.
 /// </summary>
 readonly ClubService service; readonly CloudAccess cloud; readonly string club;
 /// <summary>
 /// Guid.Parse rejects a non-GUID customer id before it is placed in the query filter.
 /// </summary>
 public Task<List<Row>> Bonuses(string customer){return Read("customer_bonus_entries","*","&customer_id=eq."+Guid.Parse(customer));}
 public Task<List<Row>> Passes(string customer){return Read("customer_passes","*","&customer_id=eq."+Guid.Parse(customer));}
 /// <summary>
 /// Unparseable or missing values count as 0, so "12.50" gives 12.50 and "abc" gives 0.
 /// </summary>
 public static decimal Amount(Row row,string key){decimal value;return decimal.TryParse(row.S(key),NumberStyles.Number,CultureInfo.InvariantCulture,out value)?value:0;}
 /// <summary>
 /// Returns this customer's ended, not-fully-paid sessions with a positive computed "due" field,
 /// newest first.
 /// </summary>
 public async Task<List<Row>> BenefitSessions(string customer){
   var links=await Read("customer_visits","id,session_id","&customer_id=eq."+Guid.Parse(customer));
   // Links are split into groups of 50 by index (0–49, 50–99, …), so each in.(...) filter carries
   // at most 50 ids.
   var owed=new List<Row>();foreach(var group in links.Select((x,i)=>new{r=x,i}).GroupBy(x=>x.i/50)){var value=string.Join(",",group.Select(x=>Guid.Parse(x.r.S("session_id")).ToString()));
    // Only ended sessions whose payment status is not paid and whose status is active or closed
    // are candidates.
    var earned=await Read("sessions","id,started_at,ended_at,status,payment_status,session_type,total,play_amount,booking_credit,discount_amount","&id=in.("+value+")&ended_at=not.is.null&payment_status=neq.paid&status=in.(active,closed)");
    var paid=await Read("payments","id,session_id,amount,status","&session_id=in.("+value+")&status=eq.paid");
    // Due is total minus booking credit minus paid payments, floored at zero. For example, 1000 −
    // 200 − 300 gives 500 and is kept, while 1000 − 200 − 900 gives 0 and is dropped.
    foreach(var r in earned){decimal paidTotal=paid.Where(p=>p.S("session_id")==r.S("id")).Sum(p=>Amount(p,"amount"));r["due"]=Math.Max(0,Amount(r,"total")-Amount(r,"booking_credit")-paidTotal).ToString(CultureInfo.InvariantCulture);if(Amount(r,"due")>0)owed.Add(r);}}
   // Ordering compares started_at as strings.
   return owed.OrderByDescending(r=>r.S("started_at")).ToList();}
 /// <summary>
 /// Cloud-only. Guard runs before the mode check, so in local mode this fails with the account
 /// message.
 /// </summary>
 public async Task BenefitCommand(bool pass,string action,Dictionary<string,object> payload){await Guard();if(cloud==null)throw new Exception("Для бонусов и абонементов нужен вход в аккаунт клуба.");
  // Passes accept only sell and pay, and bonuses accept only award and pay.
  if((pass&&action!="sell"&&action!="pay")||(!pass&&action!="award"&&action!="pay"))throw new Exception("Неизвестная операция.");
  // The hash covers pass, action and the payload without operation_id. Any caller-supplied id is
  // ignored, so identical requests map to the same settings key.
  var body=new Dictionary<string,object>(payload);body.Remove("operation_id");var content=cloud.Api.Json.Serialize(new{pass=pass,action=action,body=body});string hash;using(var sha=SHA256.Create())hash=Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(content)));var key="benefit-operation:"+club+":"+hash;
  // A key left over from a failed attempt gives back the earlier operation id. INSERT OR IGNORE
  // keeps the first id if the key already exists.
  var saved=service.Db.Query("SELECT value FROM settings WHERE key="+Database.Q(key));string operation=saved.Count>0?saved[0].S("value"):Guid.NewGuid().ToString();service.Db.Run("INSERT OR IGNORE INTO settings(key,value) VALUES("+Database.Q(key)+","+Database.Q(operation)+")");body["operation_id"]=operation;
  // The key is deleted only after the RPC returns. If the RPC throws, the key stays and a retry
  // sends the same operation_id, while a later identical operation after success gets a fresh one.
  await cloud.AuthenticatedRpc(pass?"customer_pass_command":"customer_bonus_command",new{action,payload=body});service.Db.Run("DELETE FROM settings WHERE key="+Database.Q(key));}
 public CustomerStore(ClubService service,CloudAccess cloud){
  // A synced service with no cloud login is refused. Without sync, any cloud passed in is dropped
  // and local mode is used, with an empty club.
  this.service=service;if(service.Sync!=null&&cloud==null)throw new Exception("Облачный вход недоступен. Войдите в аккаунт заново.");this.cloud=service.Sync==null?null:cloud;club=this.cloud==null?"":cloud.State.ClubId;service.Manage();
  // Local tables are created only in local mode.
  if(this.cloud!=null)return;service.Db.Run("CREATE TABLE IF NOT EXISTS crm_customers(id TEXT PRIMARY KEY,name TEXT NOT NULL,phone TEXT NOT NULL DEFAULT '',email TEXT NOT NULL DEFAULT '',favorite_games TEXT NOT NULL DEFAULT '',notes TEXT NOT NULL DEFAULT '',messaging_consent INTEGER NOT NULL DEFAULT 0,archived INTEGER NOT NULL DEFAULT 0)");
  // A phone is unique only among non-archived customers with a non-empty phone. The session_id
  // primary key lets each session link to at most one customer.
  service.Db.Run("CREATE UNIQUE INDEX IF NOT EXISTS crm_customer_phone ON crm_customers(phone) WHERE phone<>'' AND archived=0");service.Db.Run("CREATE TABLE IF NOT EXISTS crm_visits(session_id INTEGER PRIMARY KEY REFERENCES sessions(id),customer_id TEXT NOT NULL REFERENCES crm_customers(id))");}
 public bool Online=>cloud!=null;
 /// <summary>
 /// Local data only, with no Guard. It returns the 200 most recent sessions with their place names.
 /// </summary>
 public List<Row> Sessions(){service.Manage();return service.Db.Query("SELECT s.id,p.name,s.started FROM sessions s JOIN places p ON p.id=s.place_id ORDER BY s.started DESC LIMIT 200");}
 /// <summary>
 /// Does nothing past service.Manage in local mode. Online, it checks the stored club against local
 /// state, then against the server's answer to auth_club_id.
 /// </summary>
 async Task Guard(){service.Manage();if(cloud==null)return;if(cloud.State.ClubId!=club)throw new Exception("Филиал изменился. Откройте клиентов заново.");object active=await cloud.AuthenticatedRpc("auth_club_id",new{});if(Convert.ToString(active)!=club)throw new Exception("Филиал изменился. Выберите его заново.");}
 /// <summary>
 /// Null values become "", and other values are formatted with the invariant culture.
 /// </summary>
 static Row RowOf(Dictionary<string,object> source){var row=new Row();foreach(var pair in source)row[pair.Key]=pair.Value==null?"":Convert.ToString(pair.Value,CultureInfo.InvariantCulture);return row;}
 /// <summary>
 /// Assumes cloud mode. It pages 500 rows at a time until a page comes back shorter than 500.
 /// </summary>
 async Task<List<Row>> Read(string table,string select,string filter){await Guard();var rows=new List<Row>();for(int offset=0;;offset+=500){
  // Ordering by id keeps offsets stable between pages. A response that is not an array is
  // rejected.
  var page=await cloud.Api.Request("/rest/v1/"+table+"?select="+select+"&club_id=eq."+Guid.Parse(club)+filter+"&order=id&limit=500&offset="+offset.ToString(CultureInfo.InvariantCulture),null,HttpMethod.Get,null);var values=page as object[];if(values==null)throw new Exception("Сервер не вернул список клиентов.");foreach(Dictionary<string,object> value in values)rows.Add(RowOf(value));if(values.Length<500)break;}return rows;}
 public async Task<List<Row>> List(){await Guard();return cloud==null?service.Db.Query("SELECT * FROM crm_customers ORDER BY name"):await Read("customers","*","");}
 /// <summary>
 /// Accepts the local integer "1" and a boolean rendered as "true" or "True".
 /// </summary>
 public static bool Archived(Row row){return row.S("archived")=="1"||row.S("archived").Equals("true",StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// A case-insensitive substring match over name, phone and email. A null or empty query matches
 /// every row.
 /// </summary>
 public static bool Matches(Row row,string query){string haystack=row.S("name")+" "+row.S("phone")+" "+row.S("email");return haystack.IndexOf(query??"",StringComparison.CurrentCultureIgnoreCase)>=0;}
 public async Task Save(Row row){await Guard();var id=Guid.Parse(row.S("id")).ToString();var name=row.S("name").Trim();
  // Phone length is checked before non-phone characters are stripped. The name is checked after
  // trimming.
  if(name.Length<1||name.Length>160||row.S("phone").Length>32||row.S("email").Length>254||row.S("favorite_games").Length>1000||row.S("notes").Length>4000)throw new Exception("Проверьте имя и длину полей карточки.");
  // Keeps only digits and '+', so "+7 (900) 1-2" becomes "+79001-2" minus the dash, that is
  // "+790012".
  var phone=Regex.Replace(row.S("phone"),"[^0-9+]","");
  var consent=row.S("messaging_consent")=="1";
  if(cloud!=null)await cloud.AuthenticatedRpc("business_command",new{action="save_customer",payload=new{id,name,phone,email=row.S("email").Trim(),favorite_games=row.S("favorite_games"),notes=row.S("notes"),messaging_consent=consent}});
  else service.Db.Tx(delegate{service.Db.Run("INSERT OR IGNORE INTO crm_customers(id,name) VALUES("+Database.Q(id)+","+Database.Q(name)+")");
   service.Db.Run("UPDATE crm_customers SET name="+Database.Q(name)+",phone="+Database.Q(phone)+",email="+Database.Q(row.S("email"))+",favorite_games="+Database.Q(row.S("favorite_games"))+",notes="+Database.Q(row.S("notes"))+",messaging_consent="+(consent?1:0)+" WHERE id="+Database.Q(id));
   service.Audit("Карточка клиента",id);});}
 public async Task Archive(string id,bool archived){await Guard();id=Guid.Parse(id).ToString();if(cloud!=null)await cloud.AuthenticatedRpc("business_command",new{action="archive_customer",payload=new{id,archived}});else{service.Db.Run("UPDATE crm_customers SET archived="+(archived?1:0)+" WHERE id="+Database.Q(id));service.Audit("Архив клиента",id);}}
 public async Task Link(string customer,long session){await Guard();customer=Guid.Parse(customer).ToString();
  // The local session number has to be mapped to the server's session id, which exists only once
  // sync has loaded it.
  if(cloud!=null){var id=service.Sync.CloudId("sessions",session);if(string.IsNullOrEmpty(id))throw new Exception("Сессия ещё не загружена с сервера.");
   await cloud.AuthenticatedRpc("business_command",new{action="link_visit",payload=new{customer,session_id=id}});return;}
  // Linking to a missing or archived customer is refused.
  service.Db.Tx(delegate{if(service.Db.Num("SELECT count(*) FROM crm_customers WHERE id="+Database.Q(customer)+" AND archived=0")==0)throw new Exception("Клиент недоступен.");
   // Relinking to the same customer is a no-op, and linking to a different one throws.
   var existing=service.Db.Query("SELECT customer_id FROM crm_visits WHERE session_id="+session);if(existing.Count>0){if(existing[0].S("customer_id")==customer)return;throw new Exception("Посещение уже привязано к другому клиенту.");}service.Db.Run("INSERT INTO crm_visits(session_id,customer_id) VALUES("+session+","+Database.Q(customer)+")");});}
 public async Task<List<Row>> History(string customer){await Guard();customer=Guid.Parse(customer).ToString();
  if(cloud==null)return service.Db.Query("SELECT s.id AS visit,s.started AS started,s.status,s.guest,p.name AS place,s.total_amount AS total FROM crm_visits v JOIN sessions s ON s.id=v.session_id JOIN places p ON p.id=s.place_id WHERE v.customer_id="+Database.Q(customer)+" ORDER BY s.started DESC");
  // Online history is built from the visit links, then the linked sessions are fetched in groups
  // of 50.
  var links=await Read("customer_visits","id,session_id,created_at","&customer_id=eq."+customer);var rows=new List<Row>();
  foreach(var group in links.Select((x,i)=>new{r=x,i}).GroupBy(x=>x.i/50)){var ids=string.Join(",",group.Select(x=>Guid.Parse(x.r.S("session_id")).ToString()));
   rows.AddRange(await Read("sessions","id,started_at,status,total,customer_name","&id=in.("+ids+")"));}
  return rows.OrderByDescending(r=>r.S("started_at")).ToList();}
 /// <summary>
 /// Only three tables are allowed. Batches return just the newest 50, ordered by created_at
 /// descending; the other tables page by 200 until a short page. Rows come back as raw
 /// dictionaries.
 /// </summary>
 public async Task<List<Dictionary<string,object>>> KitchenRows(string table){if(!Online)throw new Exception("Для кухни войдите в аккаунт клуба и подключитесь к интернету.");if(!new[]{"kitchen_recipes","kitchen_batches","products"}.Contains(table))throw new ArgumentException("table");await Guard();var rows=new List<Dictionary<string,object>>();for(int offset=0;;offset+=(table=="kitchen_batches"?50:200)){var page=await cloud.Api.Request("/rest/v1/"+table+"?select=*&club_id=eq."+Guid.Parse(club)+"&order="+(table=="kitchen_batches"?"created_at.desc":"id")+"&limit="+(table=="kitchen_batches"?50:200)+"&offset="+offset,null,HttpMethod.Get,null);var values=(object[])page;foreach(Dictionary<string,object> value in values)rows.Add(value);if(table=="kitchen_batches"||values.Length<200)break;}return rows;}
 /// <summary>
 /// Only prepare gets an operation id. Save sends the payload with any operation_id removed.
 /// </summary>
 public async Task KitchenCommand(string action,Dictionary<string,object>payload){await Guard();if(!Online)throw new Exception("Для кухни нужен интернет.");if(action!="save"&&action!="prepare")throw new ArgumentException("action");var body=new Dictionary<string,object>(payload);body.Remove("operation_id");string key=null;
  // The hash covers the body alone. The id is reused and then cleared the same way as in
  // BenefitCommand.
  if(action=="prepare"){var serialized=cloud.Api.Json.Serialize(body);string hash;using(var sha=SHA256.Create())hash=Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(serialized)));key="kitchen-operation:"+club+":"+hash;var saved=service.Db.Query("SELECT value FROM settings WHERE key="+Database.Q(key));string operation=saved.Count>0?saved[0].S("value"):Guid.NewGuid().ToString();service.Db.Run("INSERT OR IGNORE INTO settings(key,value) VALUES("+Database.Q(key)+","+Database.Q(operation)+")");body["operation_id"]=operation;}
  await cloud.AuthenticatedRpc("kitchen_command",new{action,payload=body});if(key!=null)service.Db.Run("DELETE FROM settings WHERE key="+Database.Q(key));}
 /// <summary>
 /// Tournaments are listed for the whole club, while entries and matches are filtered by a
 /// tournament id that must parse as a GUID.
 /// </summary>
 public Task<List<Row>> TournamentRows(string kind,string id){if(!Online)throw new Exception("Для турниров войдите в аккаунт клуба.");if(!new[]{"tournaments","tournament_entries","tournament_matches"}.Contains(kind))throw new ArgumentException("kind");return Read(kind,"*",kind=="tournaments"?"":"&tournament_id=eq."+Guid.Parse(id));}
 /// <summary>
 /// Only the six listed actions are forwarded, with the payload unchanged.
 /// </summary>
 public async Task TournamentCommand(string action,Dictionary<string,object>payload){await Guard();if(!Online)throw new Exception("Для турниров нужен интернет и вход в аккаунт клуба.");if(!new[]{"create_tournament","add_entry","remove_entry","start_tournament","cancel_tournament","match_result"}.Contains(action))throw new ArgumentException("action");await cloud.AuthenticatedRpc("business_command",new{action=action,payload=payload});}
}}
