/*
 * Runs self-checks of the cloud activation and account layer against an in-process fake HTTP
 * handler, adding a PASS line to a shared log for each assertion and throwing on the first
 * failure. Run calls BranchLoginTests.Run, then AccountTests, then takes one CloudAccess through
 * activation, restart, offline lease, clock rollback, denial, club switch, backup upload and a 404
 * in a fixed order, because each step leaves state that the next one relies on. The fake handler's
 * public fields are the only way to steer the server's behaviour: they are set before each call
 * and read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeRia {
    public static class CloudTests {
        /// <summary>
        /// Throws on a false condition, which stops the whole run at the first failure; a passing
        /// check only appends to log.
        /// </summary>
        static void Check(bool b, string name, List<string> log) { if (!b) throw new Exception("FAIL CLOUD: " + name); log.Add("PASS CLOUD: " + name); }
        /// <summary>
        /// Any exception type counts as the expected rejection; if the action returns normally, the
        /// named check fails.
        /// </summary>
        static void Reject(Action a, string name, List<string> log) { bool ok=false; try { a(); } catch { ok=true; } Check(ok, name, log); }
        public static void Run(List<string> log) {
            BranchLoginTests.Run(log);
            AccountTests(log);
            // A GUID-suffixed folder gives each run its own access.bin, so saved state from
            // earlier runs cannot leak into these checks.
            string data = Path.Combine(Path.GetTempPath(), "ZalmeRia-cloud-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            FakeHandler handler = new FakeHandler();
            CloudApi api = new CloudApi(handler);
            // ok builds a success reply for a given club id with an offline lease 72 hours ahead;
            // calling it with a fresh GUID simulates the server answering for a different club.
            string club = Guid.NewGuid().ToString(); Func<string,string> ok = id => api.Json.Serialize(new { club_id=id, club_name="Test isolated club", server_time=DateTime.UtcNow.ToString("o"), offline_until=DateTime.UtcNow.AddHours(72).ToString("o") });
            using (CloudAccess cloud = new CloudAccess(data, api)) {
                Reject(() => cloud.Require(), "Fresh installation cannot run without activation", log);
                Reject(() => cloud.Activate("PS-B5F3").GetAwaiter().GetResult(), "Registration code is rejected before sending to server", log);
                Check(handler.LastBody==null, "Invalid activation makes no network request", log);
                Reject(() => CloudAccess.ActivationCode(null), "Empty activation rejected", log);
                // 63 characters is one short of the 64 that the accepted form below has.
                Reject(() => CloudAccess.ActivationCode(new string('a',63)), "Truncated activation rejected", log);
                // Two spaces on each side plus 64 uppercase letters are expected to come back as
                // exactly 64 lowercase letters.
                Check(CloudAccess.ActivationCode("  "+new string('A',64)+"  ")==new string('a',64), "Pasted activation normalizes case and whitespace", log);
                // Reply must be set before Activate, because the fake otherwise answers with an
                // empty JSON object.
                handler.Reply = ok(club); cloud.Activate(new string('a',64)).GetAwaiter().GetResult(); cloud.Require();
                Check(cloud.State.ClubId==club, "Server assigns the club identity", log);
                Check(handler.LastBody.Contains("activate") && handler.LastBody.Contains(cloud.State.DeviceId), "Activation binds installation and token", log);
                // The saved file is read as UTF-8 text and searched for the token string, so any
                // plaintext copy of the token would be found.
                string raw = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(data,"access.bin")));
                Check(!raw.Contains(cloud.State.Token), "Token is DPAPI encrypted at rest", log);
                string token=cloud.State.Token;
                // The restarted instance gets a separate handler with no reply configured, so its
                // token and club can only have come from disk.
                using (CloudAccess restarted=new CloudAccess(data, new CloudApi(new FakeHandler()))) Check(restarted.State.Token==token && restarted.State.ClubId==club, "Activation survives restart on same Windows user", log);
                // Offline makes the fake throw HttpRequestException, while the lease from the
                // activation reply is still in the future.
                handler.Offline=true; cloud.Refresh().GetAwaiter().GetResult();
                Check(cloud.Status.StartsWith("Офлайн"), "Network outage permits valid offline lease", log);
                // Forcing the lease one second into the past leaves no valid lease for the offline
                // refresh that follows.
                cloud.State.OfflineUntil=DateTime.UtcNow.AddSeconds(-1);
                Reject(() => cloud.Refresh().GetAwaiter().GetResult(), "Expired offline lease cannot be extended without server", log);
                handler.Offline=false; handler.Reply=ok(club); cloud.Refresh().GetAwaiter().GetResult();
                // A MaxSeen two hours ahead makes the current clock look earlier than a time
                // already observed.
                cloud.State.MaxSeen=DateTime.UtcNow.AddHours(2); Reject(() => cloud.Require(), "Clock rollback blocks offline access", log);
                // An online refresh here gets the sequence back to a working state, so the 403
                // step starts from an accepted refresh.
                cloud.Refresh().GetAwaiter().GetResult();
                handler.Code=403;
                // Code 403 with the network up must surface as a failure, not as the offline path
                // of the network outage check.
                Reject(() => cloud.Refresh().GetAwaiter().GetResult(), "Explicit server denial never falls back to offline", log);
                Check(cloud.State.Revoked, "Server denial is persisted", log);
                handler.Offline=true;
                Reject(() => cloud.Refresh().GetAwaiter().GetResult(), "Going offline after revocation cannot reopen access", log);
                // All three fake fields are reset together; leaving Code at 403 or Offline on
                // would make this refresh fail.
                handler.Code=200; handler.Offline=false; handler.Reply=ok(club); cloud.Refresh().GetAwaiter().GetResult();
                Check(!cloud.State.Revoked, "Server can re-enable the original device", log);
                handler.Reply=ok(Guid.NewGuid().ToString());
                Reject(() => cloud.Refresh().GetAwaiter().GetResult(), "An existing installation cannot switch to another club", log);
                Check(cloud.State.ClubId==club, "Rejected club switch preserves binding", log);
                // Restoring the original club reply lets this refresh succeed and gives the upload
                // below an accepted response too.
                handler.Reply = ok(club); cloud.Refresh().GetAwaiter().GetResult();
                using (Database db=new Database(Path.Combine(data,"test.sqlite"))) {
                    cloud.Upload(db).GetAwaiter().GetResult();
                    // LastBody holds the upload's body here, because the upload is the most recent
                    // request the fake received.
                    Check(handler.LastBody.Contains("backup_put") && handler.LastBody.Contains("snapshot_id"), "Cloud backup includes an idempotency identifier", log);
                    Check(!handler.LastBody.Contains("club_id"), "Client cannot choose backup destination club", log);
                }
                // 150 zero bytes lack the SQLite file header, so DecodeBackup is expected to
                // throw.
                Reject(() => CloudAccess.DecodeBackup(new Dictionary<string,object>{{"data", Convert.ToBase64String(new byte[150])}}), "Non-SQLite cloud payload rejected", log);
                // Every request from here on gets status 404 with the original club reply body.
                handler.Code=404;
                Reject(() => cloud.Refresh().GetAwaiter().GetResult(), "Missing migration is not reported as successful connection", log);
            }
        }

        static void AccountTests(List<string> log) {
            string data=Path.Combine(Path.GetTempPath(), "ZalmeRia-account-" + Guid.NewGuid().ToString("N"));
            FakeHandler handler=new FakeHandler(); CloudApi api=new CloudApi(handler);
            // role and authorized are captured by the Respond lambda: changing role later changes
            // what the fake server returns, and authorized records what the last club request
            // carried.
            string club=Guid.NewGuid().ToString(), uid=Guid.NewGuid().ToString(); string role="owner"; bool authorized=false; int refreshes=0;
            handler.Respond=request=>{
                // Auth endpoints always return the same token pair. Only a query carrying
                // refresh_token counts as a refresh, which the expired-token check requires exactly once.
                if (request.RequestUri.AbsolutePath.Contains("/auth/")) { if (request.RequestUri.Query.Contains("refresh_token")) refreshes++; return api.Json.Serialize(new { access_token="test-access", refresh_token="test-refresh-rotated", expires_in=3600 }); }
                // authorized is overwritten on every non-auth request, so it reflects only the
                // most recent one.
                authorized=request.Headers.Authorization!=null && request.Headers.Authorization.Parameter=="test-access";
                return api.Json.Serialize(new { club_id=club, club_name="Account Test", user_id=uid, user_name="Owner", role=role, server_time=DateTime.UtcNow.ToString("o"), offline_until=DateTime.UtcNow.AddHours(72).ToString("o") });
            };
            // Disposed in the finally block below, so the instance is released even when a check
            // throws.
            CloudAccess cloud=new CloudAccess(data,api);
            try {
                cloud.SignIn("owner@example.test","not-a-real-password").GetAwaiter().GetResult();
                Check(authorized && cloud.AccountAuthenticated && cloud.State.UserId==uid, "Email login sends authenticated JWT to club endpoint", log);
                Check(cloud.State.Role=="owner" && cloud.State.RefreshToken=="test-refresh-rotated", "Identity and role come from verified server response", log);
                string raw=Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(data,"access.bin")));
                // Searching for the prefix also catches the rotated refresh token, since it starts
                // with the same text.
                Check(!raw.Contains("test-refresh") && !raw.Contains("not-a-real-password"), "Credentials are not stored in plaintext", log);
                using (Database db=new Database(Path.Combine(data,"account.sqlite"))) {
                    ClubService service=new ClubService(db); service.UseCloudAccount(cloud);
                    // Exactly one row in users is expected after the first cloud login.
                    Check(service.User.S("role")=="owner" && db.Num("SELECT count(*) FROM users")==1, "Cloud login enters existing club without local setup", log);
                    // A second UseCloudAccount call must not add another users row.
                    service.UseCloudAccount(cloud); Check(db.Num("SELECT count(*) FROM users")==1, "Repeated login preserves local identity", log);
                    // The captured role changes to cashier, then Refresh and UseCloudAccount run
                    // again so the service sees the downgraded role.
                    role="cashier"; cloud.Refresh().GetAwaiter().GetResult(); service.UseCloudAccount(cloud);
                    Reject(() => service.Owner(), "Server role downgrade removes local owner permissions", log);
                }
                // An access-token expiry in the past means the next refresh has to go through an
                // auth request carrying refresh_token; the counter must be exactly 1, not 0 or 2.
                api.TokenExpires=DateTime.UtcNow.AddSeconds(-1); cloud.Refresh().GetAwaiter().GetResult();
                Check(refreshes==1, "Expired access token refreshes and persists rotated token", log);
                handler.Offline=true; cloud.ResumeAccount().GetAwaiter().GetResult();
                Check(cloud.Status.StartsWith("Офлайн"), "Saved account can work within existing offline lease", log);
                // Program.Main lets the start-up sync fail with a network error only, so an offline
                // resume must surface as HttpRequestException.
                bool offlineSync=false; using (Database db=new Database(Path.Combine(data,"account.sqlite"))) try { new CloudSync(db,cloud).SyncNow(); } catch(HttpRequestException) { offlineSync=true; }
                Check(offlineSync && cloud.AccountAuthenticated, "Offline start-up sync fails as a network error within the lease", log);
                // Status 401 with the network up must be treated as a denial and not as an outage.
                handler.Offline=false; handler.Code=401;
                Reject(() => cloud.Refresh().GetAwaiter().GetResult(), "Denied account does not fall back to offline", log);
                Check(cloud.State.Revoked, "Revocation persists for account login", log);
                // Signing in again after the revocation gives SignOut a live session to clear.
                handler.Code=200; cloud.SignIn("owner@example.test","not-a-real-password").GetAwaiter().GetResult();
                cloud.SignOut(); Reject(() => cloud.Require(), "Sign out removes offline access", log);
                Check(cloud.State.RefreshToken==null && !cloud.AccountAuthenticated, "Sign out clears saved session", log);
                // With status 400 on every request, SignIn should throw CloudDenied; if it returns
                // normally, the plain Exception escapes this catch and fails the run, and the
                // check also pins the exact message text.
                handler.Code=400; try { cloud.SignIn("owner@example.test","wrong").GetAwaiter().GetResult(); throw new Exception("Expected failed login"); } catch(CloudDenied ex){ Check(ex.Message=="Неверный email или пароль.", "Wrong credentials have actionable message", log); }
            } finally { cloud.Dispose(); }
        }

        /// <summary>
        /// Replaces the network for CloudApi: each request is answered synchronously from the
        /// fields below, with no real connection.
        /// </summary>
        sealed class FakeHandler : HttpMessageHandler {
            public string Reply;
            public bool Offline;
            public string LastBody;
            /// <summary>
            /// When set, Respond takes priority over Reply and can vary the body per request.
            /// </summary>
            public Func<HttpRequestMessage,string> Respond;
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation){
                // Reads the body before the offline check, so LastBody records every attempted
                // request even when the fake then fails. The invalid-activation check relies on
                // this: a null LastBody means nothing was sent.
                LastBody=await request.Content.ReadAsStringAsync();
                if(Offline) throw new HttpRequestException("Test offline");
                // The configured Code is returned as the status even when a success body is
                // attached, so denial and missing-endpoint cases can still carry a JSON body.
                HttpResponseMessage response=new HttpResponseMessage((HttpStatusCode)Code);
                // With neither Respond nor Reply set, the body is an empty JSON object.
                string body=Respond!=null ? Respond(request) : (Reply ?? "{}");
                response.Content=new StringContent(body, Encoding.UTF8, "application/json");
                return response;
            }
            /// <summary>
            /// Defaults to 200, so a new handler answers successfully until a test changes it.
            /// </summary>
            public int Code=200;
        }
    }
}
