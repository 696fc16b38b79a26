/*
 * Keeps a local SQL store in step with a cloud club account and sends operator actions to that
 * cloud. Each public action turns local row ids into cloud ids through the cloud_id columns and
 * sends the request through Call/Mutate or CallDirect. On success it calls SyncNow, which fetches
 * a full snapshot and applies it. ApplySnapshot writes places, tariffs, products, payment methods,
 * shifts, bookings, sessions, then receipt details and audit entries, all inside one db.Tx. The
 * order matters because later sections find earlier rows through Local. Money is kept as whole
 * hundredths (Money multiplies by 100) and times as Unix seconds.
 */
using System;
using Velopack;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Windows.Automation.Peers;

namespace ZalmeRia {
/// <summary>
/// Every public write either throws before any remote call or leaves Online/Status describing the
/// last request; a failed request skips the resync.
/// </summary>
public sealed class CloudSync {
    private readonly Database db;
    private readonly CloudAccess cloud;
    /// <summary>
    /// True only when the last applied snapshot carried a session_items key; without it
    /// MirrorReceiptDetails returns early and also skips the audit log.
    /// </summary>
    public bool HasItemDetails { get; private set; }
    /// <summary>
    /// Both the session and the line must already carry cloud ids, otherwise this throws without
    /// contacting the cloud; after the RPC the resync rebuilds the session's lines from the
    /// snapshot.
    /// </summary>
    public void RemoveItem(long session,long item,string reason){string s=CloudId("sessions",session),l=CloudId("lines",item);if(string.IsNullOrEmpty(s)||string.IsNullOrEmpty(l))throw new Exception("Обновите данные перед удалением позиции.");CallDirect("correct_session_item",new{p_session_id=s,p_item_id=l,p_reason=reason});SyncNow();}
    public void CompleteCleaning(long place){string id=CloudId("places",place);if(string.IsNullOrEmpty(id))throw new Exception("Место ещё не синхронизировано.");CallDirect("complete_place_cleaning",new{p_place_id=id});SyncNow();}
    /// <summary>
    /// The sign of quantity picks the operation and its absolute value is sent, e.g. -5 becomes
    /// quantity 5 with type writeoff; zero is sent as a writeoff of 0. Each call gets a fresh
    /// operation id.
    /// </summary>
    public void AdjustStock(long product,int quantity,string reason){string id=CloudId("products",product);if(string.IsNullOrEmpty(id))throw new Exception("Товар ещё не синхронизирован.");CallDirect("inventory_adjust",new{p_product_id=id,p_quantity=Math.Abs((decimal)quantity),p_type=quantity>0?"receipt":"writeoff",p_reason=reason,p_operation_id=Guid.NewGuid().ToString()});SyncNow();}
    /// <summary>
    /// For each snapshot session that has a local row, this overwrites booking credit and pause
    /// fields, which wins over what MirrorSession wrote because it runs later. For paid sessions it
    /// ensures a sales row. Then it deletes and reinserts the session's product lines (tariff
    /// items, unknown products and non-positive quantities are skipped) and, when a sale exists,
    /// its payments. Sessions with no local row (local 0) are skipped entirely.
    /// </summary>
    private void MirrorReceiptDetails(Dictionary<string,object> snap){HasItemDetails=snap.ContainsKey("session_items");if(!HasItemDetails)return;foreach(object raw in Items(snap.ContainsKey("sessions")?snap["sessions"]:null)){var x=D(raw);long local=Local("sessions",S(x,"id"));if(local==0)continue;long sale=db.Num("SELECT id FROM sales WHERE session_id="+local);db.Run("UPDATE sessions SET booking_credit="+Money(x,"booking_credit")+",paused="+(Time(x,"paused_at")>0?1:0)+",pause_started_at="+Time(x,"paused_at")+",paused_seconds="+N(x,"paused_seconds")+" WHERE id="+local);if(S(x,"payment_status")=="paid"){
                        // The payment time starts at ended_at and is raised to the latest paid_at
                        // among this session's paid payments.
                        long paidAt=Time(x,"ended_at");
                        foreach(object rawPayment in Items(snap.ContainsKey("payments")?snap["payments"]:null)){var px=D(rawPayment);if(S(px,"session_id")==S(x,"id")&&S(px,"status")=="paid")paidAt=Math.Max(paidAt,Time(px,"paid_at"));}
                        // Picks the most recently opened shift whose interval contains paidAt; a
                        // shift with closed NULL counts as still covering it.
                        long shift=db.Num("SELECT id FROM shifts WHERE opened<="+paidAt+" AND (closed IS NULL OR closed>="+paidAt+") ORDER BY opened DESC LIMIT 1");
                        // Fallback when no shift covers the payment time: the newest shift
                        // overall; if there are no shifts, no sale is created and lines get
                        // sale_id NULL.
                        if(shift==0)shift=db.Num("SELECT id FROM shifts ORDER BY opened DESC LIMIT 1");
                        // A sale is created only once per session; later snapshots reuse it. Cost
                        // is written as 0 and the user is clamped to at least 1.
                        if(sale==0&&shift>0)sale=db.Insert("INSERT INTO sales(session_id,shift_id,user_id,created,gaming,goods,cost,discount,total,reason) VALUES("+local+","+shift+","+Math.Max(1,CurrentUser())+","+paidAt+","+Money(x,"play_amount")+","+Money(x,"items_amount")+",0,"+Money(x,"discount_amount")+","+Money(x,"total")+",'Оплата в общей базе')");
                        // Receipt number and booking credit are refreshed on both new and existing
                        // sales.
                        if(sale>0)db.Run("UPDATE sales SET receipt_number="+N(x,"receipt_number")+",booking_credit="+Money(x,"booking_credit")+" WHERE id="+sale);
                    }db.Run("DELETE FROM lines WHERE session_id="+local);foreach(object rawItem in Items(snap["session_items"])){var i=D(rawItem);if(S(i,"session_id")!=S(x,"id")||S(i,"item_type")=="tariff")continue;long product=Local("products",S(i,"product_id"));if(product==0)continue;var productRow=db.One("SELECT * FROM products WHERE id="+product);decimal qty;if(!decimal.TryParse(S(i,"quantity"),NumberStyles.Any,CultureInfo.InvariantCulture,out qty)||qty<=0)continue;db.Run("INSERT INTO lines(session_id,product_id,name,qty,price,cost,tracked,sale_id,cloud_id,line_total) VALUES("+local+","+product+","+Database.Q(S(i,"name_snapshot"))+","+qty.ToString(CultureInfo.InvariantCulture)+","+Money(i,"unit_price")+","+productRow.N("cost")+","+productRow.N("tracked")+","+(sale>0?sale.ToString():"NULL")+","+Database.Q(S(i,"id"))+","+Money(i,"total_price")+")");}if(sale>0&&snap.ContainsKey("payments")){db.Run("DELETE FROM payments WHERE sale_id="+sale);foreach(object rawPayment in Items(snap["payments"])){var y=D(rawPayment);if(S(y,"session_id")!=S(x,"id")||S(y,"status")!="paid"||Money(y,"amount")<=0)continue;string code=S(y,"payment_method");long method=db.Num("SELECT id FROM methods WHERE cloud_code="+Database.Q(code)+" LIMIT 1");if(method==0){string name=S(y,"method_name");if(string.IsNullOrEmpty(name))name="Другой способ оплаты";method=db.Num("SELECT id FROM methods WHERE name="+Database.Q(name));if(method==0)method=db.Insert("INSERT INTO methods(name,cash,cloud_code) VALUES("+Database.Q(name)+",0,"+Database.Q(code)+")");}
                        // Only paid payments with a positive amount are copied. The method found
                        // on the previous line is matched by cloud_code first, then by name; if
                        // neither matches, a new non-cash method is created. The audit loop then
                        // starts.
                        db.Run("INSERT INTO payments(sale_id,method_id,amount) VALUES("+sale+","+method+","+Money(y,"amount")+")");}}}foreach(object raw in Items(snap.ContainsKey("audit_logs")?snap["audit_logs"]:null)){
            // Audit entries are keyed by cloud_id, so applying the same snapshot again adds
            // nothing; existing audit rows are never updated here.
            var x=D(raw);string id=S(x,"id");if(db.Num("SELECT count(*) FROM audit WHERE cloud_id="+Database.Q(id))>0)continue;
            // Missing metadata becomes an empty dictionary, so ReadableDetail falls back to its
            // default text.
            string action=S(x,"action");var meta=x.ContainsKey("metadata")?D(x["metadata"]):D(null);string detail=ReadableDetail(action,meta);
            string actor=S(x,"actor_name");if(string.IsNullOrEmpty(actor))actor="Сотрудник";
            // The stored action is the human label from ActionLabel, not the raw cloud code.
            db.Run("INSERT INTO audit(created,user_name,action,detail,cloud_id) VALUES("+Time(x,"created_at")+","+Database.Q(actor)+","+Database.Q(ActionLabel(action))+","+Database.Q(detail)+","+Database.Q(id)+")");
        }}
    /// <summary>
    /// Any code not listed maps to the generic "changed club data" label.
    /// </summary>
    private static string ActionLabel(string action){switch(action){
        case "session_start":return "Начал сессию";case "session_finish":return "Завершил игру";case "session_pay":return "Закрыл и оплатил сессию";
        case "session_item":return "Добавил товар / услугу";
        case "session_item_removed":return "Удалил ошибочную позицию";
        case "session_pause":return "Изменил паузу";case "session_transfer":return "Пересадил гостя";
        case "session_extend":return "Продлил время";case "session_tariff":return "Изменил тариф";
        case "place_condition":return "Изменил состояние места";
        case "stock_receipt":return "Принял товар на склад";case "stock_writeoff":return "Списал товар со склада";
        case "booking_created":return "Создал бронь";case "booking_cancelled":return "Снял бронь";
        case "booking_deposit_refund":return "Вернул предоплату";
        default:return "Изменил данные клуба";}}
    /// <summary>
    /// Builds detail fragments in a fixed order and joins them with " · ". For example, metadata
    /// {name:"Cola", quantity:"2", total:"1500"} gives "Cola × 2 · Сумма: 1 500,00 ₸".
    /// </summary>
    private static string ReadableDetail(string action,Dictionary<string,object> m){
        var p=new List<string>();
        // Maintenance takes priority over the cleaning flag when describing a place change.
        if(action=="place_condition")p.Add(S(m,"technical_status")=="maintenance"?"Место не работает":(B(m,"cleaning")?"Место отправлено на уборку":"Место готово, уборка завершена"));
        if(S(m,"name")!="")p.Add(S(m,"name")+(S(m,"quantity")!=""?" × "+S(m,"quantity"):""));
        if(S(m,"reason")!="")p.Add("Причина: "+S(m,"reason"));
        if(S(m,"stock")!="")p.Add("Остаток: "+S(m,"stock"));
        if(S(m,"session_type")!="")p.Add(S(m,"session_type")=="open"?"Открытое время":"Готовый пакет");
        if(S(m,"tariff_name")!="")p.Add("Тариф: "+S(m,"tariff_name"));
        // total is preferred over amount. Money scales by 100 and the division undoes it, so the
        // effect is rounding to two decimals before ru-RU formatting.
        if(S(m,"total")!=""||S(m,"amount")!="")p.Add("Сумма: "+((decimal)(S(m,"total")!=""?Money(m,"total"):Money(m,"amount"))/100m).ToString("N2",CultureInfo.GetCultureInfo("ru-RU"))+" ₸");
        // Used only when no other fragment applied; session_pay gets a note that the receipt
        // contents are in the till.
        if(p.Count==0)p.Add(action=="session_pay"?"Оплата сохранена. Состав чека доступен в кассе.":"Действие сохранено");
        return string.Join(" · ",p.ToArray());}
    public bool Online { get; private set; }
    public string Status { get; private set; }
    /// <summary>
    /// Set in local time, and only after ApplySnapshot's transaction has returned.
    /// </summary>
    public DateTime LastSync { get; private set; }
    public CloudSync(Database database, CloudAccess access) { db = database; cloud = access; Status = "Синхронизация не запускалась"; }
    /// <summary>
    /// Any non-dictionary value, including null, becomes a new empty dictionary, so the helpers
    /// below never see null.
    /// </summary>
    private static Dictionary<string, object> D(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    /// <summary>
    /// A missing key or null value gives "", which callers treat as absent.
    /// </summary>
    private static string S(Dictionary<string, object> d, string key) { object value; return d.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : ""; }
    /// <summary>
    /// A missing or null value returns the fallback. Text "true"/"false" is parsed directly; any
    /// other value counts as true when its numeric value is nonzero.
    /// </summary>
    private static bool B(Dictionary<string, object> d, string key, bool fallback = false) { object value; if (!d.TryGetValue(key, out value) || value == null) return fallback; bool parsed; return bool.TryParse(Convert.ToString(value), out parsed) ? parsed : Convert.ToInt32(value) != 0; }
    /// <summary>
    /// Fractions are truncated by the long cast, e.g. "2.9" becomes 2; unparseable text returns the
    /// fallback.
    /// </summary>
    private static long N(Dictionary<string, object> d, string key, long fallback = 0) { object value; if (!d.TryGetValue(key, out value) || value == null) return fallback; decimal parsed; return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? (long)parsed : fallback; }
    /// <summary>
    /// Converts to hundredths, rounding halves away from zero, e.g. "12.345" becomes 1234.5 and
    /// then 1235; missing or unparseable values give 0.
    /// </summary>
    private static long Money(Dictionary<string, object> d, string key) { object value; if (!d.TryGetValue(key, out value) || value == null) return 0; decimal parsed; return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? (long)decimal.Round(parsed * 100m, 0, MidpointRounding.AwayFromZero) : 0; }
    /// <summary>
    /// Text without an offset is read as UTC and text with one is converted to UTC, then turned
    /// into Unix seconds, e.g. "1970-01-01T00:01:00Z" gives 60. Empty or unparseable text gives 0.
    /// </summary>
    private static long Time(Dictionary<string, object> d, string key) { DateTime parsed; return DateTime.TryParse(S(d,key),CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out parsed)?(long)(parsed-new DateTime(1970,1,1)).TotalSeconds:0;}
    /// <summary>
    /// Null or non-enumerable values become an empty sequence, so missing snapshot sections are
    /// skipped.
    /// </summary>
    private static IEnumerable Items(object value) { return value as IEnumerable ?? new object[0]; }
    /// <summary>
    /// Blocks the caller until the async work finishes; Task.Run starts the delegate on the thread
    /// pool, so its continuations do not need the blocked calling thread.
    /// </summary>
    private T Run<T>(Func<Task<T>> action) { return Task.Run(action).GetAwaiter().GetResult(); }
    /// <summary>
    /// On failure the exception message goes into Status and the exception is rethrown, so callers
    /// stop before SyncNow.
    /// </summary>
    private object Call(string action, object payload) { try { var response = Run(() => cloud.SyncRequest(action, payload)); Online = true; Status = "Онлайн · синхронизировано"; return response; } catch(Exception ex){ Online=false; Status="Нет синхронизации · "+ex.Message; throw; } }
    /// <summary>
    /// Returns 0 when no row is linked; callers use 0 to mean "not mirrored yet".
    /// </summary>
    private long Local(string table, string cloudId) { var rows = db.Query("SELECT id FROM " + table + " WHERE cloud_id="+Database.Q(cloudId)+" LIMIT 1"); return rows.Count == 0 ? 0 : rows[0].N("id"); }
    /// <summary>
    /// Non-positive ids short-circuit to "" without a query; callers treat "" as "not
    /// synchronized".
    /// </summary>
    public string CloudId(string table,long local){if(local<=0)return "";var rows=db.Query(table=="sessions"?"SELECT cloud_id FROM sessions WHERE id="+local:"SELECT cloud_id FROM "+table+" WHERE id="+local);return rows.Count==0?"": rows[0].S("cloud_id");}
    /// <summary>
    /// When no row is linked by cloud id, this adopts an unlinked local row with the same name,
    /// ignoring case, instead of inserting a duplicate. The caller's UPDATE then writes the cloud
    /// id onto it.
    /// </summary>
    private long Match(string table, string cloudId, string name) { long found=Local(table,cloudId); if(found>0) return found; var rows=db.Query("SELECT id FROM "+table+" WHERE lower(name)=lower("+Database.Q(name)+") AND (cloud_id IS NULL OR cloud_id='') LIMIT 1"); return rows.Count==0?0:rows[0].N("id"); }
    /// <summary>
    /// If the snapshot request throws, nothing is applied and the exception propagates.
    /// </summary>
    public void SyncNow() {
        var snap=D(Call("snapshot",new{}));
        ApplySnapshot(snap);
    }
    /// <summary>
    /// The account section is passed on before the transaction; everything else commits or fails
    /// together.
    /// </summary>
    internal void ApplySnapshot(Dictionary<string,object> snap){
        if(snap.ContainsKey("account"))cloud.AcceptAccountSnapshot(snap["account"]);db.Tx(() => {
        // A cabin is "broken" locally when it is under maintenance or inactive; a missing
        // is_active counts as active.
        foreach(object raw in Items(snap.ContainsKey("cabins")?snap["cabins"]:null)) { var x=D(raw); string id=S(x,"id"), name=S(x,"name"); long local=Match("places", id, name); string state=S(x,"technical_status")=="maintenance" || !B(x,"is_active", true) ? "broken" : "ready"; if(local==0) local=db.Insert("INSERT INTO places(name,kind,note,state,active,cloud_id) VALUES("+Database.Q(name)+","+Database.Q(S(x,"type"))+",'',"+Database.Q(state)+","+(B(x,"is_active", true)?1:0)+","+Database.Q(id)+")"); else db.Run("UPDATE places SET name="+Database.Q(name)+",kind="+Database.Q(S(x,"type"))+",state="+Database.Q(state)+",active="+(B(x,"is_active", true)?1:0)+",cloud_id="+Database.Q(id)+" WHERE id="+local); }
        // Missing duration defaults to 60 minutes and missing rounding to 1; both are clamped to
        // at least 1, so a duration of 0 is stored as 1.
        foreach(object raw in Items(snap.ContainsKey("tariffs")?snap["tariffs"]:null)) { var x=D(raw); string id=S(x,"id"), name=S(x,"name"); long local=Match("tariffs", id, name); string values="name="+Database.Q(name)+",price="+Money(x,"price")+",minutes="+Math.Max(1,N(x,"duration_minutes",60))+",active="+(B(x,"is_active", true)?1:0)+",rounding_minutes="+Math.Max(1,N(x,"rounding_minutes",1))+",minimum_charge="+Money(x,"minimum_charge")+",bill_pauses="+(B(x,"bill_pauses")?1:0)+",cloud_id="+Database.Q(id); if(local==0) db.Run("INSERT INTO tariffs(name,price,minutes,active,rounding_minutes,minimum_charge,bill_pauses,cloud_id) VALUES("+Database.Q(name)+","+Money(x,"price")+","+Math.Max(1,N(x,"duration_minutes",60))+","+(B(x,"is_active", true)?1:0)+","+Math.Max(1,N(x,"rounding_minutes",1))+","+Money(x,"minimum_charge")+","+(B(x,"bill_pauses")?1:0)+","+Database.Q(id)+")"); else db.Run("UPDATE tariffs SET "+values+" WHERE id="+local); }
        // Services are stored as untracked (tracked=0); a missing unit becomes "шт"; stock
        // quantities are truncated to whole numbers.
        foreach(object raw in Items(snap.ContainsKey("products")?snap["products"]:null)) { var x=D(raw); string id=S(x,"id"), name=S(x,"name"); long local=Match("products", id, name); string values=Database.Q(name)+","+Database.Q(S(x,"category"))+","+Database.Q(string.IsNullOrEmpty(S(x,"unit"))?"шт":S(x,"unit"))+","+Money(x,"sale_price")+","+Money(x,"cost_price")+","+N(x,"stock_quantity")+","+(B(x,"is_service")?0:1)+","+N(x,"min_stock_quantity")+","+(B(x,"is_active", true)?1:0)+","+Database.Q(id); if(local==0) db.Run("INSERT INTO products(name,category,unit,price,cost,stock,tracked,low,active,cloud_id) VALUES("+values+")"); else db.Run("UPDATE products SET name="+Database.Q(name)+",category="+Database.Q(S(x,"category"))+",unit="+Database.Q(string.IsNullOrEmpty(S(x,"unit"))?"шт":S(x,"unit"))+",price="+Money(x,"sale_price")+",cost="+Money(x,"cost_price")+",stock="+N(x,"stock_quantity")+",tracked="+(B(x,"is_service")?0:1)+",low="+N(x,"min_stock_quantity")+",active="+(B(x,"is_active", true)?1:0)+",cloud_id="+Database.Q(id)+" WHERE id="+local); }
        // Only the code "cash" marks a method as cash.
        foreach(object raw in Items(snap.ContainsKey("payment_methods")?snap["payment_methods"]:null)) { var x=D(raw); string id=S(x,"id"), name=S(x,"name"), code=S(x,"code"); long local=Match("methods", id, name); if(local==0) db.Run("INSERT INTO methods(name,cash,active,cloud_id,cloud_code) VALUES("+Database.Q(name)+","+(code=="cash"?1:0)+","+(B(x,"is_active", true)?1:0)+","+Database.Q(id)+","+Database.Q(code)+")"); else db.Run("UPDATE methods SET name="+Database.Q(name)+",cash="+(code=="cash"?1:0)+",active="+(B(x,"is_active", true)?1:0)+",cloud_id="+Database.Q(id)+",cloud_code="+Database.Q(code)+" WHERE id="+local); }
        // Runs after the cloud methods are mirrored, so canonical codes already linked by the
        // snapshot are skipped.
        EnsurePaymentMethods();
        // Closed shifts are applied before open ones. When a new open cloud shift arrives, any
        // unlinked local open shift is first closed at the current time, with expected and actual
        // defaulting to the opening cash. Existing shifts get closed, opening and actual updated.
        foreach(object raw in ClosedShiftsFirst(snap.ContainsKey("shifts")?snap["shifts"]:null)) { var x=D(raw); string id=S(x,"id"), status=S(x,"status"); long local=Local("shifts", id); long opened=Time(x, "opened_at"), closed=Time(x, "closed_at"); if(local==0) { if(status=="open") db.Run("UPDATE shifts SET closed="+ClubService.Now+",expected=coalesce(expected,opening),actual=coalesce(actual,opening) WHERE closed IS NULL AND cloud_id IS NULL"); db.Run("INSERT INTO shifts(user_id,opened,closed,opening,expected,actual,cloud_id) VALUES("+Math.Max(1,CurrentUser())+","+opened+","+(closed>0?closed.ToString():"NULL")+","+Money(x, "opening_cash")+","+(closed>0?Money(x, "closing_cash").ToString():"NULL")+","+(closed>0?Money(x, "closing_cash").ToString():"NULL")+","+Database.Q(id)+")"); } else db.Run("UPDATE shifts SET closed="+(closed>0?closed.ToString():"NULL")+",opening="+Money(x, "opening_cash")+",actual="+(closed>0?Money(x, "closing_cash").ToString():"NULL")+" WHERE id="+local); }
        // Bookings whose cabin has no local place are skipped; the guest count is clamped to at
        // least 1.
        foreach(object raw in Items(snap.ContainsKey("bookings")?snap["bookings"]:null)) { var x=D(raw); string id=S(x, "id"); long placeId=Local("places", S(x, "cabin_id")); if(placeId<=0) continue; long local=Local("bookings", id); if(local==0) db.Run("INSERT INTO bookings(place_id,starts,ends,guest,phone,note,status,guests,cloud_id) VALUES("+placeId+","+Time(x,"starts_at")+","+Time(x,"ends_at")+","+Database.Q(S(x,"customer_name"))+","+Database.Q(S(x,"phone"))+","+Database.Q(S(x,"note"))+","+Database.Q(S(x,"status"))+","+Math.Max(1,N(x,"guests",1))+","+Database.Q(id)+")"); else db.Run("UPDATE bookings SET place_id="+placeId+",starts="+Time(x,"starts_at")+",ends="+Time(x,"ends_at")+",guest="+Database.Q(S(x,"customer_name"))+",phone="+Database.Q(S(x,"phone"))+",note="+Database.Q(S(x,"note"))+",status="+Database.Q(S(x,"status"))+",guests="+Math.Max(1,N(x,"guests",1))+" WHERE id="+local); }
        // Runs after places and tariffs because MirrorSession needs both to be resolvable.
        foreach(object raw in Items(snap.ContainsKey("sessions")?snap["sessions"]:null)) MirrorSession(D(raw));
        // Must follow MirrorSession, since it finds sessions by their local cloud_id link.
        MirrorReceiptDetails(snap);
        });
        // Reached only when db.Tx returns normally.
        LastSync=DateTime.Now;Status="Онлайн · синхронизировано · "+LastSync.ToString("HH:mm:ss");}
    /// <summary>
    /// Skips sessions whose place or tariff is not mirrored. The statuses active, paused and
    /// awaiting_payment map to "open"; every other status maps to "closed". Minutes come from the
    /// planned end minus the start, e.g. 3600 seconds gives 60; a non-positive span gives 0.
    /// </summary>
    private void MirrorSession(Dictionary<string, object> x) {
        string id=S(x,"id"); long place=Local("places", S(x,"cabin_id")), tariff=Local("tariffs", S(x,"tariff_id")); if(place==0||tariff==0) return; long local=Local("sessions", id); long started=Time(x,"started_at"), ends=Time(x,"planned_end_at"), ended=Time(x,"ended_at"); string status=S(x,"status"), mapped=(status=="active"||status=="paused"||status=="awaiting_payment")?"open":"closed"; string type=string.IsNullOrEmpty(S(x,"session_type"))?"prepaid":S(x,"session_type"); long minutes=ends>started?(ends-started)/60:0; long amount=Money(x,"play_amount");
        // A new open session first closes any unlinked local open session on the same place. A
        // closed session's close time is the later of ended and started; open sessions store 0.
        // base_minutes is fixed at 60 and price comes from hourly_rate.
        if(local==0) { if(mapped=="open") db.Run("UPDATE sessions SET status='closed',closed="+ClubService.Now+" WHERE place_id="+place+" AND status='open' AND cloud_id IS NULL"); local=db.Insert("INSERT INTO sessions(place_id,tariff_id,user_id,started,ends,minutes,price,base_minutes,amount,guest,guests,status,closed,ended_at,session_type,payment_status,comment,rounding_minutes,minimum_charge,bill_pauses,play_amount,items_amount,discount_amount,total_amount,updated_at,cloud_id) VALUES("+place+","+tariff+","+Math.Max(1,CurrentUser())+","+started+","+ends+","+minutes+","+Money(x,"hourly_rate")+",60,"+amount+","+Database.Q(S(x,"customer_name"))+","+Math.Max(1,N(x,"guests",1))+","+Database.Q(mapped)+","+(mapped=="closed"?Math.Max(ended,started):0)+","+ended+","+Database.Q(type)+","+Database.Q(S(x,"payment_status"))+","+Database.Q(S(x,"comment"))+","+Math.Max(1,N(x,"rounding_minutes",1))+","+Money(x,"minimum_charge")+","+(B(x,"bill_pauses")?1:0)+","+Money(x,"play_amount")+","+Money(x,"items_amount")+","+Money(x,"discount_amount")+","+Money(x,"total")+","+ClubService.Now+","+Database.Q(id)+")"); return; }
        // The close time is written only for closed sessions, so an open session keeps its stored
        // value. The paused flag here depends on paused_at being non-empty.
        db.Run("UPDATE sessions SET place_id="+place+",tariff_id="+tariff+",started="+started+",ends="+ends+",ended_at="+ended+",paused="+(string.IsNullOrEmpty(S(x,"paused_at"))?0:1)+",pause_started_at="+Time(x,"paused_at")+",paused_seconds="+N(x,"paused_seconds")+",status="+Database.Q(mapped)+(mapped=="closed"?",closed="+Math.Max(ended,started):"")+",amount="+amount+",play_amount="+Money(x,"play_amount")+",items_amount="+Money(x,"items_amount")+",discount_amount="+Money(x,"discount_amount")+",total_amount="+Money(x,"total")+",payment_status="+Database.Q(S(x,"payment_status"))+" WHERE id="+local); }
    /// <summary>
    /// Stable partition: closed shifts first, then open ones, each group keeping snapshot order.
    /// </summary>
    private static IEnumerable ClosedShiftsFirst(object value){var history=new List<object>();var open=new List<object>();foreach(object raw in Items(value)){var record=D(raw);if(Time(record,"closed_at")>0)history.Add(raw);else open.Add(raw);}history.AddRange(open);return history;}
    /// <summary>
    /// Prefers an active owner, otherwise the lowest active id; returns 0 when there is none, and
    /// callers clamp that to 1.
    /// </summary>
    private long CurrentUser(){var rows=db.Query("SELECT id FROM users WHERE active=1 ORDER BY CASE role WHEN 'owner' THEN 0 ELSE 1 END,id LIMIT 1");return rows.Count==0?0:rows[0].N("id");}
    /// <summary>
    /// A non-dictionary response becomes an empty dictionary, so S(response,"id") then yields "".
    /// </summary>
    private Dictionary<string, object> Mutate(string action, object payload) { return D(Call(action, payload)); }
    /// <summary>
    /// Amounts arrive in hundredths and are sent as decimals, e.g. price 150000 becomes 1500.00; an
    /// id of 0 sends an empty tariff_id.
    /// </summary>
    public void SaveTariff(long id,string name,long price,int minutes,int rounding,long minimum,bool pauses){Mutate("tariff_save",new{operation_id=Guid.NewGuid().ToString(),tariff_id=id>0?CloudId("tariffs",id):"",name,price=(decimal)price/100m,duration_minutes=minutes,rounding_minutes=rounding,minimum_charge=(decimal)minimum/100m,bill_pauses=pauses,conditions_mode="fixed"});SyncNow();}
    /// <summary>
    /// Goes through cloud.ArchiveTariff rather than Call, so Online and Status are not updated by
    /// this request.
    /// </summary>
    public void ArchiveTariff(long id) { Run(async () => { await cloud.ArchiveTariff(CloudId("tariffs",id)); return true; }); SyncNow(); }
    /// <summary>
    /// Returns the local id of the new session, found only after the resync has mirrored it; the
    /// type "prepaid" selects start_package.
    /// </summary>
    public long Start(long place,long tariff,string type,int minutes,string guest,int guests,string comment,long booking) {
        string cp=CloudId("places",place),ct=CloudId("tariffs",tariff),cb=booking>0?CloudId("bookings",booking):"";
        if(string.IsNullOrEmpty(cp)||string.IsNullOrEmpty(ct))throw new Exception("Сначала выполните синхронизацию справочников.");
        var response=Mutate("session",new{operation_id=Guid.NewGuid().ToString(),action=type=="prepaid"?"start_package":"start",payload=new{place_id=cp,tariff_id=ct,session_type=type,minutes=minutes,customer_name=guest,guests=guests,comment=comment,booking_id=cb}});
        string id=S(response,"id");SyncNow();long local=Local("sessions",id);
        // Thrown when the snapshot did not produce a local row, e.g. when MirrorSession skipped it
        // because of an unmapped place or tariff.
        if(local==0)throw new Exception("Сессия создана в облаке, но не загрузилась в локальное представление.");return local;}
    /// <summary>
    /// Derives a stable operation id from the session and a SHA-256 of the serialized payload, so
    /// retrying an identical payment reuses the same id. INSERT OR IGNORE followed by a re-read
    /// means the first stored value wins. Keys are never removed here.
    /// </summary>
    private string PaymentOperation(string session, object payload) {
        string fingerprint=Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload))));
        string key="payment-operation:"+session+":"+fingerprint; var rows=db.Query("SELECT value FROM settings WHERE key="+Database.Q(key)); if(rows.Count>0)return rows[0].S("value");
        string value=Guid.NewGuid().ToString(); db.Run("INSERT OR IGNORE INTO settings(key,value) VALUES("+Database.Q(key)+","+Database.Q(value)+")"); return db.One("SELECT value FROM settings WHERE key="+Database.Q(key)).S("value");
    }
    public void SessionAction(long id,string command,object payload){string cs=CloudId("sessions",id);if(string.IsNullOrEmpty(cs))throw new Exception("Сессия ещё не синхронизирована.");
        // Only "pay" uses the stable payment id; every other command gets a fresh GUID.
        Mutate("session",new{operation_id=command=="pay"?PaymentOperation(cs,payload):Guid.NewGuid().ToString(),action=command,payload=Merge(payload,"session_id",cs)});SyncNow();}
    /// <summary>
    /// Round-trips through JavaScriptSerializer to turn an anonymous object into a mutable
    /// dictionary; the source object is untouched and an existing key is overwritten.
    /// </summary>
    private static Dictionary<string,object> Merge(object source,string key,string value){var serializer=new JavaScriptSerializer();var copy=serializer.Deserialize<Dictionary<string,object>>(serializer.Serialize(source??new{}));copy[key]=value;return copy;}
    internal void EnsurePaymentMethods(){
        // Keep the three canonical cloud method identifiers stable.  A local
        // method with the same name may be linked only when its cloud link is
        // free.  Otherwise a separate, deterministically named method is
        // created.
        string[][] canonical={new[]{"cash","Наличные"},new[]{"card","Карта"},new[]{"kaspi","Kaspi"}};
        foreach(var pair in canonical){
            // A code that is already linked to any method, active or not, is left alone.
            if(db.Num("SELECT count(*) FROM methods WHERE cloud_code="+Database.Q(pair[0]))>0)continue;
            var rows=db.Query("SELECT * FROM methods WHERE name="+Database.Q(pair[1])+" AND (cloud_code IS NULL OR cloud_code='') AND cloud_id IS NULL");
            // Adopting the same-named method also sets its cash flag from the code.
            if(rows.Count>0)db.Run("UPDATE methods SET cloud_code="+Database.Q(pair[0])+",cash="+(pair[0]=="cash"?1:0)+" WHERE id="+rows[0].N("id"));
            else {string name=pair[1];int suffix=1;while(db.Num("SELECT count(*) FROM methods WHERE name="+Database.Q(name))>0)name=pair[1]+" (облако "+(suffix++)+")";
                // The loop above picks the first free name, e.g. "Карта", then "Карта (облако 1)",
                // then "Карта (облако 2)".
                db.Run("INSERT INTO methods(name,cash,active,cloud_code) VALUES("+Database.Q(name)+","+(pair[0]=="cash"?1:0)+",1,"+Database.Q(pair[0])+")");}
        }
    }
    /// <summary>
    /// Only active methods with a cloud code can be sent; any other method throws.
    /// </summary>
    public string PaymentCode(long method) {
        var rows=db.Query("SELECT cloud_code FROM methods WHERE id="+method+" AND active=1");
        if(rows.Count==0 || string.IsNullOrEmpty(rows[0].S("cloud_code")))
            throw new Exception("Способ оплаты не подключён к облаку. Выберите Наличные, Карту, Kaspi или синхронизированный способ.");
        return rows[0].S("cloud_code");
    }
    /// <summary>
    /// Opening cash arrives in hundredths, e.g. 50000 is sent as 500.00.
    /// </summary>
    public void OpenShift(long opening){CallDirect("open_shift",new{p_opening_cash=(decimal)opening/100m});SyncNow();}
    public void CloseShift(long localShift,long actual){string id=CloudId("shifts",localShift);if(string.IsNullOrEmpty(id))throw new Exception("Смена ещё не синхронизирована.");CallDirect("close_shift",new{p_shift_id=id,p_actual_cash=(decimal)actual/100m});SyncNow();}
    /// <summary>
    /// The deposit method is resolved only when deposit &gt; 0; otherwise "cash" is sent, so an
    /// unlinked method does not throw. Returns the local booking id after the resync.
    /// </summary>
    public long Book(long place,long start,long end,string guest,string phone,string note,int guests,long deposit,long method) {
        string cp=CloudId("places",place);if(string.IsNullOrEmpty(cp))throw new Exception("Место ещё не синхронизировано.");
        var response=Mutate("session",new{operation_id=Guid.NewGuid().ToString(),action="book",payload=new{place_id=cp,customer_name=guest,phone=phone,starts_at=Iso(start),ends_at=Iso(end),note=note,guests=guests,deposit=(decimal)deposit/100m,deposit_method=deposit>0?PaymentCode(method):"cash"}});
        string id=S(response,"id");SyncNow();long local=Local("bookings",id);
        if(local==0)throw new Exception("Бронь создана в облаке, но не загрузилась в кэш.");
        return local;
    }
    /// <summary>
    /// Turns Unix seconds into a UTC round-trip string, e.g. 0 becomes
    /// "1970-01-01T00:00:00.0000000Z".
    /// </summary>
    private static string Iso(long unix) { return (new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(unix)).ToString("o",CultureInfo.InvariantCulture); }
    /// <summary>
    /// Same Online/Status handling as Call, but sent through the authenticated RPC endpoint.
    /// </summary>
    private object CallDirect(string function,object payload){try{object result=Run(()=>cloud.AuthenticatedRpc(function,payload));Online=true;Status="Онлайн · синхронизировано";return result;}
        catch(Exception ex){Online=false;Status="Нет синхронизации · "+ex.Message;throw;}}
}
}
