/*
 * Checks branch (club) selection in CloudAccess against an in-memory HttpMessageHandler in place
 * of a network. Server fakes the auth and club-switching RPCs, plus a catch-all lease endpoint
 * that compares the x-ps-club-id header with its active club. Run goes through a fixed sequence:
 * list branches, open A then B with separate data folders, refused switches, persistence across a
 * restart, a switch made on another device, and an offline attempt. Each step either logs a PASS
 * BRANCH line or throws FAIL BRANCH, so the first failure ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZalmeRia
{
    public static class BranchLoginTests
    {
        sealed class Server : HttpMessageHandler
        {
            /// <summary>
            /// Current is the server's active club. Expected is the last x-ps-club-id header the
            /// lease endpoint saw.
            /// </summary>
            public string Current, Expected;
            public bool Offline, RejectLease;
            /// <summary>
            /// Counts successful switch calls, so the offline step can prove that none happened.
            /// </summary>
            public int Switches;
            /// <summary>
            /// The ids are random for each instance. The restarted CloudAccess's own Server has
            /// different ids, but only the stored state is checked there.
            /// </summary>
            public string A = Guid.NewGuid().ToString(), B = Guid.NewGuid().ToString(), User = Guid.NewGuid().ToString();
            readonly JavaScriptSerializer json = new JavaScriptSerializer();
            public Server() { Current = A; }
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                // Simulates no network. It throws before any server state changes.
                if (Offline) throw new HttpRequestException("offline");
                string path = request.RequestUri.AbsolutePath;
                object body = null;
                if (path.Contains("/auth/")) body = new { access_token = "test-access", refresh_token = "rotated", expires_in = 3600 };
                else if (path.EndsWith("/my_clubs")) body = new object[] {
                    new { id = A, name = "Club A", is_selected = Current == A },
                    new { id = B, name = "Club B", is_selected = Current == B } };
                else if (path.EndsWith("/switch_active_club"))
                {
                    var req = json.Deserialize<Dictionary<string, object>>(await request.Content.ReadAsStringAsync());
                    string id = Convert.ToString(req["p_club"]);
                    // A club other than A or B gets a 400 response with code P0001.
                    if (id != A && id != B) return Reply(new { code = "P0001", message = "Нет доступа" }, 400);
                    Current = id; Switches++;
                    body = new { id };
                }
                else
                {
                    // Every other path is treated as the lease call. It records the joined header
                    // values, or null when the header is absent.
                    Expected = request.Headers.TryGetValues("x-ps-club-id", out var values) ? string.Join("", values) : null;
                    if (RejectLease) return Reply(new { code = "P0001", message = "Подписка клуба не активна" }, 400);
                    // Returns 409 when the desktop's pinned club differs from the server's active
                    // club.
                    if (Expected != Current) return Reply(new { message = "branch_context_changed" }, 409);
                    string name = Current == A ? "Club A" : "Club B";
                    body = new { club_id = Current, club_name = name, user_id = User,
                        user_name = "Owner", role = "owner", server_time = DateTime.UtcNow.ToString("o"),
                        offline_until = DateTime.UtcNow.AddHours(72).ToString("o") };
                }
                return Reply(body, 200);
            }
            HttpResponseMessage Reply(object body, int code)
            {
                return new HttpResponseMessage((HttpStatusCode)code) {
                    Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json") };
            }
        }

        static void Check(bool value, string name, List<string> log)
        {
            if (!value) throw new Exception("FAIL BRANCH: " + name);
            log.Add("PASS BRANCH: " + name);
        }
        /// <summary>
        /// Passes only if the action throws, whatever the exception type.
        /// </summary>
        static void Reject(Action action, string name, List<string> log)
        { bool rejected = false; try { action(); } catch { rejected = true; } Check(rejected, name, log); }
        public static void Run(List<string> log)
        {
            // A unique temp folder, so each run starts with no saved state.
            string root = Path.Combine(Path.GetTempPath(), "ZalmeRia-branch-test-" + Guid.NewGuid().ToString("N"));
            var server = new Server();
            using (var access = new CloudAccess(root, new CloudApi(server)))
            {
                // The fake lists exactly two memberships, A and B.
                Check(access.BranchesForLogin("test@example.invalid", "fake", false).GetAwaiter().GetResult().Length == 2, "startup lists available memberships", log);
                access.OpenBranchBeforeDatabase(server.A, "test@example.invalid").GetAwaiter().GetResult();
                string a = Program.ClubDirectory(root, access.State.ClubId);
                Directory.CreateDirectory(a);
                File.WriteAllText(Path.Combine(a, "sentinel.txt"), "Club A data");
                access.OpenBranchBeforeDatabase(server.B, "test@example.invalid").GetAwaiter().GetResult();
                string b = Program.ClubDirectory(root, access.State.ClubId);
                Directory.CreateDirectory(b);
                File.WriteAllText(Path.Combine(b, "sentinel.txt"), "Club B data");
                Check(a != b && server.Expected == server.B && access.State.ClubId == server.B, "selected branch has separate directory and pinned requests", log);
                // A random GUID is neither A nor B, so the server's switch returns 400.
                Reject(() => access.OpenBranchBeforeDatabase(Guid.NewGuid().ToString(), "test@example.invalid").GetAwaiter().GetResult(), "unauthorized branch rejected", log);
                Check(access.State.ClubId == server.B, "failed switch preserves binding", log);
                server.RejectLease = true;
                // The switch call itself succeeds and moves server.Current to A before the lease
                // fails. The next check therefore requires CloudAccess to move the server back to
                // B.
                Reject(() => access.OpenBranchBeforeDatabase(server.A, "test@example.invalid").GetAwaiter().GetResult(), "failed target lease rejected", log);
                Check(access.State.ClubId == server.B && server.Current == server.B && access.Api.ExpectedClubId == server.B, "failed lease restores prior context", log);
                server.RejectLease = false;
                access.OpenBranchBeforeDatabase(server.A, "test@example.invalid").GetAwaiter().GetResult();
                Check(File.ReadAllText(Path.Combine(a, "sentinel.txt")) == "Club A data" && File.ReadAllText(Path.Combine(b, "sentinel.txt")) == "Club B data", "return to first branch preserves both data folders", log);
                // A new CloudAccess on the same root must read the branch that the first one
                // stored.
                using (var restarted = new CloudAccess(root, new CloudApi(new Server())))
                    Check(restarted.State.ClubId == server.A && restarted.Api.ExpectedClubId == server.A, "selected branch survives restart", log);
                // Simulates another device changing the active club, so the next lease returns
                // 409.
                server.Current = server.B;
                Reject(() => access.Refresh().GetAwaiter().GetResult(), "another device switch rejects stale desktop context", log);
                Check(access.State.ClubId == server.A && access.State.Revoked, "stale desktop cannot fall back to offline writes", log);
                server.Offline = true;
                // The switch count is recorded so the step after can show the offline attempt
                // reached no switch call.
                int switches = server.Switches;
                Reject(() => access.OpenBranchBeforeDatabase(server.B, "test@example.invalid").GetAwaiter().GetResult(), "switching requires internet", log);
                Check(server.Switches == switches && access.State.ClubId == server.A, "offline attempt does not change branch", log);
            }
        }
    }
}
