/*
 * Sends every call to one hosted backend over a single HttpClient, adding the publishable key
 * header, an optional club header and a bearer token. Request is the one path all traffic takes.
 * It sends the payload as JSON for non-GET methods, then either parses the reply into loosely
 * typed dictionaries and arrays or turns the status code and body markers into CloudDenied,
 * HttpRequestException or plain Exception with user-facing messages. Login, Renew and
 * ChangePassword get a session from the token endpoint and store it through Session in the shared
 * token fields, which later requests reuse as their default bearer.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;

namespace ZalmeRia
{
    public sealed class CloudApi : IDisposable
    {
        public const string ProjectUrl = "https://cloud-project.example";
        public const string PublishableKey = "<PUBLISHABLE_KEY>";
        private readonly HttpClient http;
        /// <summary>
        /// These are public mutable state shared by all calls. AccessToken becomes the bearer
        /// whenever a call passes none, and ExpectedClubId controls the club header on REST paths.
        /// </summary>
        public string AccessToken, RefreshToken, ExpectedClubId;
        public DateTime TokenExpires;
        /// <summary>
        /// Redirects are turned off, so a 3xx reply is not followed. It is not a success status, so
        /// it reaches the generic error at the end of Request.
        /// </summary>
        public CloudApi() : this(new HttpClientHandler { AllowAutoRedirect = false }) { }
        /// <summary>
        /// The length limit is raised so that large JSON replies deserialize. Field initializers
        /// run before either constructor body.
        /// </summary>
        public readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 40000000 };
        public CloudApi(HttpMessageHandler handler)
        {
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            // This setting is process-wide and affects every ServicePointManager connection, not
            // only this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
        public System.Threading.Tasks.Task<object> Request(string path, object payload)
        {
            return Request(path, payload, HttpMethod.Post);
        }

        /// <summary>
        /// A non-null bearer overrides AccessToken for this one call only, without changing the
        /// stored token.
        /// </summary>
        public async System.Threading.Tasks.Task<object> Request(string path, object payload, HttpMethod method, string bearer = null)
        {
            using (var request = new HttpRequestMessage(method, ProjectUrl + path))
            {
                int status = 0;
                string body = null;
                request.Headers.Add("apikey", PublishableKey);
                // The club header is sent only on /rest/v1/ paths and only when ExpectedClubId is
                // non-empty.
                if (path.StartsWith("/rest/v1/") && !String.IsNullOrEmpty(ExpectedClubId)) request.Headers.Add("x-ps-club-id", ExpectedClubId);
                if (method.Method == "PATCH") request.Headers.Add("Prefer", "return=representation");
                if (!String.IsNullOrEmpty(bearer ?? AccessToken)) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer ?? AccessToken);
                // GET requests carry no body and ignore payload. Every other method serializes the
                // payload, even a null one.
                if (method != HttpMethod.Get) request.Content = new StringContent(Json.Serialize(payload), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(request))
                {
                    // The body is read before the status check so that the error mapping below can
                    // inspect it.
                    status = (int)response.StatusCode; body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // A 409 whose body contains this marker is checked first, on any path,
                        // before the path-specific rules.
                        if (status == 409 && body.Contains("branch_")) throw new CloudDenied("Рабочий филиал изменился. Нажмите «Сменить филиал» и заново выберите клуб. Операция не выполнена.");
                        if (path.StartsWith("/auth/"))
                        {
                            // These body markers apply only to the user endpoint. If none match, a
                            // 400, 401 or 403 there still falls into the generic auth messages
                            // below.
                            if (path == "/auth/v1/user")
                            {
                                if (body.Contains("same_password")) throw new CloudDenied("Новый пароль должен отличаться от текущего.");
                                if (body.Contains("weak_password")) throw new CloudDenied("Сервер отклонил слабый пароль. Минимум 8 символов: большая и маленькая буквы и цифра.");
                                if (body.Contains("reauthentication")) throw new CloudDenied("Нужно повторно подтвердить вход. Войдите заново или восстановите пароль по email.");
                            }
                            if (status == 400 || status == 401 || status == 403)
                            {
                                // The order is email_not_confirmed in the body, then a
                                // refresh_token path, then bad credentials. For example, a 401 on
                                // the refresh grant path gives the session-expired message.
                                throw new CloudDenied(body.Contains("email_not_confirmed") ? "Подтвердите email по письму от сервиса." : (path.Contains("refresh_token") ? "Сеанс истёк. Войдите заново по email и паролю." : "Неверный email или пароль."));
                            }
                        }
                        // The default reason is replaced only by a server message that starts with
                        // one of the listed prefixes. A parse failure or a missing "message" key
                        // is swallowed, and the default is kept.
                        if (path.Contains("desktop_account"))
                        {
                            if (status == 400 || status == 401 || status == 403)
                            {
                                string reason = "Не удалось подтвердить доступ. Войдите заново.";
                                try
                                {
                                    var err = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(body);
                                    string message = Convert.ToString(err["message"]);
                                    if (message.StartsWith("Подписка клуба") || message.StartsWith("Аккаунт не связан") || message.StartsWith("Войдите заново") || message.StartsWith("Резервные копии") || message.StartsWith("Облачной резервной")) reason = message;
                                }
                                catch { }
                                throw new CloudDenied(reason);
                            }
                        }
                        // A 400 from an RPC call with code P0001 passes the server message through
                        // unchanged if it is non-blank and at most 1000 characters. Otherwise it
                        // falls to the generic 400 error at the end.
                        if (path.Contains("/rest/v1/rpc/") && status == 400)
                        {
                            System.Collections.Generic.Dictionary<string, object> fault = null;
                            try { fault = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(body); } catch { }
                            if (fault != null && fault.ContainsKey("code") && Convert.ToString(fault["code"]) == "P0001" && fault.ContainsKey("message"))
                            {
                                string message = Convert.ToString(fault["message"]);
                                if (!String.IsNullOrWhiteSpace(message) && message.Length <= 1000) throw new Exception(message);
                            }
                        }
                        if (status == 401 || status == 403) throw new CloudDenied("Доступ отклонён. Проверьте вход или обратитесь к владельцу сервиса.");
                        // Transient statuses are raised as HttpRequestException, which keeps them
                        // distinct from denials and permanent failures.
                        if (status >= 500 || status == 408 || status == 429) throw new HttpRequestException("Облачный сервис временно недоступен (" + status + ").");
                        if (status == 405) throw new Exception("Сервер отклонил способ выполнения операции (405). Обновите программу. Если ошибка повторяется, сообщите поддержке. Пароль и данные формы менять не нужно.");
                        if (status == 404) throw new Exception("Облачная миграция ещё не установлена. Обратитесь к владельцу сервиса.");
                        if (status == 409) throw new Exception("Конфликт данных в облаке (409). Обновите данные клуба. Если ошибка повторяется, сообщите поддержке, при каком действии она возникает. Не повторяйте оплату без проверки истории платежей.");
                        throw new Exception("Операция отклонена сервером (" + status + "). Проверьте код, срок доступа и введённые данные.");
                    }
                    // On success, JSON objects become Dictionary<string, object> and arrays become
                    // object[], which callers must cast.
                    return Json.DeserializeObject(body);
                }
            }
        }
        /// <summary>
        /// Every platform action goes through one RPC function, with the action name and payload
        /// wrapped as p_action and p_payload and sent by POST.
        /// </summary>
        public async System.Threading.Tasks.Task<object> Rpc(string action, object payload)
        {
            return await Request("/rest/v1/rpc/ps_platform", new { p_action = action, p_payload = payload });
        }
        /// <summary>
        /// The value must be a dictionary with access_token, or the cast or lookup throws. A
        /// missing refresh_token becomes null, and a missing expires_in defaults to 3600 seconds,
        /// so a session received at 12:00 UTC expires at 13:00 UTC.
        /// </summary>
        private void Session(object value)
        {
            var session = (System.Collections.Generic.Dictionary<string, object>)value;
            AccessToken = Convert.ToString(session["access_token"]);
            RefreshToken = session.ContainsKey("refresh_token") ? Convert.ToString(session["refresh_token"]) : null;
            TokenExpires = DateTime.UtcNow.AddSeconds(session.ContainsKey("expires_in") ? Convert.ToDouble(session["expires_in"]) : 3600);
        }
        public async System.Threading.Tasks.Task Login(string email, string password)
        {
            // Both tokens are cleared so the login request carries no stale bearer. If login
            // fails, they stay null.
            AccessToken = null; RefreshToken = null;
            var session = await Request("/auth/v1/token?grant_type=password", new { email = email.Trim(), password = password });
            Session(session);
        }
        public async System.Threading.Tasks.Task ChangePassword(string email, string userId, string current, string next)
        {
            // The new password is checked against the policy before any network call.
            PasswordPolicy.Validate(next);
            if (String.IsNullOrWhiteSpace(email) || String.IsNullOrEmpty(current)) throw new Exception("Введите текущий пароль аккаунта.");
            // Signing in again with the current password both confirms it and yields a fresh
            // token. Any stored AccessToken is still sent as the bearer on this request.
            var session = await Request("/auth/v1/token?grant_type=password", new { email = email.Trim(), password = current });
            var json = (System.Collections.Generic.Dictionary<string, object>)session;
            object userValue;
            var user = json.TryGetValue("user", out userValue) ? userValue as System.Collections.Generic.Dictionary<string, object> : null;
            // This guards against changing the password of a different account than the one the
            // caller expects.
            if (user == null || !user.ContainsKey("id") || Convert.ToString(user["id"]) != userId) throw new CloudDenied("Аккаунт не совпадает. Войдите заново.");
            // The update uses the fresh token explicitly. The stored session is replaced only
            // after the update succeeds, so a failure leaves the stored tokens unchanged.
            await Request("/auth/v1/user", new { password = next }, HttpMethod.Put, Convert.ToString(json["access_token"]));
            Session(json);
        }
        public async System.Threading.Tasks.Task Renew(string token)
        {
            // Only the access token is cleared, so the refresh request is sent without the old
            // bearer. If the refresh fails, AccessToken stays null while RefreshToken keeps its
            // value.
            AccessToken = null;
            var session = await Request("/auth/v1/token?grant_type=refresh_token", new { refresh_token = token });
            Session(session);
        }
        /// <summary>
        /// HttpClient built from a handler owns it by default, so this also disposes the handler.
        /// </summary>
        public void Dispose() { http.Dispose(); }
    }
}
