/*
 * Keeps the program's cloud access state and checks it before local and cloud operations. The
 * state is saved as a file encrypted for the current Windows user, and checks still work offline
 * by testing for a clock turned back and for an expired offline deadline. There are two modes:
 * device activation, which sends the device token, and account mode, which applies when
 * State.UserId is set and renews a refresh token before each call. Each server answer goes through
 * Lease, and through AccountLease in account mode, and these store the club, deadline and
 * subscription and then save. Refresh, Upload and Download depend on that stored state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;

namespace ZalmeRia
{
    public sealed class CloudAccess : IDisposable
    {
        /// <summary>
        /// Shared client that holds the access and refresh tokens and the club id it expects; the
        /// methods here copy its RefreshToken back into State after each renewal.
        /// </summary>
        public readonly CloudApi Api;
        /// <summary>
        /// Mutable state that nearly every method reads and replaces; after most changes it is
        /// written to disk with Save.
        /// </summary>
        public CloudState State;
        public string Status = "Ожидает проверки";
        public bool AccountMode { get { return !string.IsNullOrEmpty(State.UserId); } }
        public bool AccountAuthenticated { get; private set; }
        /// <summary>
        /// Path of access.bin under the root folder; Save also uses sibling files with the .new and
        /// .old suffixes.
        /// </summary>
        readonly string file;

        public CloudAccess(string root) : this(root, new CloudApi()) { }

        public CloudAccess(string root, CloudApi api)
        {
            Api = api;
            Directory.CreateDirectory(root);
            file = Path.Combine(root, "access.bin");
            // An existing file that cannot be decrypted or parsed stops construction instead of
            // silently starting a new activation, because the DPAPI CurrentUser scope ties the
            // file to one Windows user.
            if (File.Exists(file))
            {
                try
                {
                    byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
                    State = Api.Json.Deserialize<CloudState>(Encoding.UTF8.GetString(clear));
                }
                catch { throw new Exception("Не удалось прочитать активацию этого пользователя Windows. Сохраните access.bin и запросите у владельца новый код."); }
            }
            else
            {
                // A fresh state has no ClubId, so Validate rejects it until Activate or an account
                // lease fills one in.
                State = new CloudState { DeviceId = Guid.NewGuid().ToString(), Token = NewToken(), MaxSeen = DateTime.UtcNow };
                Save();
            }
            Api.ExpectedClubId = State.ClubId;
        }

        /// <summary>
        /// Fills 32 bytes from a cryptographic RNG and returns 64 lowercase hex characters, since
        /// each byte becomes two digits once the dashes are removed.
        /// </summary>
        public static string NewToken()
        {
            byte[] b = new byte[32];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Writes the encrypted state to the .new file first, then swaps it in. The previous file
        /// is kept as .old until the move succeeds. If the move fails, any partial target is
        /// deleted, the backup is moved back, and the error is rethrown, so a failed save leaves
        /// the last good file in place.
        /// </summary>
        public void Save()
        {
            string staged = file + ".new";
            byte[] protect = ProtectedData.Protect(Encoding.UTF8.GetBytes(Api.Json.Serialize(State)), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(staged, protect);
            if (File.Exists(file))
            {
                string backup = file + ".old";
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(file, backup);
                try { File.Move(staged, file); File.Delete(backup); }
                catch
                {
                    if (File.Exists(file)) File.Delete(file);
                    if (File.Exists(backup)) File.Move(backup, file);
                    throw;
                }
            }
            else File.Move(staged, file);
        }

        /// <summary>
        /// Offline check in a fixed order: activation, then revocation, then clock rollback, then
        /// deadline. The rollback test allows 5 minutes of drift. With MaxSeen at 12:00, a clock
        /// reading 11:56 passes and 11:54 throws.
        /// </summary>
        public static void Validate(CloudState s, DateTime now)
        {
            Guid unused;
            if (!Guid.TryParse(s.ClubId, out unused)) throw new CloudDenied("Программа ещё не активирована.");
            if (s.Revoked) throw new CloudDenied("Доступ отключён. Получите новый код у владельца сервиса или повторите проверку после включения доступа.");
            if (now < s.MaxSeen.AddMinutes(-5)) throw new CloudDenied("Системные часы были переведены назад. Подключитесь к интернету для проверки доступа.");
            if (now >= s.OfflineUntil) throw new CloudDenied("Срок офлайн-доступа истёк. Подключитесь к интернету.");
        }

        /// <summary>
        /// MaxSeen only moves forward here and is changed in memory only; it reaches disk on the
        /// next Save.
        /// </summary>
        public void Require()
        {
            Validate(State, DateTime.UtcNow);
            if (DateTime.UtcNow > State.MaxSeen) State.MaxSeen = DateTime.UtcNow;
        }

        /// <summary>
        /// Besides Validate, this requires a subscription the server reported, with status exactly
        /// "active" and an expiry still ahead. A missing or unparsed expiry is stored as MinValue,
        /// which always fails this check.
        /// </summary>
        public static void ValidateSubscription(CloudState state, DateTime now)
        {
            Validate(state, now);
            if (!state.SubscriptionKnown || state.SubscriptionStatus != "active" || now >= state.SubscriptionExpires)
                throw new CloudDenied("Подписка закончилась или не активирована. История и завершение начатых сессий доступны. Для новых операций продлите подписку.");
        }

        /// <summary>
        /// The gate for new operations. Unlike Require, it sets MaxSeen and saves right away.
        /// </summary>
        public void RequireNewOperation()
        {
            ValidateSubscription(State, DateTime.UtcNow);
            State.MaxSeen = DateTime.UtcNow;
            Save();
        }

        public void AcceptAccountSnapshot(object value) { if (value != null) AccountLease(value); }

        /// <summary>
        /// AccountAuthenticated is cleared first, so any failure below leaves it false. With saved
        /// set, the stored refresh token is renewed and the rotated token is saved; otherwise a
        /// password login runs. Either way the result is the server's club list, cast to an array.
        /// </summary>
        public async Task<object[]> BranchesForLogin(string email, string password, bool saved)
        {
            AccountAuthenticated = false;
            if (saved)
            {
                if (string.IsNullOrEmpty(State.RefreshToken)) throw new CloudDenied("Войдите по email и паролю.");
                await Api.Renew(State.RefreshToken);
                State.RefreshToken = Api.RefreshToken;
                Save();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) throw new Exception("Введите email и пароль.");
                await Api.Login(email, password);
            }
            return (object[])await Api.Request("/rest/v1/rpc/my_clubs", new Dictionary<string, object>());
        }

        /// <summary>
        /// Switches the server-side active club, then rebuilds State for that branch. On any
        /// failure it switches the server back and restores the saved copy of the state.
        /// </summary>
        public async Task OpenBranchBeforeDatabase(string id, string email)
        {
            Guid branchId; bool switched = false; Exception failure = null;
            if (!Guid.TryParse(id, out branchId)) throw new Exception("Выберите филиал.");
            if (string.IsNullOrEmpty(Api.AccessToken) || string.IsNullOrEmpty(Api.RefreshToken)) throw new CloudDenied("Сначала войдите в аккаунт.");
            // Deep copy made by a JSON round trip, so later edits to State cannot change the
            // rollback copy.
            CloudState original = Api.Json.Deserialize<CloudState>(Api.Json.Serialize(State));
            try
            {
                object activated = await Api.Request("/rest/v1/rpc/switch_active_club", new Dictionary<string, object> { { "p_club", id } });
                Dictionary<string, object> activeBranch = (Dictionary<string, object>)activated; if (Convert.ToString(activeBranch["id"]) != id) throw new CloudDenied("Сервер вернул другой филиал.");
                switched = true;
                State = Api.Json.Deserialize<CloudState>(Api.Json.Serialize(original));
                // ClubId is cleared so that Lease's rule against changing clubs does not reject
                // the new branch. Backup time, offline deadline and subscription are reset because
                // they belonged to the previous branch.
                State.ClubId = null; State.ClubName = null; State.LastBackup = DateTime.MinValue; State.OfflineUntil = DateTime.MinValue;
                State.RefreshToken = Api.RefreshToken; State.SubscriptionKnown = false; Api.ExpectedClubId = id;
                object account = await Api.Request("/rest/v1/rpc/desktop_account", new Dictionary<string, object> { { "action", "status" }, { "payload", new Dictionary<string, object>() } });
                // The club reported in the status call is checked against the requested id. This
                // catches the active club changing between the switch and the status call.
                if (Convert.ToString(((Dictionary<string, object>)account)["club_id"]) != id) throw new CloudDenied("Филиал изменился во время входа. Выберите его повторно.");
                AccountLease(account);
                State.Email = (email ?? "").Trim(); State.RefreshToken = Api.RefreshToken; Save(); AccountAuthenticated = true;
            }
            catch (Exception ex) { failure = ex; }
            // The server is switched back only if the switch succeeded and there was a previous
            // club to return to. Errors in this step are ignored, so the original failure is the
            // one reported.
            if (failure != null && switched && !string.IsNullOrEmpty(original.ClubId)) try { await Api.Request("/rest/v1/rpc/switch_active_club", new Dictionary<string, object> { { "p_club", original.ClubId } }); } catch { }
            // ExceptionDispatchInfo rethrows the saved exception with its original stack trace,
            // after the state has been restored and saved.
            if (failure != null) { State = original; Api.ExpectedClubId = original.ClubId; AccountAuthenticated = false; Save(); System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw(); }
        }

        /// <summary>
        /// After a password login the account status is fetched and leased. Any failure clears both
        /// tokens in Api, so no half-completed login is left.
        /// </summary>
        public async Task SignIn(string email, string password)
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) throw new Exception("Введите email и пароль аккаунта с сайта.");
            AccountAuthenticated = false;
            try
            {
                await Api.Login(email, password);
                object value = await Api.Request("/rest/v1/rpc/desktop_account", new Dictionary<string, object> {
                    { "action", "status" }, { "payload", new Dictionary<string, object>() } });
                AccountLease(value);
                State.Email = email.Trim();
                State.RefreshToken = Api.RefreshToken;
                Save();
                AccountAuthenticated = true;
            }
            catch { Api.AccessToken = null; Api.RefreshToken = null; throw; }
        }

        public async Task ChangePassword(string current, string next)
        {
            // Both flags are needed: an account must be stored in State and confirmed in this
            // session.
            if (!AccountAuthenticated || !AccountMode) throw new CloudDenied("Войдите заново в аккаунт.");
            await Api.ChangePassword(State.Email, State.UserId, current, next);
            State.RefreshToken = Api.RefreshToken; Save();
        }

        /// <summary>
        /// Accepts only a user_id that parses as a GUID and one of four roles. The club lease is
        /// applied before the user fields are written, so a lease rejection leaves the user data
        /// unchanged.
        /// </summary>
        void AccountLease(object value)
        {
            Dictionary<string, object> d = (Dictionary<string, object>)value;
            Guid u; string id = Convert.ToString(d["user_id"]), role = Convert.ToString(d["role"]);
            if (!Guid.TryParse(id, out u) || (role != "owner" && role != "admin" && role != "master" && role != "cashier")) throw new CloudDenied("Некорректная учётная запись клуба.");
            Lease(value); State.UserId = id; State.UserName = Convert.ToString(d["user_name"]); State.Role = role;
            // If the subscription key is absent, SubscriptionKnown is false. If the key is present
            // but its value is not an object, SubscriptionKnown is true but the status falls back
            // to "expired". Either case fails ValidateSubscription.
            object sub; State.SubscriptionKnown = d.TryGetValue("subscription", out sub);
            Dictionary<string, object> subscription = sub as Dictionary<string, object>;
            State.SubscriptionStatus = subscription != null ? Convert.ToString(subscription["status"]) : "expired";
            State.SubscriptionPlan = subscription != null ? Convert.ToString(subscription["plan"]) : "";
            DateTime expires; State.SubscriptionExpires = subscription != null && DateTime.TryParse(Convert.ToString(subscription["expires_at"]), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires) ? expires : DateTime.MinValue;
            Save();
        }

        /// <summary>
        /// A token is renewed when it is missing or expires within one minute, and the rotated
        /// refresh token is saved before the request. SyncRequest and AuthenticatedRpc repeat this
        /// step.
        /// </summary>
        async Task<object> AccountRequest(string action, object payload)
        {
            if (string.IsNullOrEmpty(State.RefreshToken)) throw new CloudDenied("Войдите по email и паролю.");
            if (string.IsNullOrEmpty(Api.AccessToken) || Api.TokenExpires < DateTime.UtcNow.AddMinutes(1))
            {
                await Api.Renew(State.RefreshToken);
                State.RefreshToken = Api.RefreshToken; Save();
            }
            return await Api.Request("/rest/v1/rpc/desktop_account", new Dictionary<string, object> { { "action", action }, { "payload", payload } });
        }

        public async Task<object> SyncRequest(string action, object payload)
        {
            if (string.IsNullOrEmpty(State.RefreshToken)) throw new CloudDenied("Войдите по email и паролю.");
            if (string.IsNullOrEmpty(Api.AccessToken) || Api.TokenExpires < DateTime.UtcNow.AddMinutes(1))
            {
                await Api.Renew(State.RefreshToken);
                State.RefreshToken = Api.RefreshToken; Save();
            }
            return await Api.Request("/rest/v1/rpc/desktop_sync", new Dictionary<string, object> { { "action", action }, { "payload", payload ?? new Dictionary<string, object>() } });
        }

        public async Task<object> AuthenticatedRpc(string function, object payload)
        {
            if (string.IsNullOrEmpty(State.RefreshToken)) throw new CloudDenied("Войдите по email и паролю.");
            if (string.IsNullOrEmpty(Api.AccessToken) || Api.TokenExpires < DateTime.UtcNow.AddMinutes(1))
            {
                await Api.Renew(State.RefreshToken);
                State.RefreshToken = Api.RefreshToken; Save();
            }
            // auth_club_id is sent as a GET with no body; every other function is posted with its
            // payload, or with an empty object when the payload is null.
            return function == "auth_club_id"
                ? await Api.Request("/rest/v1/rpc/auth_club_id", null, HttpMethod.Get, null)
                : await Api.Request("/rest/v1/rpc/" + function, payload ?? new Dictionary<string, object>());
        }

        public async Task ArchiveTariff(string id)
        {
            Guid tariffId;
            // This call is made mainly for the token renewal inside AuthenticatedRpc, so the PATCH
            // below is sent with a fresh access token.
            await AuthenticatedRpc("auth_club_id", new Dictionary<string, object>());
            if (!Guid.TryParse(id, out tariffId)) throw new Exception("Тариф ещё не синхронизирован.");
            // Sends a PATCH that sets is_active to false on the row filtered by id. Exactly one
            // returned row counts as success; zero rows covers both a missing tariff and a request
            // the server refused to apply.
            var rows = await Api.Request("/rest/v1/tariffs?id=eq." + tariffId, new Dictionary<string, object> { { "is_active", false } }, new HttpMethod("PATCH"), null) as object[];
            if (rows == null || rows.Length != 1) throw new Exception("Тариф не найден или нет права владельца.");
        }

        /// <summary>
        /// Refresh may end offline without an exception. Require then confirms that the stored
        /// lease is still valid before the session is marked authenticated.
        /// </summary>
        public async Task ResumeAccount()
        {
            if (!AccountMode) throw new CloudDenied("Войдите по email и паролю.");
            await Refresh();
            Require();
            AccountAuthenticated = true;
        }

        public void SignOut()
        {
            AccountAuthenticated = false;
            // The offline deadline is cleared together with the tokens, so Validate fails until
            // the next lease.
            Api.AccessToken = null; Api.RefreshToken = null; State.RefreshToken = null; State.OfflineUntil = DateTime.MinValue; Save();
        }

        /// <summary>
        /// Applies a server lease. The club id must be a GUID and may not differ from an already
        /// stored club. The server clock must be within 5 minutes of the local one, and the
        /// returned offline deadline must still be in the future. Only then are the fields updated,
        /// the state saved and the status text set.
        /// </summary>
        void Lease(object value)
        {
            Dictionary<string, object> d = (Dictionary<string, object>)value;
            string id = Convert.ToString(d["club_id"]);
            Guid unused;
            if (!Guid.TryParse(id, out unused)) throw new Exception("Некорректный ответ сервера.");
            if (!string.IsNullOrEmpty(State.ClubId) && State.ClubId != id) throw new CloudDenied("Нельзя переключать клуб в существующей активации.");
            DateTime offlineUntil = DateTime.Parse(Convert.ToString(d["offline_until"]), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            DateTime serverTime = DateTime.Parse(Convert.ToString(d["server_time"]), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            if (Math.Abs((DateTime.UtcNow - serverTime).TotalMinutes) > 5) throw new CloudDenied("Часы компьютера расходятся с сервером. Включите синхронизацию времени Windows.");
            if (offlineUntil <= DateTime.UtcNow) throw new CloudDenied("Срок доступа истёк. Проверьте подписку клуба.");
            State.ClubId = id; Api.ExpectedClubId = id; State.ClubName = Convert.ToString(d["club_name"]); State.OfflineUntil = offlineUntil;
            State.MaxSeen = DateTime.UtcNow; State.Revoked = false; Save(); Status = "Доступ подтверждён · " + State.ClubName;
        }

        public static string ActivationCode(string code)
        {
            // Input is trimmed and lowercased first, so uppercase hex and surrounding spaces are
            // accepted. \A and \z anchor the whole string, so exactly 64 hex digits pass and
            // anything longer or shorter fails.
            string c = (code ?? "").Trim().ToLowerInvariant();
            if (c.StartsWith("ps-")) throw new Exception("Код PS-… не подходит для активации Windows-программы. Для этой версии нужен отдельный код из 64 символов, выданный владельцем сервиса. Войти по email можно на сайте.");
            if (!Regex.IsMatch(c, "\\A[a-f0-9]{64}\\z")) throw new Exception("Вставьте полный код активации Windows: 64 символа (цифры и буквы a–f). Это не пароль и не код регистрации клуба.");
            return c;
        }

        public async Task Activate(string code)
        {
            // ActivationCode runs while the dictionary is being built, so a malformed code throws
            // before any network call.
            object value = await Api.Rpc("activate", new Dictionary<string, object> {
                { "in_activation_code", ActivationCode(code) },
                { "in_device_id", State.DeviceId },
                { "in_device_token", State.Token },
                { "in_device_label", Environment.MachineName } });
            Lease(value);
        }

        public async Task Refresh()
        {
            // A CloudDenied answer marks the state revoked and rethrows. A network error or
            // timeout falls back to Require, so work continues offline until OfflineUntil. If that
            // deadline has passed, the CloudDenied thrown by Require leaves the catch block.
            try
            {
                if (AccountMode)
                {
                    AccountLease(await AccountRequest("status", new Dictionary<string, object>()));
                    return;
                }
                object value = await Api.Rpc("status", new Dictionary<string, object> { { "in_device_token", State.Token } });
                Lease(value);
            }
            catch (CloudDenied) { State.Revoked = true; Save(); Status = "Доступ отключён"; throw; }
            catch (HttpRequestException) { Require(); Save(); Status = "Офлайн до " + State.OfflineUntil.ToLocalTime().ToString("dd.MM HH:mm"); }
            catch (TaskCanceledException) { Require(); Save(); Status = "Нет связи · офлайн до " + State.OfflineUntil.ToLocalTime().ToString("dd.MM HH:mm"); }
        }

        public async Task Upload(Database db)
        {
            Require();
            // The database is backed up to a uniquely named temporary file and read into memory.
            // The finally block deletes that file even if the backup or the read fails.
            byte[] data; string path = Path.Combine(Path.GetTempPath(), "ZalmeRia-upload-" + Guid.NewGuid().ToString("N") + ".sqlite");
            try { db.Backup(path); data = File.ReadAllBytes(path); }
            finally { if (File.Exists(path)) File.Delete(path); }
            // The limit is 20 × 1024 × 1024 = 20,971,520 bytes; DecodeBackup applies the same
            // bound to downloads.
            if (data.Length > 20 * 1024 * 1024) throw new Exception("База больше 20 МБ. Эта версия поддерживает облачные копии до 20 МБ; локальные копии продолжают работать.");
            try
            {
                object value;
                if (AccountMode) value = await AccountRequest("backup_put", new Dictionary<string, object> { { "snapshot_id", Guid.NewGuid().ToString() }, { "data", Convert.ToBase64String(data) } });
                else value = await Api.Rpc("backup_put", new Dictionary<string, object> {
                    { "in_device_token", State.Token },
                    { "in_snapshot_id", Guid.NewGuid().ToString() },
                    { "in_data", Convert.ToBase64String(data) }
                });
                // The upload reply is treated as a lease, so a successful backup also extends the
                // offline deadline and refreshes the club details.
                if (AccountMode) AccountLease(value); else Lease(value);
                State.LastBackup = DateTime.UtcNow; Save(); Status = "Облачная копия: " + State.LastBackup.ToLocalTime().ToString("dd.MM HH:mm");
            }
            catch (CloudDenied) { State.Revoked = true; Save(); throw; }
        }

        public async Task<byte[]> Download()
        {
            Require();
            object value;
            if (AccountMode) value = await AccountRequest("backup_get", new Dictionary<string, object>());
            else value = await Api.Rpc("backup_get", new Dictionary<string, object> { { "in_device_token", State.Token } });
            Dictionary<string, object> r = (Dictionary<string, object>)value;
            return DecodeBackup(r);
        }

        /// <summary>
        /// The length check runs before the header comparison, so a file of at least 100 bytes
        /// always has the 16 bytes that are compared with the SQLite file header.
        /// </summary>
        public static byte[] DecodeBackup(Dictionary<string, object> r)
        {
            byte[] data = Convert.FromBase64String(Convert.ToString(r["data"]));
            if (data.Length < 100 || data.Length > 20 * 1024 * 1024 || Encoding.ASCII.GetString(data, 0, 16) != "SQLite format 3\0")
                throw new Exception("Облачный файл не является поддерживаемой SQLite-базой.");
            return data;
        }

        public void Dispose() { Api.Dispose(); }
    }
}
