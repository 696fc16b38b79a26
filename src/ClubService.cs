/*
 * Runs a gaming club's front desk. It covers staff sign-in by password, cashier PIN or cloud
 * account, cash shifts and their reconciliation, the catalog of places, tariffs, products and
 * payment methods, bookings with deposits, play sessions, checkout, refunds, console standby jobs
 * and a utilization report. Most public methods first check access with Auth, Manage or Owner.
 * Then they either hand the work to Sync when it is set, or run SQL inside Db.Tx and write an
 * audit row. Money is stored as integer hundredths. User holds the signed-in row that later calls
 * use, and most session and sale work also needs the caller's own open shift.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace ZalmeRia{
 public sealed class ClubService{
  /// <summary>
  /// The five status codes that GetGamingPlaceStatus can return, listed in the same vocabulary
  /// StatusLabel and StatusColor map to text and colour.
  /// </summary>
  public static readonly string[] PlaceStatuses=new[]{"free","occupied","reserved","reservation_soon","maintenance"};
  /// <summary>
  /// User stays null until Setup, Login, LoginPin or UseCloudAccount sets it, and Auth rejects
  /// every call while it is null. AccessCheck and NewOperationCheck are optional hooks run by Auth
  /// or LoginPin and by NewOperation. When Sync is non-null, many operations send their action to
  /// it instead of writing the local tables.
  /// </summary>
  public readonly Database Db; public Row User; public Action AccessCheck; public Action NewOperationCheck; public CloudSync Sync;
  /// <summary>
  /// Signs in through a cloud account by mapping it to a local user row whose login is "cloud:"
  /// followed by the account's user id, creating or refreshing that row first.
  /// </summary>
  public void UseCloudAccount(CloudAccess cloud){
   if(!cloud.AccountAuthenticated || !cloud.AccountMode) throw new Exception("Сначала войдите в аккаунт.");
   // The stored cloud_club_id falls back to the account's own club id, so a database with no
   // binding accepts any club and is then bound to it. A database already bound to a different
   // club is refused before anything is written.
   cloud.Require(); var configured=Setting("cloud_club_id",cloud.State.ClubId); if(configured!=cloud.State.ClubId) throw new Exception("База относится к другому клубу.");
   // The cloud role "master" is stored locally as "admin", so Manager and Manage treat it as a
   // manager. The user lookup happens before the transaction so that the transaction can choose
   // between insert and update.
   var login="cloud:"+cloud.State.UserId; var role=cloud.State.Role=="master"?"admin":cloud.State.Role; var found=Db.Query("SELECT * FROM users WHERE login="+Q(login));
   Db.Tx(delegate{
    // A new cloud user gets the hash of a fresh random token as its password. No typed password
    // can match it, and ChangeOwnPassword refuses "cloud:" logins anyway. An existing row is
    // renamed, re-roled and reactivated.
    if(found.Count==0) Db.Run("INSERT INTO users(name,login,password,role) VALUES("+Q(cloud.State.UserName)+","+Q(login)+","+Q(Hash(CloudAccess.NewToken()))+","+Q(role)+")");
    else Db.Run("UPDATE users SET name="+Q(cloud.State.UserName)+",role="+Q(role)+",active=1 WHERE id="+found[0].N("id"));
    // INSERT OR IGNORE keeps any club name and currency already set and only fills them in on a
    // fresh database. The club binding on the next line is always overwritten.
    Db.Run("INSERT OR IGNORE INTO settings(key,value) VALUES('club',"+Q(cloud.State.ClubName)+")"); Db.Run("INSERT OR IGNORE INTO settings(key,value) VALUES('currency','₸')");
    Db.Run("INSERT OR REPLACE INTO settings(key,value) VALUES('cloud_club_id',"+Q(cloud.State.ClubId)+")");
   });
   // Reads the user back after the transaction, so that a just-inserted row is loaded with its
   // generated id.
   User=Db.One("SELECT * FROM users WHERE login="+Q(login)); Audit("Вход через аккаунт",cloud.State.Email??cloud.State.UserId);
  }
  /// <summary>
  /// Returns the deposit credit that reduces what a session still owes. Sessions with a cloud_id
  /// use the stored booking_credit. Local sessions sum the unrefunded deposits of their linked
  /// booking and get 0 when there are none. Example: deposits of 500 and 300 where the 300 was
  /// refunded give 500.
  /// </summary>
  public long BookingCredit(long session){var r=Db.Query("SELECT cloud_id,booking_credit FROM sessions WHERE id="+session); if(r.Count>0 && !string.IsNullOrEmpty(r[0].S("cloud_id"))) return r[0].N("booking_credit"); return Db.Num("SELECT coalesce(sum(d.amount),0) FROM booking_deposits d JOIN sessions s ON s.booking_id=d.booking_id WHERE s.id="+session+" AND d.refunded=0");}
  /// <summary>
  /// Creates a booking and can take a deposit that lands in the current cash shift. It returns the
  /// new booking id, or the id that Sync.Book returns.
  /// </summary>
  public long BookWithDeposit(long place,long start,long end,string guest,string phone,string note,int guests,long deposit,long method){
   Auth();
   if(Sync!=null)return Sync.Book(place,start,end,Required(guest),phone,note,guests,deposit,method);
   // The start may lie up to 60 seconds before now. There must be 1–1000 guests, and the deposit
   // may not be negative. Inside the transaction the place must be active and ready, and Conflict
   // rejects any overlapping booked reservation.
   if(start<Now-60||end<=start||guests<1||guests>1000||deposit<0)throw new Exception("Проверьте время, гостей и предоплату.");long id=0;Db.Tx(delegate{if(Db.Num("SELECT count(*) FROM places WHERE id="+place+" AND active=1 AND state='ready'")!=1)throw new Exception("Место недоступно.");Conflict(place,start,end,0);
   // An open session on the place blocks the booking if it has no end (open type), is paused, or
   // ends after the requested start. A deposit needs the caller's own open shift and an active
   // payment method, both checked before the booking row is inserted.
   if(Db.Num("SELECT count(*) FROM sessions WHERE place_id="+place+" AND status='open' AND (session_type='open' OR paused=1 OR ends>"+start+")")>0)throw new Exception("Время пересекается с текущей сессией.");long shift=0;if(deposit>0){shift=Shift().N("id");Method(method);}id=Db.Insert("INSERT INTO bookings(place_id,starts,ends,guest,phone,note,guests) VALUES("+place+","+start+","+end+","+Q(Required(guest))+","+Q(phone)+","+Q(note)+","+guests+")");
   // The deposit records the shift it was taken in, so Expected counts it as cash in that shift
   // when the method is a cash method.
   if(deposit>0)Db.Run("INSERT INTO booking_deposits(booking_id,shift_id,method_id,created,amount) VALUES("+id+","+shift+","+method+","+Now+","+deposit+")");Audit("Бронь","#"+id+" / "+guest+" / предоплата "+deposit);});return id;}
  /// <summary>
  /// Returns a booking's deposit, and only a manager may do it. The refund is booked against the
  /// manager's own open shift.
  /// </summary>
  public void RefundBookingDeposit(long booking){Manage();Db.Tx(delegate{
   // Once a closed session used this booking, the deposit is already part of a sale's credit. It
   // can then only be returned through Refund, which also marks the deposit refunded.
   var shift=Shift();if(Db.Num("SELECT count(*) FROM sessions WHERE status='closed' AND booking_id="+booking)>0)throw new Exception("Предоплата уже связана с сессией. Используйте возврат чека.");
   // Only unrefunded deposits are touched, so a second call changes no rows but is still audited.
   // refund_shift lets Expected subtract cash deposits returned in that shift.
   Db.Run("UPDATE booking_deposits SET refunded="+Now+",refund_shift="+shift.N("id")+" WHERE booking_id="+booking+" AND refunded=0");Audit("Возврат предоплаты","Бронь #"+booking);});}
  /// <summary>
  /// Settles an open cloud-synced session. The totals come from the stored play_amount and Goods
  /// instead of recomputing play time. Example: play 150000 plus items 20000 minus a discount of
  /// 10000 gives a total of 160000.
  /// </summary>
  long CloudCheckout(long session,long discount,string reason,long method1,long paid1,long method2,long paid2,bool cleaning){Row live=Db.One("SELECT * FROM sessions WHERE id="+session+" AND status='open'");long paidPlay=live.N("play_amount");long paidItems=Goods(session);long paidTotal=paidPlay+paidItems-discount;
   // A discount must lie between 0 and the undiscounted sum. Any positive discount needs manager
   // rights and a non-empty reason.
   if(discount<0||discount>paidPlay+paidItems)throw new Exception("Неверная скидка.");if(discount>0){Manage();Required(reason);}
   // The two payments plus the booking credit must equal the total exactly. In the example, with
   // 50000 of deposit credit, paid1 + paid2 must be 110000. The error shows the total in whole
   // currency units.
   if(paid1<0||paid2<0||paid1+paid2+BookingCredit(session)!=paidTotal)throw new Exception("Сумма оплат должна совпадать с итогом: "+(decimal)paidTotal/100m);
   // Cloud payments carry amounts in currency units, so hundredths are divided by 100, and local
   // method ids are translated by Sync.PaymentCode. Zero-amount methods are left out.
   var methods=new List<object>();if(paid1>0)methods.Add(new{method=Sync.PaymentCode(method1),amount=(decimal)paid1/100m});if(paid2>0)methods.Add(new{method=Sync.PaymentCode(method2),amount=(decimal)paid2/100m});
   // The cleaning argument is not forwarded, and false is always sent. If the sync after the pay
   // action already produced a local sale for the session, that sale is reused.
   Sync.SessionAction(session,"pay",new{discount=(decimal)discount/100m,cleaning=false,payments=methods.ToArray()});long sale=Db.Num("SELECT id FROM sales WHERE session_id="+session);
   // The standby job for the "payment" trigger is scheduled even when the sale came from the sync.
   if(sale>0){ScheduleSleep(session,"payment");return sale;}
   // With no synced sale, a local one is built against the newest open shift of any user, not
   // through Shift(). With no open shift the call stops with a message asking for a manual sync,
   // even though the cloud payment has gone through.
   Db.Tx(delegate{var shifts=Db.Query("SELECT * FROM shifts WHERE closed IS NULL ORDER BY id DESC LIMIT 1");if(shifts.Count==0)throw new Exception("Облачная оплата прошла, но локальная смена ещё не обновилась. Нажмите «Синхронизировать».");var shift=shifts[0];long cost=Db.Num("SELECT coalesce(sum(qty*cost),0) FROM lines WHERE session_id="+session);
   // The sale records the total computed above with the caller as its user. Cost is the sum of qty
   // * cost over the session's lines.
   sale=Db.Insert("INSERT INTO sales(session_id,shift_id,user_id,created,gaming,goods,cost,discount,total,reason) VALUES("+session+","+shift.N("id")+","+User.N("id")+","+Now+","+paidPlay+","+paidItems+","+cost+","+discount+","+paidTotal+","+Q(reason)+")");
   // Only lines not yet tied to a sale are attached, and each non-zero payment becomes its own
   // payments row.
   Db.Run("UPDATE lines SET sale_id="+sale+" WHERE session_id="+session+" AND sale_id IS NULL");if(paid1>0)Pay(sale,method1,paid1);if(paid2>0)Pay(sale,method2,paid2);ScheduleSleep(session,"payment");Audit("Облачная оплата","Чек #"+sale+" / "+paidTotal);});return sale;}
  /// <summary>
  /// Current time in whole Unix seconds (UTC), the unit of every timestamp column used here.
  /// </summary>
  public static long Now{get{return(long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds;}}
  public static string Q(string s){return Database.Q(s);}
  public ClubService(Database db){Db=db;}
  /// <summary>
  /// Trims its input, treats null as empty, and accepts 1–500 characters. Callers use it both to
  /// validate a value and to get the trimmed value.
  /// </summary>
  public static string Required(string s){s=(s??"").Trim();if(s.Length==0||s.Length>500)throw new Exception("Заполните поле (не более 500 символов).");return s;}
  /// <summary>
  /// Parses an amount into hundredths, with a comma or a dot as the decimal mark. It allows 0 to
  /// 100000000 and at most two decimals. Example: "12,5" becomes 12.5, which becomes 1250, while
  /// "1.234" is rejected.
  /// </summary>
  public static long Money(string text){decimal v;if(!decimal.TryParse(text.Replace(',','.'),NumberStyles.Number,CultureInfo.InvariantCulture,out v)||v<0||v>100000000||Decimal.Round(v,2)!=v)throw new Exception("Введите сумму от 0 до 100 000 000, максимум 2 знака после запятой.");return (long)(v*100);}
  /// <summary>
  /// Parses an integer and requires it to lie in the inclusive range min to max.
  /// </summary>
  public static int Int(string text,int min,int max){int v;if(!int.TryParse(text,out v)||v<min||v>max)throw new Exception("Введите целое число от "+min+" до "+max+".");return v;}
  /// <summary>
  /// Returns the stored value for key, or fallback when no row exists.
  /// </summary>
  public string Setting(string key,string fallback){var r=Db.Query("SELECT value FROM settings WHERE key="+Q(key));return r.Count==0?fallback:r[0].S("value");}
  /// <summary>
  /// True for owner, admin and master roles. It is false when nobody is signed in.
  /// </summary>
  public bool Manager{get{return User!=null && (User.S("role")=="owner"||User.S("role")=="admin"||User.S("role")=="master");}}
  public void NewOperation(){if(NewOperationCheck!=null)NewOperationCheck();}
  /// <summary>
  /// Re-reads the active flag on every call, so a user deactivated by the owner is stopped at their
  /// next operation even while still signed in.
  /// </summary>
  public void Auth(){if(AccessCheck!=null)AccessCheck();if(User==null || Db.Num("SELECT active FROM users WHERE id="+User.N("id"))!=1)throw new Exception("Войдите в действующую учётную запись.");}
  public void Manage(){Auth();if(!Manager)throw new Exception("Доступно владельцу или администратору.");}
  public void Owner(){Auth();if(User.S("role")!="owner")throw new Exception("Доступно только владельцу.");}
  /// <summary>
  /// Writes one audit row stamped with Now and the current user's name, or a fixed system label
  /// when nobody is signed in. Callers invoke it inside their transaction, so it commits or fails
  /// with their changes.
  /// </summary>
  public void Audit(string action,string detail){Db.Run("INSERT INTO audit(created,user_name,action,detail) VALUES("+Now+","+Q(User==null?"Система":User.S("name"))+","+Q(action)+","+Q(detail)+")");}
  /// <summary>
  /// Stores passwords as "base64 salt:base64 key". The key is 32 bytes of PBKDF2 output
  /// (Rfc2898DeriveBytes) over a random 24-byte salt with 150000 iterations. The 8-character
  /// minimum also applies to PINs, which arrive prefixed with "PIN:", so a 4-digit PIN makes
  /// exactly 8 characters.
  /// </summary>
  public static string Hash(string password){if(password.Length<8)throw new Exception("Пароль должен содержать минимум 8 символов.");byte[] salt=new byte[24];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(salt);using(var pbkdf=new Rfc2898DeriveBytes(password,salt,150000))return Convert.ToBase64String(salt)+":"+Convert.ToBase64String(pbkdf.GetBytes(32));}
  /// <summary>
  /// Splits the stored value at ':' and derives the key again with the saved salt. It then ORs the
  /// XOR of every byte pair into diff, and the length difference as well, so the comparison does
  /// not stop at the first mismatch.
  /// </summary>
  public static bool Verify(string password,string saved){var p=saved.Split(':');using(var pbkdf=new Rfc2898DeriveBytes(password,Convert.FromBase64String(p[0]),150000)){byte[] a=pbkdf.GetBytes(32),b=Convert.FromBase64String(p[1]);int diff=a.Length^b.Length;for(int i=0;i<a.Length&&i<b.Length;i++)diff|=a[i]^b[i];return diff==0;}}
  /// <summary>
  /// Creates the first owner only while the users table is empty. The password is hashed before the
  /// transaction, so a short password fails before anything is written, and the new owner is then
  /// signed in.
  /// </summary>
  public void Setup(string name,string login,string password,string club,string currency){if(Db.Num("SELECT count(*) FROM users")!=0)throw new Exception("Владелец уже создан.");string hash=Hash(password);Db.Tx(delegate{Db.Run("INSERT INTO users(name,login,password,role) VALUES("+Q(Required(name))+","+Q(Required(login))+","+Q(hash)+",'owner')");Db.Run("INSERT INTO settings VALUES('club',"+Q(Required(club))+")");Db.Run("INSERT INTO settings VALUES('currency',"+Q(Required(currency))+")");});Login(login,password);}
  /// <summary>
  /// Looks up only active users by trimmed login and needs exactly one match. An unknown login and
  /// a wrong password give the same message.
  /// </summary>
  public void Login(string login,string password){var rows=Db.Query("SELECT * FROM users WHERE login="+Q(login.Trim())+" AND active=1");if(rows.Count!=1||!Verify(password,rows[0].S("password")))throw new Exception("Неверный логин или пароль.");User=rows[0];Audit("Вход",User.S("login"));}
  /// <summary>
  /// Sets a cashier's PIN, and only the owner may do it. The target must be a cashier row. The PIN
  /// is 4–6 digits and is hashed with a "PIN:" prefix so that it meets Hash's length rule.
  /// </summary>
  public void SetPin(long id,string pin){Owner();if(!Regex.IsMatch(pin??"","^[0-9]{4,6}$"))throw new Exception("PIN должен содержать 4–6 цифр.");var u=Db.One("SELECT * FROM users WHERE id="+id+" AND role='cashier'");Db.Run("INSERT OR REPLACE INTO staff_pins(user_id,pin_hash) VALUES("+id+","+Q(Hash("PIN:"+pin))+")");Audit("Изменение PIN",u.S("name"));}
  /// <summary>
  /// Clears the failure counter and lock of a cashier PIN. It is the owner's way around the lockout
  /// set in VerifyPin.
  /// </summary>
  public void UnlockPin(long id){Owner();Db.Run("UPDATE staff_pins SET failed=0,locked_until=0 WHERE user_id="+id);Audit("Разблокировка PIN","Сотрудник #"+id);}
  /// <summary>
  /// For cashiers the credential is a PIN. It is required on create and optional on edit. A new
  /// cashier gets a random 32-hex-character password, so only PIN sign-in is usable, and its id is
  /// read back by login before SetPin. For other roles the credential is a password.
  /// </summary>
  public void SaveEmployee(long id,string name,string login,string credential,string role,bool active){Owner();if(role=="cashier"){if((id==0||!string.IsNullOrEmpty(credential)) && !Regex.IsMatch(credential??"","^[0-9]{4,6}$"))throw new Exception("Для кассира введите PIN из 4–6 цифр.");SaveUser(id,name,login,id==0?Guid.NewGuid().ToString("N"):"",role,active);if(id==0)id=Db.One("SELECT id FROM users WHERE login="+Q(login.Trim())).N("id");if(!string.IsNullOrEmpty(credential))SetPin(id,credential);}else SaveUser(id,name,login,credential,role,active);}
  /// <summary>
  /// Changes the caller's own password after checking the current one. Cloud accounts are refused,
  /// PasswordPolicy runs first, and cashiers are turned away because their PINs are managed by the
  /// owner.
  /// </summary>
  public void ChangeOwnPassword(string current,string next){Auth();if(User.S("login").StartsWith("cloud:",StringComparison.Ordinal))throw new Exception("Пароль аккаунта изменяется через сервер.");PasswordPolicy.Validate(next);if(User.S("role")=="cashier")throw new Exception("PIN кассира изменяет владелец.");string saved=Db.One("SELECT password FROM users WHERE id="+User.N("id")).S("password");if(!Verify(current,saved))throw new Exception("Текущий пароль неверен.");Db.Run("UPDATE users SET password="+Q(Hash(next))+" WHERE id="+User.N("id"));Audit("Изменение пароля","Собственный пароль изменён");}
  /// <summary>
  /// Checks a cashier's PIN and keeps a failure count with a 15-minute lockout. It throws on any
  /// failure and returns normally on success.
  /// </summary>
  public void VerifyPin(long id,string pin){
    // The generic message covers an unknown id, a non-cashier, an inactive user and a wrong PIN
    // alike. Only a current lock changes the message.
    bool ok=false;string error="Неверный PIN или сотрудник отключён.";
    // After a lock, the first wrong PIN restarts the count at 1. Otherwise the count rises, and
    // the fifth failure sets locked_until to now + 900. Example: failed=4 and a wrong PIN give 5
    // and a 900-second lock. Success clears both fields and stamps last_login. The failure path
    // returns from the delegate instead of throwing, so the counter update is written before the
    // error is raised.
    Db.Tx(delegate{var rows=Db.Query("SELECT u.id,u.name,u.active,p.* FROM users u JOIN staff_pins p ON p.user_id=u.id WHERE u.id="+id+" AND u.role='cashier'");if(rows.Count!=1 || rows[0].N("active")!=1)return;var r=rows[0];if(r.N("locked_until")>Now){error="PIN временно заблокирован. Повторите через 15 минут или обратитесь к владельцу.";return;}if(!Verify("PIN:"+(pin??""),r.S("pin_hash"))){long failed=r.N("locked_until")>0?1:r.N("failed")+1;Db.Run("UPDATE staff_pins SET failed="+failed+",locked_until="+(failed>=5?Now+900:0)+" WHERE user_id="+id);Audit("Неверный PIN","Сотрудник #"+id);return;}Db.Run("UPDATE staff_pins SET failed=0,locked_until=0,last_login="+Now+" WHERE user_id="+id);ok=true;});
    // The error is raised only after Tx returns, outside the delegate.
    if(!ok)throw new Exception(error);
  }
  /// <summary>
  /// Signs a cashier in by PIN. It runs AccessCheck but not Auth, since no user is set yet.
  /// </summary>
  public void LoginPin(long id,string pin){if(AccessCheck!=null)AccessCheck();VerifyPin(id,pin);User=Db.One("SELECT * FROM users WHERE id="+id+" AND active=1");Audit("Вход по PIN",User.S("name"));}
  /// <summary>
  /// A cashier must confirm their PIN again to open a shift. Other roles open it directly.
  /// </summary>
  public void OpenShiftWithPin(long opening,string pin){Auth();if(User.S("role")=="cashier")VerifyPin(User.N("id"),pin);OpenShiftCore(opening);}
  /// <summary>
  /// Writes the club name, currency, warning value and sound flag in one transaction. Required runs
  /// inside the delegate, so an empty name or currency aborts all four writes.
  /// </summary>
  public void SaveSettings(string club,string currency,int warning,bool sound){Owner();Db.Tx(delegate{foreach(var kv in new[]{new[]{"club",Required(club)},new[]{"currency",Required(currency)},new[]{"warning",warning.ToString()},new[]{"sound",sound?"1":"0"}})Db.Run("INSERT OR REPLACE INTO settings(key,value) VALUES("+Q(kv[0])+","+Q(kv[1])+")");Audit("Настройки","Обновлены");});}
  /// <summary>
  /// Only owner, admin and cashier roles can be assigned here. The owner cannot deactivate or
  /// demote their own row. An empty password keeps the stored hash on edit but is refused on
  /// create.
  /// </summary>
  public void SaveUser(long id,string name,string login,string password,string role,bool active){Owner();if(role!="owner" && role!="admin" && role!="cashier")throw new Exception("Неизвестная роль.");if(id==User.N("id") && (!active || role!="owner"))throw new Exception("Нельзя отключить себя или снять свою роль владельца.");string h=password.Length>0?Hash(password):null;if(id==0 && h==null)throw new Exception("Введите пароль.");
   // The password column is updated only when a new hash was produced.
   Db.Tx(delegate{if(id==0)Db.Run("INSERT INTO users(name,login,password,role,active) VALUES("+Q(Required(name))+","+Q(Required(login))+","+Q(h)+","+Q(role)+","+(active?1:0)+")");else Db.Run("UPDATE users SET name="+Q(Required(name))+",login="+Q(Required(login))+",role="+Q(role)+",active="+(active?1:0)+(h==null?"":",password="+Q(h))+" WHERE id="+id);Audit("Сотрудник",name+" / "+role);});}
  /// <summary>
  /// Saves a place, with "cleaning" coerced to "ready", so that only ready and broken can be set
  /// here. Cleaning is cleared through CompleteCleaning. Creating a place (id 0) runs the
  /// NewOperation hook first.
  /// </summary>
  public void SavePlace(long id,string name,string kind,string note,string state){Manage();if(id==0)NewOperation();if(state=="cleaning")state="ready";if(state!="ready" && state!="broken")throw new Exception("Неизвестный статус.");
   Db.Tx(delegate{if(id==0)Db.Run("INSERT INTO places(name,kind,note,state) VALUES("+Q(Required(name))+","+Q(kind)+","+Q(note)+","+Q(state)+")");else Db.Run("UPDATE places SET name="+Q(Required(name))+",kind="+Q(kind)+",note="+Q(note)+",state="+Q(state)+" WHERE id="+id);Audit("Место",name+" / "+state);});}
  /// <summary>
  /// Prices must be whole currency units, at least 100 hundredths and a multiple of 100. Minutes
  /// run from 1 to 10080, which is seven days.
  /// </summary>
  public void SaveTariff(long id,string name,long price,int minutes){Owner();if(price<100 || price%100!=0 || minutes<1 || minutes>10080)throw new Exception("Проверьте тариф.");
   // The cloud tariff gets the default billing rules of 1-minute rounding, no minimum and unbilled
   // pauses. SaveBilling changes those afterwards.
   if(Sync!=null){Owner();Sync.SaveTariff(id,Required(name),price,minutes,1,0,false);Audit("Облачный тариф",name);return;}
   Db.Tx(delegate{if(id==0)Db.Run("INSERT INTO tariffs(name,price,minutes) VALUES("+Q(Required(name))+","+price+","+minutes+")");else Db.Run("UPDATE tariffs SET name="+Q(Required(name))+",price="+price+",minutes="+minutes+" WHERE id="+id);Audit("Тариф",name);});}
  /// <summary>
  /// Saves a product or service, and negative price, cost or low-stock threshold are refused.
  /// </summary>
  public void SaveProduct(long id,string name,string category,string unit,long price,long cost,bool tracked,int low){Manage();if(price<0||cost<0||low<0)throw new Exception("Отрицательное значение.");
   // The tracked flag cannot change after creation, because stock moves, Line and Refund all
   // branch on it. Stock itself is not changed here and only moves through Move.
   Db.Tx(delegate{if(id==0)Db.Run("INSERT INTO products(name,category,unit,price,cost,tracked,low) VALUES("+Q(Required(name))+","+Q(category)+","+Q(Required(unit))+","+price+","+cost+","+(tracked?1:0)+","+low+")");else{var old=Db.One("SELECT * FROM products WHERE id="+id);if(old.N("tracked")!=(tracked?1:0))throw new Exception("Тип складского учёта существующего товара изменить нельзя. Создайте новую позицию.");Db.Run("UPDATE products SET name="+Q(Required(name))+",category="+Q(category)+",unit="+Q(Required(unit))+",price="+price+",cost="+cost+",low="+low+" WHERE id="+id);}Audit("Товар / услуга",name);});}
  /// <summary>
  /// Soft-deletes a catalog row by clearing active. Methods and tariffs need the owner, and tariffs
  /// go through Sync when it is set.
  /// </summary>
  public void Archive(string table,long id){Manage();if(table=="methods"||table=="tariffs")Owner();if(table=="tariffs" && Sync!=null){Sync.ArchiveTariff(id);Audit("Удаление тарифа","#"+id);return;}
   // Only these four table names pass, which matters because the name is joined directly into the
   // UPDATE statement.
   if(table!="places" && table!="tariffs" && table!="products" && table!="methods") throw new Exception("Недопустимый справочник.");
   // A place with an open session or a booked reservation cannot be archived.
   Db.Tx(delegate{if(table=="places"){if(Db.Num("SELECT count(*) FROM sessions WHERE status='open' AND place_id="+id)>0 || Db.Num("SELECT count(*) FROM bookings WHERE status='booked' AND place_id="+id)>0)throw new Exception("Сначала завершите сессию и отмените брони этого места.");}Db.Run("UPDATE "+table+" SET active=0 WHERE id="+id);Audit("Архив",table+" #"+id);});}
  /// <summary>
  /// The cash flag decides whether this method's payments, deposits and expenses count in Expected.
  /// </summary>
  public void SaveMethod(string name,bool cash){Owner();Db.Tx(delegate{Db.Run("INSERT INTO methods(name,cash) VALUES("+Q(Required(name))+","+(cash?1:0)+")");Audit("Способ оплаты",name);});}
  /// <summary>
  /// Adjusts stock by a signed quantity, where positive adds and negative removes. Zero is
  /// rejected, and a reason is required.
  /// </summary>
  public void Stock(long product,int qty,string reason){Manage();Required(reason);if(qty==0)throw new Exception("Количество не должно быть нулём.");
   if(Sync!=null){Sync.AdjustStock(product,qty,reason);return;}
   // Services are not stock-tracked, and stock may not go below zero. Example: with 3 in stock,
   // qty -5 is refused.
   Db.Tx(delegate{var p=Db.One("SELECT * FROM products WHERE id="+product);if(p.N("tracked")==0)throw new Exception("Услуга не учитывается на складе.");if(p.N("stock")+qty<0)throw new Exception("Недостаточно остатка.");Move(product,qty,reason);Audit("Склад",p.S("name")+" / "+qty+" / "+reason);});}
  /// <summary>
  /// Changes the stock counter and logs the move under the current user. Callers run it inside
  /// their own transaction so both writes commit together.
  /// </summary>
  void Move(long product,long qty,string reason){Db.Run("UPDATE products SET stock=stock+"+qty+" WHERE id="+product);Db.Run("INSERT INTO stock_moves(product_id,created,qty,reason,user_id) VALUES("+product+","+Now+","+qty+","+Q(reason)+","+User.N("id")+")");}
  /// <summary>
  /// Returns the single open shift, and only to the user who opened it, managers included.
  /// Otherwise it throws.
  /// </summary>
  public Row Shift(){Auth();var r=Db.Query("SELECT * FROM shifts WHERE closed IS NULL");if(r.Count==0)throw new Exception("Сначала откройте смену.");if(r[0].N("user_id")!=User.N("id"))throw new Exception("Открыта смена другого сотрудника. Закройте её перед новой сменой.");return r[0];}
  /// <summary>
  /// Cashiers are sent to OpenShiftWithPin. Everyone else opens the shift directly.
  /// </summary>
  public void OpenShift(long opening){Auth();if(User.S("role")=="cashier")throw new Exception("Для открытия смены введите PIN.");OpenShiftCore(opening);}
  /// <summary>
  /// Only one shift may be open at a time. That is checked inside the transaction against all
  /// users' shifts.
  /// </summary>
  void OpenShiftCore(long opening){Auth();if(opening<0)throw new Exception("Отрицательный остаток.");if(Sync!=null){Sync.OpenShift(opening);return;}
   Db.Tx(delegate{if(Db.Num("SELECT count(*) FROM shifts WHERE closed IS NULL")>0)throw new Exception("Смена уже открыта.");Db.Run("INSERT INTO shifts(user_id,opened,opening) VALUES("+User.N("id")+","+Now+","+opening+")");Audit("Открытие смены",opening.ToString());});}
  /// <summary>
  /// Cash expected in the drawer: opening + cash deposits taken − cash deposits refunded + cash
  /// payments on this shift's sales − cash payments on sales refunded in this shift − cash
  /// expenses. Example: 10000 + 3000 − 0 + 50000 − 5000 − 2000 = 56000. Refunds count in the shift
  /// where they happen, which may differ from the sale's shift.
  /// </summary>
  public long Expected(long shift){return Db.Num("SELECT coalesce(sum(d.amount),0) FROM booking_deposits d JOIN methods m ON m.id=d.method_id WHERE m.cash=1 AND d.shift_id="+shift)-Db.Num("SELECT coalesce(sum(d.amount),0) FROM booking_deposits d JOIN methods m ON m.id=d.method_id WHERE m.cash=1 AND d.refund_shift="+shift)+Db.Num("SELECT opening FROM shifts WHERE id="+shift)+Db.Num("SELECT coalesce(sum(p.amount),0) FROM payments p JOIN methods m ON m.id=p.method_id JOIN sales s ON s.id=p.sale_id WHERE m.cash=1 AND s.shift_id="+shift)-Db.Num("SELECT coalesce(sum(p.amount),0) FROM payments p JOIN methods m ON m.id=p.method_id JOIN sales s ON s.id=p.sale_id WHERE m.cash=1 AND s.refund_shift="+shift)-Db.Num("SELECT coalesce(sum(e.amount),0) FROM expenses e JOIN methods m ON m.id=e.method_id WHERE m.cash=1 AND e.shift_id="+shift);}
  /// <summary>
  /// Closes the open shift with the counted cash, which may not be negative.
  /// </summary>
  public void CloseShift(long actual){Auth();if(actual<0)throw new Exception("Отрицательная сумма.");
   // With Sync set, the open shift is closed remotely without the owner or manager check of the
   // local path.
   if(Sync!=null){var current=Db.One("SELECT id FROM shifts WHERE closed IS NULL");Sync.CloseShift(current.N("id"),actual);return;}
   // Another user's shift can be closed only by a manager. Expected and actual are stored side by
   // side for reconciliation.
   Db.Tx(delegate{var s=Db.One("SELECT * FROM shifts WHERE closed IS NULL");if(s.N("user_id")!=User.N("id") && !Manager)throw new Exception("Можно закрыть только свою смену.");long expected=Expected(s.N("id"));Db.Run("UPDATE shifts SET closed="+Now+",expected="+expected+",actual="+actual+" WHERE id="+s.N("id"));Audit("Закрытие смены","Ожидалось "+expected+"; факт "+actual);});}
  /// <summary>
  /// Records a positive expense against the manager's own open shift. Cash-method expenses lower
  /// Expected.
  /// </summary>
  public void Expense(string category,long amount,long method,string note){Manage();if(amount<=0)throw new Exception("Сумма должна быть положительной.");
   Db.Tx(delegate{var s=Shift();Method(method);Db.Run("INSERT INTO expenses(shift_id,created,category,amount,method_id,note,user_id) VALUES("+s.N("id")+","+Now+","+Q(Required(category))+","+amount+","+method+","+Q(Required(note))+","+User.N("id")+")");Audit("Расход",category+" / "+amount);});}
  /// <summary>
  /// Rejects any method id that is not exactly one active row.
  /// </summary>
  void Method(long id){if(Db.Num("SELECT count(*) FROM methods WHERE id="+id+" AND active=1")!=1)throw new Exception("Выберите активный способ оплаты.");}
  /// <summary>
  /// Two time spans overlap when the booking starts before end and ends after start, so
  /// back-to-back slots are allowed. Example: a booking from 18:00 to 19:00 does not clash with one
  /// starting at 19:00. exclude skips one booking id, and callers pass 0 when nothing is skipped.
  /// </summary>
  void Conflict(long place,long start,long end,long exclude){if(Db.Num("SELECT count(*) FROM bookings WHERE place_id="+place+" AND status='booked' AND id<>"+exclude+" AND starts<"+end+" AND ends>"+start)>0)throw new Exception("Время пересекается с бронью.");}
  /// <summary>
  /// Starts a prepaid package session. A console command still being sent blocks the start, which
  /// is checked before the sync call and again inside the transaction.
  /// </summary>
  public long Start(long place,long tariff,int minutes,string guest,int guests,long booking){Auth();NewOperation();CheckConsoleCommand(place);if(Sync!=null)return Sync.Start(place,tariff,"prepaid",minutes,guest,guests,"",booking);long id=0;
   // The place must be ready and free, and a linked booking must belong to the same place. The
   // span from now to the package end must not hit another booking. The linked booking is marked
   // arrived and tied to the session, and pending console standby jobs for the place are cancelled
   // so that they do not switch off the new game.
   Db.Tx(delegate{Shift();CheckConsoleCommand(place);if(minutes<1 || minutes>10080 || guests<1)throw new Exception("Неверное время или число гостей.");var p=Db.One("SELECT * FROM places WHERE id="+place+" AND active=1");if(p.S("state")!="ready")throw new Exception("Место недоступно.");if(Db.Num("SELECT count(*) FROM sessions WHERE place_id="+place+" AND status='open'")>0)throw new Exception("Место занято.");var t=Db.One("SELECT * FROM tariffs WHERE id="+tariff+" AND active=1");long end=Now+minutes*60L;Row b=null;if(booking>0){b=Db.One("SELECT * FROM bookings WHERE id="+booking+" AND status='booked'");if(b.N("place_id")!=place)throw new Exception("Бронь другого места.");}Conflict(place,Now,end,booking);long amount=Price(t.N("price"),minutes,t.N("minutes"));id=Db.Insert("INSERT INTO sessions(place_id,tariff_id,user_id,started,ends,minutes,price,base_minutes,amount,guest,guests) VALUES("+place+","+tariff+","+User.N("id")+","+Now+","+end+","+minutes+","+t.N("price")+","+t.N("minutes")+","+amount+","+Q(guest)+","+guests+")");if(booking>0){Db.Run("UPDATE bookings SET status='arrived' WHERE id="+booking);Db.Run("UPDATE sessions SET booking_id="+booking+" WHERE id="+id);}Db.Run("UPDATE console_jobs SET status='cancelled' WHERE place_id="+place+" AND status='pending'");Audit("Начало сессии",p.S("name")+" / "+minutes+" мин");});return id;}
  /// <summary>
  /// Prorates a tariff price to a number of minutes, rounding half away from zero. Example: 100000
  /// per 60 minutes for 90 minutes gives 150000, and 100 per 60 minutes for 1 minute gives 1.67,
  /// which rounds to 2.
  /// </summary>
  public static long Price(long price,long minutes,long baseMinutes){return(long)Decimal.Round((decimal)price*minutes/baseMinutes,0,MidpointRounding.AwayFromZero);}
  /// <summary>
  /// Returns an open session by id. Closed sessions are never returned here.
  /// </summary>
  public Row Session(long id){return Db.One("SELECT * FROM sessions WHERE id="+id+" AND status='open'");}
  /// <summary>
  /// Seconds of play left. A paused session uses its frozen remaining value. Otherwise it is ends
  /// minus ended_at (or now), floored at 0, so open-type sessions with ends=0 give 0.
  /// </summary>
  public static long Remaining(Row s){return s.N("paused")==1?s.N("remaining"):Math.Max(0,s.N("ends")-(s.N("ended_at")>0?s.N("ended_at"):Now));}
  /// <summary>
  /// Adds minutes to a prepaid session, from 1 to 10080, and charges for the new total.
  /// </summary>
  public void Extend(long id,int minutes){Auth();if(minutes<1||minutes>10080)throw new Exception("Недопустимое продление.");if(Sync!=null){Sync.SessionAction(id,"extend",new{minutes=minutes,force=false});return;}
   // An expired session extends from now and a running one from its end. A paused one gets an end
   // computed from its remaining time plus the extra minutes. Example: 60 paid minutes, 10 left,
   // +30 gives an end 30 minutes past the old end, 90 minutes in total, and amount = Price(price,
   // 90, base).
   Db.Tx(delegate{Shift();var s=Session(id);RequireRunning(s);if(s.S("session_type")=="open")throw new Exception("Открытой сессии продление не требуется.");long newEnd=Math.Max(Now,s.N("ends"))+minutes*60L;long newRem=Remaining(s)+minutes*60L;if(s.N("paused")==1)newEnd=Now+newRem;Conflict(s.N("place_id"),Now,newEnd,0);long total=s.N("minutes")+minutes;Db.Run("UPDATE sessions SET ends="+newEnd+",remaining="+newRem+",minutes="+total+",amount="+Price(s.N("price"),total,s.N("base_minutes"))+" WHERE id="+id);Audit("Продление","Сессия #"+id+" +"+minutes+" мин");});}
  /// <summary>
  /// Toggles pause on a running session, and only a manager may do it.
  /// </summary>
  public void Pause(long id){Manage();if(Sync!=null){Sync.SessionAction(id,"pause",new{});return;}
   // The row read here decides the direction. The same row's paused flag also picks the audit text
   // below.
   Db.Tx(delegate{var s=Session(id);RequireRunning(s);long now=Now;
   // Pausing freezes Remaining into remaining and opens a session_pauses row. Resuming sets a new
   // end of now + remaining (0 for open sessions), after checking bookings for that span. It adds
   // the pause length to paused_seconds and closes the open pause row.
   if(s.N("paused")==0){Db.Run("UPDATE sessions SET paused=1,pause_started_at="+now+",remaining="+Remaining(s)+" WHERE id="+id);Db.Run("INSERT INTO session_pauses(session_id,started_at,user_id) VALUES("+id+","+now+","+User.N("id")+")");}
   else{long ends=s.S("session_type")=="open"?0:now+s.N("remaining");if(ends>0)Conflict(s.N("place_id"),now,ends,0);Db.Run("UPDATE sessions SET paused=0,paused_seconds=paused_seconds+"+Math.Max(0,now-s.N("pause_started_at"))+",pause_started_at=0,ends="+ends+" WHERE id="+id);Db.Run("UPDATE session_pauses SET ended_at="+now+" WHERE session_id="+id+" AND ended_at IS NULL");}Audit(s.N("paused")==0?"Пауза":"Продолжение","Сессия #"+id);});}
  /// <summary>
  /// Moves a running session to another place, and only a manager may do it. For Sync the place id
  /// is translated to its cloud id.
  /// </summary>
  public void Transfer(long id,long place){Manage();if(Sync!=null){Sync.SessionAction(id,"transfer",new{place_id=Sync.CloudId("places",place)});return;}
   // The target place must be active, ready, without an open session and without a pending console
   // send. The booking check spans at least one second, so open sessions with no remaining time
   // still check the current moment.
   Db.Tx(delegate{var s=Session(id);RequireRunning(s);CheckConsoleCommand(place);if(Db.Num("SELECT count(*) FROM places WHERE id="+place+" AND active=1 AND state='ready'")!=1 || Db.Num("SELECT count(*) FROM sessions WHERE place_id="+place+" AND status='open'")>0)throw new Exception("Место недоступно.");Conflict(place,Now,Now+Math.Max(1,Remaining(s)),0);Db.Run("UPDATE sessions SET place_id="+place+" WHERE id="+id);Audit("Пересадка","Сессия #"+id+" → место #"+place);});}
  /// <summary>
  /// Adds a product to a session's bill.
  /// </summary>
  public void AddLine(long session,long product,int qty){Auth();
   // Cloud path: the product must already have a cloud id. If Sync does not return item details, a
   // local line is written as a copy, without a stock move and without a sale link.
   if(Sync!=null){var cloud=Sync.CloudId("products",product);if(string.IsNullOrEmpty(cloud))throw new Exception("Товар ещё не синхронизирован.");Sync.SessionAction(session,"item",new{product_id=cloud,qty=qty});if(!Sync.HasItemDetails){var p=Db.One("SELECT * FROM products WHERE id="+product);Db.Run("INSERT INTO lines(session_id,product_id,name,qty,price,cost,tracked) VALUES("+session+","+product+","+Q(p.S("name"))+","+qty+","+p.N("price")+","+p.N("cost")+","+p.N("tracked")+")");}return;}
   // Local path: needs the caller's own open shift and a session that has not finished.
   Db.Tx(delegate{Shift();RequireRunning(Session(session));Line(session,product,qty,0);Audit("Добавлено к счёту","Сессия #"+session+" / товар #"+product+" ×"+qty);});}
  /// <summary>
  /// The quantity must be 1–100000. Tracked stock is decremented first and may not go below zero.
  /// Name, price and cost are copied into the line, so later product edits leave the bill
  /// unchanged. A session or sale of 0 is stored as NULL.
  /// </summary>
  void Line(long session,long product,int qty,long sale){if(qty<1 || qty>100000)throw new Exception("Проверьте количество.");var p=Db.One("SELECT * FROM products WHERE id="+product+" AND active=1");if(p.N("tracked")==1){if(p.N("stock")<qty)throw new Exception("Недостаточно товара на складе.");Move(product,-qty,"Продажа / заказ");}Db.Run("INSERT INTO lines(session_id,product_id,name,qty,price,cost,tracked,sale_id) VALUES("+(session==0?"NULL":session.ToString())+","+product+","+Q(p.S("name"))+","+qty+","+p.N("price")+","+p.N("cost")+","+p.N("tracked")+","+(sale==0?"NULL":sale.ToString())+")");}
  /// <summary>
  /// Removes an unbilled line with a reason. The session must still be open and not already paid.
  /// </summary>
  public void RemoveLine(long id,string reason){Auth();Required(reason);var line=Db.One("SELECT * FROM lines WHERE id="+id+" AND sale_id IS NULL");var session=Session(line.N("session_id"));if(session.S("payment_status")=="paid")throw new Exception("Оплаченный чек изменять нельзя.");
   if(Sync!=null){Sync.RemoveItem(line.N("session_id"),id,reason);return;}
   // The line is read again inside the transaction, and tracked quantities go back to stock before
   // the delete.
   Db.Tx(delegate{var l=Db.One("SELECT * FROM lines WHERE id="+id+" AND sale_id IS NULL");Session(l.N("session_id"));if(l.N("tracked")==1)Move(l.N("product_id"),l.N("qty"),"Отмена позиции: "+reason);Db.Run("DELETE FROM lines WHERE id="+id);Audit("Отмена позиции",l.S("name")+" × "+l.N("qty")+" / "+reason);});}
  /// <summary>
  /// Item total of a session. Cloud sessions use the stored items_amount. Local ones sum qty *
  /// price over all their lines, 0 when there are none.
  /// </summary>
  public long Goods(long session){var rows=Db.Query("SELECT cloud_id,items_amount FROM sessions WHERE id="+session);if(rows.Count>0 && !string.IsNullOrEmpty(rows[0].S("cloud_id")))return rows[0].N("items_amount");return Db.Num("SELECT coalesce(sum(qty*price),0) FROM lines WHERE session_id="+session);}
  /// <summary>
  /// Takes payment either for a whole session (session &gt; 0) or for a single counter sale of one
  /// product (session == 0). It returns the new sale id.
  /// </summary>
  public long Checkout(long session,long product,int qty,long discount,string reason,long method1,long paid1,long method2,long paid2,bool cleaning=false){
   // Counter sales run the NewOperation hook. Cloud sessions are settled by CloudCheckout.
   Auth();if(session==0)NewOperation();if(Sync!=null && session>0)return CloudCheckout(session,discount,reason,method1,paid1,method2,paid2,cleaning);
   long saleId=0;
   // A session's gaming charge comes from PlayAmount at this moment, which is the stored amount
   // for prepaid sessions. A counter sale prices qty units of an active product.
   Db.Tx(delegate{var s=Shift();long gaming=0,goods=0,cost=0;if(session>0){var sess=Session(session);gaming=PlayAmount(sess,Now);goods=Goods(session);cost=Db.Num("SELECT coalesce(sum(qty*cost),0) FROM lines WHERE session_id="+session);}else{if(qty<1||qty>100000)throw new Exception("Проверьте количество.");var p=Db.One("SELECT * FROM products WHERE id="+product+" AND active=1");goods=p.N("price")*qty;cost=p.N("cost")*qty;}
   // The discount must lie between 0 and gaming + goods, and one above 0 needs a manager and a
   // reason. The payments plus any booking credit must equal the total. Example: 30000 + 5000 −
   // 2000 gives 33000, so with a 10000 deposit the payments must add up to 23000.
   if(discount<0||discount>gaming+goods)throw new Exception("Неверная скидка.");if(discount>0){Manage();Required(reason);}long total=gaming+goods-discount;if(paid1<0||paid2<0||paid1+paid2+(session>0?BookingCredit(session):0)!=total)throw new Exception("Сумма оплат должна совпадать с итогом: "+(decimal)total/100m);if(paid1>0)Method(method1);if(paid2>0)Method(method2);
   // The sale row stores the gaming, goods, cost and discount breakdown that ReceiptText and the
   // reports read.
   saleId=Db.Insert("INSERT INTO sales(session_id,shift_id,user_id,created,gaming,goods,cost,discount,total,reason) VALUES("+(session==0?"NULL":session.ToString())+","+s.N("id")+","+User.N("id")+","+Now+","+gaming+","+goods+","+cost+","+discount+","+total+","+Q(reason)+")");
   // Every line of the session is attached to the sale. The session is closed as paid with a
   // frozen breakdown, an existing ended_at is kept, and a standby job for the "payment" trigger
   // may be scheduled.
   if(session>0){Db.Run("UPDATE lines SET sale_id="+saleId+" WHERE session_id="+session);Db.Run("UPDATE sessions SET status='closed',closed="+Now+",ended_at=CASE WHEN ended_at=0 THEN "+Now+" ELSE ended_at END,amount="+gaming+",play_amount="+gaming+",items_amount="+goods+",discount_amount="+discount+",total_amount="+total+",payment_status='paid',updated_at="+Now+" WHERE id="+session);ScheduleSleep(session,"payment");}
   else Line(0,product,qty,saleId);
   // Writes one payment row for each non-zero amount.
   if(paid1>0)Pay(saleId,method1,paid1);if(paid2>0)Pay(saleId,method2,paid2);Audit("Оплата","Чек #"+saleId+" / "+total);});return saleId;}
  /// <summary>
  /// Writes one payment row. The sum check lives with the callers.
  /// </summary>
  void Pay(long sale,long method,long amount){Db.Run("INSERT INTO payments(sale_id,method_id,amount) VALUES("+sale+","+method+","+amount+")");}
  /// <summary>
  /// Fully refunds a paid sale under the caller's own open shift. Tracked lines go back to stock,
  /// and the sale is marked refunded in that shift, which Expected subtracts. Deposits of the
  /// booking linked to the sale's session are also marked refunded.
  /// </summary>
  public void Refund(long sale,string reason){Manage();Required(reason);Db.Tx(delegate{var s=Shift();var row=Db.One("SELECT * FROM sales WHERE id="+sale+" AND status='paid'");foreach(var l in Db.Query("SELECT * FROM lines WHERE sale_id="+sale+" AND tracked=1"))Move(l.N("product_id"),l.N("qty"),"Возврат чека #"+sale);Db.Run("UPDATE sales SET status='refunded',refunded="+Now+",refund_shift="+s.N("id")+" WHERE id="+sale);Db.Run("UPDATE booking_deposits SET refunded="+Now+",refund_shift="+s.N("id")+" WHERE refunded=0 AND booking_id IN (SELECT booking_id FROM sessions WHERE id="+row.N("session_id")+")");Audit("Полный возврат","Чек #"+sale+" / "+reason);});}
  /// <summary>
  /// Books a place without a deposit. Through Sync it is sent with one guest and no deposit.
  /// </summary>
  public void Book(long place,long start,long end,string guest,string phone,string note){Auth();if(Sync!=null){Sync.Book(place,start,end,Required(guest),phone,note,1,0,0);return;}
   // The time rules and the place and overlap checks match those in BookWithDeposit.
   if(start<Now-60 || end<=start)throw new Exception("Укажите будущее время и окончание позже начала.");Db.Tx(delegate{if(Db.Num("SELECT count(*) FROM places WHERE id="+place+" AND active=1 AND state='ready'")!=1)throw new Exception("Место недоступно.");Conflict(place,start,end,0);
   // An open session blocks the booking the same way as in BookWithDeposit.
   if(Db.Num("SELECT count(*) FROM sessions WHERE place_id="+place+" AND status='open' AND (session_type='open' OR paused=1 OR ends>"+start+")")>0)throw new Exception("Время пересекается с текущей сессией.");Db.Run("INSERT INTO bookings(place_id,starts,ends,guest,phone,note) VALUES("+place+","+start+","+end+","+Q(Required(guest))+","+Q(phone)+","+Q(note)+")");Audit("Бронь",guest+" / место #"+place);});}
  /// <summary>
  /// Cancels a booked reservation with a reason. Any unrefunded deposit must first be returned
  /// through RefundBookingDeposit.
  /// </summary>
  public void CancelBooking(long id,string reason){Auth();Required(reason);Db.Tx(delegate{var b=Db.One("SELECT id FROM bookings WHERE id="+id+" AND status='booked'");if(Db.Num("SELECT count(*) FROM booking_deposits WHERE booking_id="+id+" AND refunded=0")>0)throw new Exception("Сначала верните предоплату через администратора.");Db.Run("UPDATE bookings SET status='cancelled' WHERE id="+id);Audit("Отмена брони","#"+id+" / "+reason);});}
  /// <summary>
  /// Per-place console settings are stored as "console_{place}_{key}". Example: place 3 and key
  /// "host" give "console_3_host".
  /// </summary>
  public string ConsoleSetting(long place,string key,string fallback){return Setting("console_"+place+"_"+key,fallback);}
  /// <summary>
  /// Saves a place's console network link and standby rules, and only the owner may do it.
  /// </summary>
  public void SaveConsoleNetwork(long place,string host,string transport,string profile,string python,bool enabled,string when,int delay){
   // The host is replaced by whatever ConsoleNetwork.Address returns for it, and transport must be
   // "lan" or "wifi".
   Owner();profile=profile??"";host=ConsoleNetwork.Address(host);if(transport!="lan" && transport!="wifi")throw new Exception("Выберите LAN или Wi-Fi.");
   // The profile is limited to 100 characters and may not contain quotes, backslashes or line
   // breaks.
   if(profile.Length>100 || profile.IndexOf('"')>=0 || profile.IndexOf('\\')>=0 || profile.IndexOf('\n')>=0 || profile.IndexOf('\r')>=0)throw new Exception("Проверьте профиль PSN.");
   // The interpreter path must point to an existing file named python.exe, ignoring case.
   if(!System.IO.File.Exists(python) || System.IO.Path.GetFileName(python).ToLowerInvariant()!="python.exe")throw new Exception("Сначала установите локальный модуль управления PS.");
   Db.One("SELECT * FROM places WHERE id="+place+" AND active=1");if(Db.Num("SELECT count(*) FROM places WHERE id<>"+place+" AND sleep_endpoint="+Q("psremote://"+host))>0)throw new Exception("Эта PS уже привязана к другому месту.");
   // The standby trigger is "payment", "finish" or "manual", and the delay is 0–86400 seconds.
   if(when!="payment" && when!="finish" && when!="manual")throw new Exception("Неверный режим покоя.");if(delay<0||delay>86400)throw new Exception("Задержка: 0–86400 секунд.");
   // The four connection values are stored under the per-place keys that ConsoleSetting reads.
   Db.Tx(delegate{var values=new Dictionary<string,string>();values.Add("host",host);values.Add("transport",transport);values.Add("profile",profile);values.Add("python",python);foreach(var kv in values)Db.Run("INSERT OR REPLACE INTO settings(key,value) VALUES("+Q("console_"+place+"_"+kv.Key)+","+Q(kv.Value)+")");
   // The place row receives the same psremote endpoint, so the standby jobs use this connection.
   Db.Run("UPDATE places SET sleep_enabled="+(enabled?1:0)+",sleep_when="+Q(when)+",sleep_delay="+delay+",sleep_endpoint="+Q("psremote://"+host)+" WHERE id="+place);Audit("Настройки управления PS","Место #"+place+" / "+transport);});
  }
  /// <summary>
  /// Runs a console command right away and returns its output. It is limited to owner, admin and
  /// cashier roles and to the status, wake and standby commands.
  /// </summary>
  public string RunConsoleNetwork(long place,string command){
   Auth();if(User.S("role")!="owner" && User.S("role")!="admin" && User.S("role")!="cashier")throw new Exception("Управление доступно сотрудникам клуба.");
   if(command!="status" && command!="wake" && command!="standby")throw new Exception("Неизвестная команда PS.");
   Db.One("SELECT * FROM places WHERE id="+place+" AND active=1");
   // Standby is refused while a session on the place is open and not yet finished.
   if(command=="standby" && Db.Num("SELECT count(*) FROM sessions WHERE place_id="+place+" AND status='open' AND ended_at=0")>0)throw new Exception("На PS идёт игра. Завершите сессию перед режимом покоя.");
   CheckConsoleCommand(place);
   // A manual wake cancels pending standby jobs so that they do not switch the console off again.
   if(command=="wake")Db.Run("UPDATE console_jobs SET status='cancelled',error='Ручное включение PS' WHERE place_id="+place+" AND status='pending'");
   try{
    // Uses the place's stored interpreter, host and profile, and the default interpreter when none
    // is stored.
    string output=ConsoleNetwork.Run(ConsoleSetting(place,"python",ConsoleNetwork.DefaultPython),ConsoleSetting(place,"host",""),ConsoleSetting(place,"profile",""),command);
    // The output is both audited and returned. On any failure the catch below audits the error and
    // rethrows it unchanged.
    Audit("PS: "+command,"Место #"+place+" / "+output);return output;
   }catch{Audit("Ошибка PS: "+command,"Место #"+place+" / проверьте сеть и сопряжение");throw;}
  }
  /// <summary>
  /// Sends one standby command to an endpoint and reports whether it was confirmed. Its signature
  /// matches the send delegate that ProcessSleepJobs takes, where key is "sleep-" plus the job id.
  /// </summary>
  public bool SendConsoleSleep(string endpoint,string key){
   if(endpoint.StartsWith("psremote://",StringComparison.OrdinalIgnoreCase)){
    // For psremote endpoints the owning place is found by its endpoint and must be unique. Its
    // stored settings drive the command, and true is returned unless Run throws.
    var rows=Db.Query("SELECT id FROM places WHERE sleep_endpoint="+Q(endpoint));if(rows.Count!=1)throw new Exception("Адрес PS должен быть уникальным в клубе.");long place=rows[0].N("id");
    ConsoleNetwork.Run(ConsoleSetting(place,"python",ConsoleNetwork.DefaultPython),ConsoleSetting(place,"host",""),ConsoleSetting(place,"profile",""),"standby");return true;
   }
   // Any other endpoint gets a JSON standby POST with a 10-second timeout. The Idempotency-Key
   // header carries the job key, so a retried job sends the same key. Only a success status counts
   // as confirmed.
   using(var http=new HttpClient()){http.Timeout=TimeSpan.FromSeconds(10);using(var request=new HttpRequestMessage(HttpMethod.Post,endpoint)){request.Headers.Add("Idempotency-Key",key);request.Content=new StringContent("{\"command\":\"standby\"}",Encoding.UTF8,"application/json");return http.SendAsync(request).GetAwaiter().GetResult().IsSuccessStatusCode;}}
  }
  /// <summary>
  /// Moves a place from cleaning back to ready once no open session remains on it.
  /// </summary>
  public void CompleteCleaning(long place){Auth();if(Sync!=null){Sync.CompleteCleaning(place);return;}Db.Tx(delegate{var p=Db.One("SELECT * FROM places WHERE id="+place+" AND active=1");if(p.S("state")!="cleaning")throw new Exception("Место не находится на уборке.");if(Db.Num("SELECT count(*) FROM sessions WHERE place_id="+place+" AND status='open'")>0)throw new Exception("На месте есть незавершённая сессия.");Db.Run("UPDATE places SET state='ready' WHERE id="+place);Audit("Уборка завершена",p.S("name")+": готово к игре");});}
  /// <summary>
  /// Formats hundredths as a ru-RU amount with two decimals plus the currency setting. Example:
  /// 150050 becomes "1 500,50" followed by the symbol.
  /// </summary>
  string ReceiptMoney(long cents){return((decimal)cents/100m).ToString("N2",CultureInfo.GetCultureInfo("ru-RU"))+" "+Setting("currency","₸");}
  /// <summary>
  /// Builds the plain-text receipt of a sale, marked as non-fiscal.
  /// </summary>
  public string ReceiptText(long id){
   // The printed number is receipt_number when it is positive, otherwise the sale id.
   Auth();var s=Db.One("SELECT * FROM sales WHERE id="+id);var b=new StringBuilder();b.AppendLine(Setting("club","PS Club"));b.AppendLine("Чек учёта #"+(s.N("receipt_number")>0?s.N("receipt_number"):id)+" · "+UI.Time(s.N("created")));b.AppendLine("Не является фискальным чеком");b.AppendLine();
   // Session sales add the place, the package or open-time kind, the start, the end (ended_at, or
   // closed when that is 0) and the gaming charge.
   if(s.N("session_id")>0){var session=Db.One("SELECT s.*,p.name AS place_name,t.name AS tariff_name FROM sessions s JOIN places p ON p.id=s.place_id JOIN tariffs t ON t.id=s.tariff_id WHERE s.id="+s.N("session_id"));b.AppendLine("Место: "+session.S("place_name"));b.AppendLine(session.S("session_type")=="open"?"Открытое время":"Готовый пакет: "+session.S("tariff_name"));b.AppendLine("Начало: "+UI.Time(session.N("started")));b.AppendLine("Окончание: "+UI.Time(session.N("ended_at")>0?session.N("ended_at"):session.N("closed")));b.AppendLine("Игровое время: "+ReceiptMoney(s.N("gaming")));}
   // Quantities are parsed as decimals because a line may hold fractional amounts. A stored
   // line_total wins, otherwise qty * price is rounded half away from zero. Example: 1.5 at 999
   // gives 1499.
   decimal qty;long lineTotal;foreach(var l in Db.Query("SELECT * FROM lines WHERE sale_id="+id)){decimal.TryParse(l.S("qty"),NumberStyles.Any,CultureInfo.InvariantCulture,out qty);lineTotal=l.S("line_total")==""?(long)Decimal.Round(qty*l.N("price"),0,MidpointRounding.AwayFromZero):l.N("line_total");b.AppendLine(l.S("name")+" × "+qty.ToString("0.##",CultureInfo.GetCultureInfo("ru-RU"))+" · "+ReceiptMoney(l.N("price"))+" = "+ReceiptMoney(lineTotal));}
   // Any status other than "paid" prints as returned. Each payment gets its own line, and a
   // booking credit is shown only when it is positive.
   b.AppendLine("Товары и услуги: "+ReceiptMoney(s.N("goods")));b.AppendLine("Скидка: "+ReceiptMoney(s.N("discount")));b.AppendLine("ИТОГО: "+ReceiptMoney(s.N("total")));b.AppendLine("Статус: "+(s.S("status")=="paid"?"Оплачен":"Возвращён"));foreach(var p in Db.Query("SELECT p.amount,m.name FROM payments p JOIN methods m ON m.id=p.method_id WHERE sale_id="+id))b.AppendLine(p.S("name")+": "+ReceiptMoney(p.N("amount")));if(s.N("booking_credit")>0)b.AppendLine("Учтённая предоплата брони: "+ReceiptMoney(s.N("booking_credit")));return b.ToString();
  }
  /// <summary>
  /// Billable seconds: the end (ended_at, or now) minus started minus all pause time, including a
  /// pause still running, floored at 0. Example: started at 1000, now at 4600 and 600 paused
  /// seconds give 3000.
  /// </summary>
  public static long Elapsed(Row s,long now){long end=s.N("ended_at")>0?s.N("ended_at"):now;long paused=s.N("paused_seconds");if(s.N("paused")==1 && s.N("pause_started_at")>0)paused+=Math.Max(0,end-s.N("pause_started_at"));return Math.Max(0,end-s.N("started")-paused);}
  /// <summary>
  /// Gaming charge of a session at a given moment.
  /// </summary>
  public static long PlayAmount(Row s,long now){
   // A finished cloud session keeps the charge the cloud computed.
   if(!string.IsNullOrEmpty(s.S("cloud_id")) && s.N("ended_at")>0)return s.N("play_amount");
   // Prepaid sessions return their stored amount. Open sessions bill elapsed time, with pauses
   // added back when bill_pauses is 1. Under 60 seconds is free. The rest is rounded up to the
   // rounding step, prorated to whole currency units and raised to minimum_charge. Example: 60000
   // per 60 minutes with 15-minute rounding and 70 minutes played rounds to 75 minutes and gives
   // 75000.
   if(s.S("session_type")!="open")return s.N("amount");long elapsed=Elapsed(s,now);if(s.N("bill_pauses")==1){elapsed+=s.N("paused_seconds");if(s.N("paused")==1)elapsed+=Math.Max(0,(s.N("ended_at")>0?s.N("ended_at"):now)-s.N("pause_started_at"));}long step=Math.Max(1,s.N("rounding_minutes"))*60;long rounded=elapsed<60?0:((elapsed+step-1)/step)*step;return Math.Max(s.N("minimum_charge"),100L*(long)Decimal.Round((decimal)s.N("price")*rounded/(Math.Max(1,s.N("base_minutes"))*60m*100m),0,MidpointRounding.AwayFromZero));
  }
  /// <summary>
  /// The checks run in priority order: inactive or broken gives maintenance, an open session gives
  /// occupied, a booking running now gives reserved, and a booking starting within 20 minutes gives
  /// reservation_soon. Anything else is free.
  /// </summary>
  public string GetGamingPlaceStatus(Row place,long now){if(place.N("active")!=1 || place.S("state")=="broken")return"maintenance";if(Db.Num("SELECT count(*) FROM sessions WHERE status='open' AND place_id="+place.N("id"))>0)return"occupied";if(Db.Num("SELECT count(*) FROM bookings WHERE status='booked' AND place_id="+place.N("id")+" AND starts<="+now+" AND ends>"+now)>0)return"reserved";if(Db.Num("SELECT count(*) FROM bookings WHERE status='booked' AND place_id="+place.N("id")+" AND starts>"+now+" AND starts<="+(now+20*60))>0)return"reservation_soon";return"free";}
  /// <summary>
  /// Maps status codes to display labels. Every unknown code, maintenance included, gets the
  /// out-of-service label.
  /// </summary>
  public static string StatusLabel(string status){switch(status){case "free":return"СВОБОДНО";case "occupied":return"ЗАНЯТО";case "reserved":return"ЗАБРОНИРОВАНО";case "reservation_soon":return"СКОРО БРОНЬ";case "cleaning":return"УБОРКА";}return"НЕ РАБОТАЕТ";}
  /// <summary>
  /// Colour per status, with a grey fallback for every other code, cleaning and maintenance
  /// included.
  /// </summary>
  public static string StatusColor(string status){switch(status){case "free":return"#51C78B";case "occupied":return"#F16C78";case "reserved":return"#ACB5C4";case "reservation_soon":return"#F4A64B";}return"#626D80";}
  /// <summary>
  /// Sets a tariff's rounding step (1–1440 minutes), minimum charge and pause billing.
  /// </summary>
  public void SaveBilling(long tariff,int rounding,long minimum,bool billPauses){
   // Through Sync only the owner may do it, and the tariff's current name, price and minutes are
   // sent again with the new rules. Locally only the three rule columns change.
   Manage();if(rounding<1||rounding>1440||minimum<0)throw new Exception("Проверьте округление и минимум.");if(Sync!=null){Owner();var t=Db.One("SELECT * FROM tariffs WHERE id="+tariff);Sync.SaveTariff(tariff,t.S("name"),t.N("price"),(int)t.N("minutes"),rounding,minimum,billPauses);return;}Db.Tx(delegate{Db.Run("UPDATE tariffs SET rounding_minutes="+rounding+",minimum_charge="+minimum+",bill_pauses="+(billPauses?1:0)+" WHERE id="+tariff);Audit("Правила тарифа","Тариф #"+tariff);});
  }
  /// <summary>
  /// Starts a package whose length comes from the tariff. A booking on the same place supplies the
  /// guest name and count, at least 1, and Start does the remaining checks.
  /// </summary>
  public long StartPackage(long place,long tariff,long booking){
   Auth();var t=Db.One("SELECT * FROM tariffs WHERE id="+tariff+" AND active=1");if(t.N("minutes")<1||t.N("minutes")>10080||t.N("price")<100)throw new Exception("Проверьте минуты и цену пакета.");
   string guest="";int guests=1;if(booking>0){var b=Db.One("SELECT * FROM bookings WHERE id="+booking+" AND status='booked' AND place_id="+place);guest=b.S("guest");guests=(int)Math.Max(1,b.N("guests"));}return Start(place,tariff,(int)t.N("minutes"),guest,guests,booking);
  }
  /// <summary>
  /// Starts an open-time session billed later by PlayAmount. Sync gets a nominal 60 minutes.
  /// </summary>
  public long StartOpen(long place,long tariff,string guest,int guests,string comment,long booking){
   Auth();NewOperation();CheckConsoleCommand(place);if(Sync!=null)return Sync.Start(place,tariff,"open",60,guest,guests,comment,booking);
   // A linked booking must be in progress right now. The one-second booking check catches another
   // booking starting this instant. The session starts with no end and amount 0 and copies the
   // tariff's price and billing rules. Later tariff edits leave it unchanged until
   // ChangeSessionTariff.
   long id=0;Db.Tx(delegate{Shift();CheckConsoleCommand(place);if(guests<1||guests>1000)throw new Exception("Проверьте число гостей.");var p=Db.One("SELECT * FROM places WHERE id="+place+" AND active=1");if(p.S("state")!="ready"||Db.Num("SELECT count(*) FROM sessions WHERE place_id="+place+" AND status='open'")>0)throw new Exception("Место недоступно.");Row b=null;if(booking>0){b=Db.One("SELECT * FROM bookings WHERE id="+booking+" AND status='booked' AND place_id="+place);if(b.N("starts")>Now||b.N("ends")<=Now)throw new Exception("Бронь ещё не началась или уже закончилась.");}Conflict(place,Now,Now+1,booking);var t=Db.One("SELECT * FROM tariffs WHERE id="+tariff+" AND active=1");id=Db.Insert("INSERT INTO sessions(place_id,tariff_id,user_id,started,ends,minutes,price,base_minutes,amount,guest,guests,session_type,rounding_minutes,minimum_charge,bill_pauses,comment) VALUES("+place+","+tariff+","+User.N("id")+","+Now+",0,0,"+t.N("price")+","+t.N("minutes")+",0,"+Q(guest)+","+guests+",'open',"+t.N("rounding_minutes")+","+t.N("minimum_charge")+","+t.N("bill_pauses")+","+Q(comment)+")");if(booking>0){Db.Run("UPDATE bookings SET status='arrived' WHERE id="+booking);Db.Run("UPDATE sessions SET booking_id="+booking+" WHERE id="+id);}Db.Run("UPDATE console_jobs SET status='cancelled',error='Новая сессия' WHERE place_id="+place+" AND status='pending'");Audit("Начало открытой сессии",p.S("name")+" / #"+id);});return id;
  }
  /// <summary>
  /// Ends play and leaves the session open until it is paid. It returns the refreshed row.
  /// </summary>
  public Row Finish(long id){Auth();if(Sync!=null){Sync.SessionAction(id,"finish",new{});ScheduleSleep(id,"finish");return Session(id);}
   // A session already ended is left as is. Otherwise the play charge and item total are frozen at
   // this moment, payment_status becomes pending, and a standby job for the "finish" trigger may
   // be scheduled.
   Db.Tx(delegate{Shift();var s=Session(id);if(s.N("ended_at")>0)return;long now=Now;long play=PlayAmount(s,now);Db.Run("UPDATE sessions SET ended_at="+now+",amount="+play+",play_amount="+play+",items_amount="+Goods(id)+",payment_status='pending',updated_at="+now+" WHERE id="+id);Audit("Сессия завершена, ожидает оплаты","#"+id+" / "+Elapsed(s,now)+" сек / "+play);ScheduleSleep(id,"finish");});return Session(id);
  }
  /// <summary>
  /// Blocks changes to sessions that are finished and waiting for payment.
  /// </summary>
  private void RequireRunning(Row s){if(s.N("ended_at")>0)throw new Exception("Сессия завершена и ожидает оплаты.");}
  /// <summary>
  /// A console job still marked "sending" on the place blocks starts and transfers until its result
  /// is recorded.
  /// </summary>
  private void CheckConsoleCommand(long place){if(Db.Num("SELECT count(*) FROM console_jobs WHERE place_id="+place+" AND status='sending'")>0)throw new Exception("Дождитесь результата команды PS, затем запустите игру.");}
  /// <summary>
  /// Switches a running session to another tariff, and only a manager may do it. The new price
  /// applies to the whole session, not only to the time after the switch.
  /// </summary>
  public void ChangeSessionTariff(long id,long tariff){Manage();if(Sync!=null){Sync.SessionAction(id,"tariff",new{tariff_id=Sync.CloudId("tariffs",tariff)});return;}
   // The prepaid amount is recomputed for the session's minutes at the new price. Open sessions
   // pick up the new rules through PlayAmount.
   Db.Tx(delegate{var s=Session(id);RequireRunning(s);var t=Db.One("SELECT * FROM tariffs WHERE id="+tariff+" AND active=1");Db.Run("UPDATE sessions SET tariff_id="+tariff+",price="+t.N("price")+",base_minutes="+t.N("minutes")+",rounding_minutes="+t.N("rounding_minutes")+",minimum_charge="+t.N("minimum_charge")+",bill_pauses="+t.N("bill_pauses")+",amount="+Price(t.N("price"),s.N("minutes"),t.N("minutes"))+" WHERE id="+id);Audit("Перерасчёт всей сессии по новому тарифу","Сессия #"+id+" / старый тариф #"+s.N("tariff_id")+" / новый #"+tariff);});
  }
  /// <summary>
  /// Queues an immediate standby for the place's last finished session. It needs console control
  /// turned on and no running game. An existing job of that session in failed, cancelled or done is
  /// reset to pending, due now.
  /// </summary>
  public void ManualSleep(long place){Auth();Db.Tx(delegate{var p=Db.One("SELECT * FROM places WHERE id="+place);if(p.N("sleep_enabled")!=1)throw new Exception("Сначала подключите управление PS.");if(Db.Num("SELECT count(*) FROM sessions WHERE place_id="+place+" AND status='open' AND ended_at=0")>0)throw new Exception("На PS идёт игра.");var s=Db.One("SELECT * FROM sessions WHERE place_id="+place+" AND ended_at>0 ORDER BY id DESC LIMIT 1");Db.Run("INSERT OR IGNORE INTO console_jobs(session_id,place_id,due,status) VALUES("+s.N("id")+","+place+","+Now+",'pending')");Db.Run("UPDATE console_jobs SET status='pending',due="+Now+",error='' WHERE session_id="+s.N("id")+" AND status IN ('failed','cancelled','done')");Audit("Ручной режим покоя","Место #"+place);});}
  /// <summary>
  /// Endpoint checks apply only when enabling. A psremote endpoint's host after the 11-character
  /// prefix goes through ConsoleNetwork.Address, and other endpoints must be absolute http or https
  /// URIs.
  /// </summary>
  public void SetSleepSettings(long place,bool enabled,string when,int delay,string endpoint){Owner();if(when!="payment" && when!="finish" && when!="manual")throw new Exception("Неверный режим.");if(delay<0||delay>86400)throw new Exception("Задержка: 0–86400 секунд.");if(enabled){if(endpoint.StartsWith("psremote://",StringComparison.OrdinalIgnoreCase)){ConsoleNetwork.Address(endpoint.Substring(11));}else{Uri uri;if(!Uri.TryCreate(endpoint,UriKind.Absolute,out uri) || (uri.Scheme!="http" && uri.Scheme!="https"))throw new Exception("Укажите адрес подключённого адаптера PS.");}}
   // Stores the endpoint as given, not the normalized host.
   Db.Tx(delegate{Db.Run("UPDATE places SET sleep_enabled="+(enabled?1:0)+",sleep_when="+Q(when)+",sleep_delay="+delay+",sleep_endpoint="+Q(endpoint)+" WHERE id="+place);Audit("Настройки управления PS","Место #"+place);});}
  /// <summary>
  /// Queues a standby only when control is enabled and the trigger matches sleep_when, so "manual"
  /// places never get jobs from here. The job is due after the place's delay, and INSERT OR IGNORE
  /// leaves an existing conflicting row untouched.
  /// </summary>
  void ScheduleSleep(long session,string trigger){var s=Db.One("SELECT * FROM sessions WHERE id="+session);var p=Db.One("SELECT * FROM places WHERE id="+s.N("place_id"));if(p.N("sleep_enabled")!=1 || p.S("sleep_when")!=trigger)return;Db.Run("INSERT OR IGNORE INTO console_jobs(session_id,place_id,due,status) VALUES("+session+","+p.N("id")+","+(Now+p.N("sleep_delay"))+",'pending')");Audit("Запланирован режим покоя","Сессия #"+session);}
  /// <summary>
  /// Cancels a standby job only while it is pending or failed. Jobs that are sending or done stay
  /// as they are.
  /// </summary>
  public void CancelSleep(long job){Auth();Db.Tx(delegate{Db.Run("UPDATE console_jobs SET status='cancelled' WHERE id="+job+" AND status IN ('pending','failed')");Audit("Отмена режима покоя","Задание #"+job);});}
  /// <summary>
  /// Puts a failed job back to pending, due now.
  /// </summary>
  public void RetrySleep(long job){Auth();Db.Tx(delegate{Db.Run("UPDATE console_jobs SET status='pending',due="+Now+",error='' WHERE id="+job+" AND status='failed'");Audit("Повтор режима покоя","Задание #"+job);});}
  /// <summary>
  /// For each due pending job, a transaction cancels it if control is off or a game is active on
  /// the place, then claims it from pending to sending. changes() tells whether this caller won the
  /// claim, so a job is sent at most once per claim. The send runs outside the transaction, and any
  /// exception or a false result marks the job failed with the message.
  /// </summary>
  public void ProcessSleepJobs(Func<string,string,bool> send){foreach(var job in Db.Query("SELECT j.*,p.sleep_endpoint FROM console_jobs j JOIN places p ON p.id=j.place_id WHERE j.status='pending' AND j.due<="+Now)){long id=job.N("id");bool allowed=false;Db.Tx(delegate{if(Db.Num("SELECT count(*) FROM places WHERE id="+job.N("place_id")+" AND active=1 AND sleep_enabled=1")!=1){Db.Run("UPDATE console_jobs SET status='cancelled',error='Автоматическое управление отключено' WHERE id="+id+" AND status='pending'");return;}if(Db.Num("SELECT count(*) FROM sessions WHERE place_id="+job.N("place_id")+" AND status='open' AND (id<>"+job.N("session_id")+" OR ended_at=0)")>0){Db.Run("UPDATE console_jobs SET status='cancelled',error='На месте активная игра' WHERE id="+id);return;}Db.Run("UPDATE console_jobs SET status='sending' WHERE id="+id+" AND status='pending'");allowed=Db.Num("SELECT changes()")>0;});if(!allowed)continue;try{if(!send(job.S("sleep_endpoint"),"sleep-"+id))throw new Exception("Адаптер не подтвердил режим покоя.");Db.Run("UPDATE console_jobs SET status='done',error='' WHERE id="+id);Audit("PS: режим покоя","Место #"+job.N("place_id"));}catch(Exception e){Db.Run("UPDATE console_jobs SET status='failed',error="+Q(e.Message)+" WHERE id="+id);Audit("Ошибка управления PS",e.Message);}}}
  /// <summary>
  /// Reports per place how the time between from and to was split among the statuses.
  /// </summary>
  public List<Row> Utilization(long from,long to){
   // The window is clipped to start no earlier than the utilization_since setting and to end no
   // later than now.
   long since=Db.Num("SELECT cast(value AS INTEGER) FROM settings WHERE key='utilization_since'");from=Math.Max(from,since);to=Math.Min(to,Now);var result=new List<Row>();
   // An empty or inverted window gives an empty list.
   if(to<=from)return result;
   // Every place is reported, archived ones included, in id order.
   foreach(var p in Db.Query("SELECT * FROM places ORDER BY id")){
    // Session spans come from session_places. Condition changes are read in time order, so the
    // LastOrDefault call below finds the latest one. Cancelled bookings are left out.
    long id=p.N("id");var sessions=Db.Query("SELECT * FROM session_places WHERE place_id="+id);var conditions=Db.Query("SELECT * FROM place_conditions WHERE place_id="+id+" ORDER BY at,id");var bookings=Db.Query("SELECT * FROM bookings WHERE place_id="+id+" AND status IN ('booked','arrived','completed')");
    // Every start, end and condition change strictly inside the window becomes a boundary, along
    // with from and to themselves, so the status is constant within each segment.
    var points=new SortedSet<long>{from,to};foreach(var s in sessions){if(s.N("started")>from && s.N("started")<to)points.Add(s.N("started"));if(s.N("ended")>from&&s.N("ended")<to)points.Add(s.N("ended"));}foreach(var c in conditions) if(c.N("at")>from && c.N("at")<to)points.Add(c.N("at"));foreach(var b in bookings){if(b.N("starts")>from && b.N("starts")<to)points.Add(b.N("starts"));if(b.N("ends")>from && b.N("ends")<to)points.Add(b.N("ends"));}
    var totals=new Dictionary<string,long>(){{"free",0L},{"occupied",0L},{"reserved",0L},{"cleaning",0L},{"maintenance",0L}};var boundaries=points.ToArray();
    // Each segment takes its status at its start. Broken beats occupied, which beats cleaning,
    // then reserved, then free. With no condition row the place counts as ready, and a session
    // with ended 0 counts as still running. The segment's seconds go to that status.
    for(int i=0;i<boundaries.Length-1;i++){long at=boundaries[i];var condition=conditions.LastOrDefault(r=>r.N("at")<=at);var state=condition==null?"ready":condition.S("state");bool occupied=sessions.Any(r=>r.N("started")<=at && (r.N("ended")==0||r.N("ended")>at));string status;if(state=="broken")status="maintenance";else if(occupied)status="occupied";else if(state=="cleaning")status="cleaning";else if(bookings.Any(b=>b.N("starts")<=at && b.N("ends")>at))status="reserved";else status="free";totals[status]=totals[status]+boundaries[i+1]-at;}
    // Totals are shown in minutes with one decimal. Load is occupied time over the window.
    // Example: 4 occupied hours in a 10-hour window give 40.0. The booking count includes every
    // booking overlapping the window.
    var row=new Row();row["Место"]=p.S("name");foreach(var state in totals)row[StatusLabel(state.Key)+" (мин)"]=(state.Value/60m).ToString("0.0");row["Загрузка %"]=(100m*totals["occupied"]/(to-from)).ToString("0.0");row["Броней"]=bookings.Count(b=>b.N("starts")<to&&b.N("ends")>from).ToString();result.Add(row);
   }
   // One row per place, in the same order as the places query.
   return result;
  }
}}
