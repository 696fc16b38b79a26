/*
 * Exercises the cloud-backed customer, bonus/pass, tournament and kitchen paths of CustomerStore
 * against an in-process fake HttpMessageHandler, and also offers the same fixture for opening the
 * real windows by hand. Both entry points build a temp folder, a local SQLite database and a
 * CloudAccess whose club id and tokens are preset, so requests carry the bearer token and branch
 * header the fake demands. Run flips the fake's public flags between steps and asserts on its
 * counters, so each check depends on the counts left by the earlier ones.
 */
using System; using System.Collections.Generic; using System.IO; using System.Net; using System.Net.Http; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization;

namespace ZalmeRia {
 /// <summary>
 /// Opens one modal window over the fixture, with kitchen taking precedence over tournament and the
 /// benefits window for the fake's single customer as the default; the nested finally blocks
 /// dispose the database before the cloud access.
 /// </summary>
 public static class CustomerCloudTests { public static void ShowBenefits(System.Windows.Window owner, bool tournament = false, bool kitchen = false) { string path=Path.Combine(Path.GetTempPath(),"ZalmeRia-benefits-ui-"+Guid.NewGuid().ToString("N")); var server=new Server(); var cloud=new CloudAccess(path,new CloudApi(server)); try { var local=new Database(Path.Combine(path,"test.sqlite")); try { cloud.State.ClubId=server.Club; cloud.State.RefreshToken="fixture"; cloud.Api.ExpectedClubId=server.Club; cloud.Api.AccessToken="fixture"; cloud.Api.TokenExpires=DateTime.UtcNow.AddHours(1); var service=new ClubService(local); service.Setup("Owner","owner","Test-pass1","Club","T"); service.Sync=new CloudSync(local,cloud); if(kitchen) new KitchenWindow(owner,new CustomerStore(service,cloud)).ShowDialog(); else if(tournament) new TournamentWindow(owner,new CustomerStore(service,cloud)).ShowDialog(); else new CustomerBenefitsWindow(owner,new CustomerStore(service,cloud),new Row{{"id",server.Customer},{"name","Демонстрационный клиент"}}).ShowDialog(); } finally { local.Dispose(); } } finally { cloud.Dispose(); } }
  public static void Run(List<string> log) {
   // Logs a PASS line per check and throws on the first failure, so nothing after a failed check
   // runs.
   Action<bool,string> Expect=(ok,name)=>{ if(!ok) throw new Exception("FAIL CLOUD CUSTOMERS: "+name); log.Add("PASS CLOUD CUSTOMERS: "+name); };
   string path=Path.Combine(Path.GetTempPath(),"ZalmeRia-cloud-customers-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); var server=new Server(); var cloud=new CloudAccess(path,new CloudApi(server));
   try { var local=new Database(Path.Combine(path,"test.sqlite")); try {
     cloud.State.ClubId=server.Club; cloud.State.RefreshToken="fixture"; cloud.Api.ExpectedClubId=server.Club; cloud.Api.AccessToken="fixture"; cloud.Api.TokenExpires=DateTime.UtcNow.AddHours(1);
     var service=new ClubService(local); service.Setup("Owner","owner","Test-pass1","Club","T"); service.Sync=new CloudSync(local,cloud); var store=new CustomerStore(service,cloud);
     // Swaps in an unrecognised role to check that Manager is false for it, then puts back the
     // saved role for the checks that follow.
     string saved=service.User.S("role"); service.User["role"]="unknown"; Expect(!service.Manager,"Unknown role cannot acquire management rights"); service.User["role"]=saved;
     // The branch-check RPC returns before the fake's read counter, so Reads equal to 1 means the
     // list made exactly one data GET.
     Expect(store.List().GetAwaiter().GetResult()[0].S("id")==server.Customer && server.Reads==1,"Authenticated branch-scoped GET reads shared customers");
     // The fake counts every save_customer POST, so two saves give Writes 2, while SavedId shows
     // the repeat carried the same customer id.
     var row=new Row{{"id",server.Customer},{"name","Updated customer"}}; store.Save(row).GetAwaiter().GetResult(); store.Save(row).GetAwaiter().GetResult(); Expect(server.Writes==2 && server.SavedId==server.Customer,"Retries keep customer identity for server upsert");
     // With Mismatch set, auth_club_id replies with a random club id; Writes staying at 2 shows
     // the branch check runs before the save command is posted.
     server.Mismatch=true; bool failed=false; try { store.Save(row).GetAwaiter().GetResult(); } catch { failed=true; } Expect(failed && server.Writes==2,"Server branch mismatch blocks write"); server.Mismatch=false;
     // While offline, every request throws HttpRequestException; besides failing, the save must
     // leave no crm_customers table in the local SQLite file.
     server.Offline=true; failed=false; try { store.Save(row).GetAwaiter().GetResult(); } catch { failed=true; } Expect(failed && local.Num("SELECT count(*) FROM sqlite_master WHERE name='crm_customers'")==0,"Offline cloud save cannot silently create a separate local directory");
     server.Offline=false; Expect(store.List().GetAwaiter().GetResult().Count==1,"Directory recovers after network return");

     // Pending bonus/pass is reused after a lost response,
     // while only a confirmed command allows the next intentional use.
     foreach(bool pass in new[]{false,true}){int before=server.Benefits; var given=new Dictionary<string,object>{{"customer_id",server.Customer},{"points",100},{"reason","Fixture"}}; server.DropBenefit=true; failed=false; try{store.BenefitCommand(pass,pass?"sell":"award",given).GetAwaiter().GetResult();}catch{failed=true;} Expect(failed && server.Benefits==before+1,"Uncertain benefit response remains pending"); var reopened=new CustomerStore(service,cloud); reopened.BenefitCommand(pass,pass?"sell":"award",given).GetAwaiter().GetResult(); Expect(server.Benefits==before+1,"Reopened form retries persisted bonus/pass identity without double charge"); reopened.BenefitCommand(pass,pass?"sell":"award",given).GetAwaiter().GetResult(); Expect(server.Benefits==before+2,"Confirmed benefit permits a new intentional operation");}
     // The fake answers any non-GET to auth_club_id with 405, so a successful create shows the
     // branch check is sent as a body-less GET.
     store.TournamentCommand("create_tournament",new Dictionary<string,object>{{"id",server.Customer},{"name","Fixture"},{"game","FC"}}).GetAwaiter().GetResult(); Expect(server.TournamentWrites==1,"Tournament creation passes read-only branch guard without 405");
     // The tournament list is a counted data GET, taking Reads from 2 to 3.
     server.TournamentWrites=0; Expect(store.TournamentRows("tournaments","").GetAwaiter().GetResult()[0].S("id")==server.Customer,"Tournament list uses authenticated branch-scoped read");
     store.TournamentCommand("start_tournament",new Dictionary<string,object>{{"tournament_id",server.Customer}}).GetAwaiter().GetResult(); Expect(server.TournamentWrites==1,"Tournament action reaches shared business command");
     // The fake's tournament handling ignores Mismatch, so only the client's branch check can keep
     // the counter at 1.
     server.Mismatch=true; failed=false; try{store.TournamentCommand("start_tournament",new Dictionary<string,object>{{"tournament_id",server.Customer}}).GetAwaiter().GetResult();}catch{failed=true;} Expect(failed && server.TournamentWrites==1,"Branch mismatch blocks tournament mutation"); server.Mismatch=false;
     // With DropKitchen set, the fake records the batch and then throws. A new CustomerStore
     // replaying prepare keeps the count at 1, so the pending operation id outlives the store
     // instance. After that reply is acknowledged, the next prepare counts as batch 2. Under
     // Mismatch, the refusal must come before any POST.
     var prepare=new Dictionary<string,object>{{"recipe_id",server.Customer},{"portions",2}}; server.DropKitchen=true; failed=false; try{store.KitchenCommand("prepare",prepare).GetAwaiter().GetResult();}catch(HttpRequestException){failed=true;} Expect(failed && server.KitchenBatches==1,"Kitchen uncertain response is retained"); new CustomerStore(service,cloud).KitchenCommand("prepare",prepare).GetAwaiter().GetResult(); Expect(server.KitchenBatches==1,"Reopened kitchen retries same batch without double stock consumption"); store.KitchenCommand("prepare",prepare).GetAwaiter().GetResult(); Expect(server.KitchenBatches==2,"Acknowledged kitchen operation permits next batch"); server.Mismatch=true; bool refused=false; try{store.KitchenCommand("prepare",prepare).GetAwaiter().GetResult();}catch{refused=true;} Expect(refused && server.KitchenBatches==2,"Kitchen rejects changed branch before mutation"); server.Mismatch=false;

     // A new club id in the state changes the branch header, so the fake no longer matches it;
     // Reads staying at 3 means no data read is made for the changed branch.
     cloud.State.ClubId=Guid.NewGuid().ToString(); failed=false; try { store.List().GetAwaiter().GetResult(); } catch { failed=true; } Expect(failed && server.Reads==3,"Old directory cannot follow a changed branch");
   } finally { local.Dispose(); } } finally { cloud.Dispose(); }
  }
  /// <summary>
  /// Public flags steer the failures the fake produces, and public counters record what reached it;
  /// KitchenIds and BenefitIds hold operation ids already applied, so a replayed id counts once.
  /// </summary>
  sealed class Server:HttpMessageHandler { public string Club=Guid.NewGuid().ToString(); public string Customer=Guid.NewGuid().ToString(); public bool Mismatch, Offline; public int Reads,Writes; public string SavedId; public int TournamentWrites;public bool DropKitchen;public int KitchenBatches;public HashSet<string> KitchenIds=new HashSet<string>();public bool DropBenefit;public int Benefits;public HashSet<string> BenefitIds=new HashSet<string>();
   protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r,CancellationToken token) {
     if(Offline) throw new HttpRequestException("Offline fixture");
     // Each request, including the branch check, needs bearer parameter "fixture" and an
     // x-ps-club-id header equal to Club, otherwise it throws rather than answering with an HTTP
     // error.
     if(r.Headers.Authorization==null || r.Headers.Authorization.Parameter!="fixture" || !System.Linq.Enumerable.Contains(r.Headers.GetValues("x-ps-club-id"),Club)) throw new Exception("Missing account/branch boundary");
     var ser=new JavaScriptSerializer(); object body;
     if(r.RequestUri.AbsolutePath.EndsWith("auth_club_id")) {
       if(r.Method!=HttpMethod.Get) return new HttpResponseMessage(HttpStatusCode.MethodNotAllowed){Content=new StringContent("{\"code\":\"25006\",\"message\":\"cannot execute SELECT FOR UPDATE in a read-only transaction\"}")};
       // The reply is Club, or a fresh random id while Mismatch is set.
       if(r.Content!=null) throw new Exception("Read-only branch RPC must have no body"); body=Mismatch?Guid.NewGuid().ToString():Club; return Ok(body);
     }
     // Data GETs need no body and a club_id=eq.<Club> filter. Any path not matched below gets the
     // customer array.
     if(r.Method==HttpMethod.Get){ if(r.Content!=null || !r.RequestUri.Query.Contains("club_id=eq."+Club)) throw new Exception("Unsafe GET"); Reads++; body=new[]{new{id=Customer,name="Test customer",phone="77000000000",archived=false}};
       if(r.RequestUri.AbsolutePath.EndsWith("customer_bonus_entries")) body=new[]{new{customer_id=Customer,balance=500,level="Постоянный гость",expires_at="16.10.2026"}};
       if(r.RequestUri.AbsolutePath.EndsWith("customer_passes")) body=new[]{new{id=Customer,name="10 часов",remaining_minutes=420,days=600,price=10000,expires=DateTime.UtcNow.AddMonths(1).ToString("o")}};
       if(r.RequestUri.AbsolutePath.EndsWith("customer_visits")) body=new object[0];
       if(r.RequestUri.AbsolutePath.EndsWith("tournaments"))body=new[]{new{id=Customer,name="Кубок клуба",game="FC",status="registration",prize=1000,scheduled_at="2026-10-16T12:00:00Z"}};
       if(r.RequestUri.AbsolutePath.EndsWith("tournament_entries"))body=new[]{new{tournament_id=Customer,name="Демонстрационный игрок",registered_at="2026-10-16T12:00:00Z"}};
       if(r.RequestUri.AbsolutePath.EndsWith("tournament_matches"))body=new object[0];
       if(r.RequestUri.AbsolutePath.EndsWith("kitchen_recipes"))body=new[]{new{id=Customer,name="Кофе",product_id=Customer,active=true,ingredients=new object[0]}};
       if(r.RequestUri.AbsolutePath.EndsWith("kitchen_batches"))body=new object[0];
       if(r.RequestUri.AbsolutePath.EndsWith("products"))body=new[]{new{id=Customer,name="Кофе",unit="шт",active=true,deleted=false}};
     } else {
       var payload=ser.Deserialize<Dictionary<string,object>>(await r.Content.ReadAsStringAsync());
       // A prepare counts only for an unseen operation_id. DropKitchen is one-shot: it is cleared
       // and throws after counting, like a reply lost after commit.
       if(r.RequestUri.AbsolutePath.EndsWith("kitchen_command")) { var b=(Dictionary<string,object>)payload["payload"]; if(Convert.ToString(payload["action"])=="prepare"){var o=Convert.ToString(b["operation_id"]);if(KitchenIds.Add(o))KitchenBatches++;if(DropKitchen){DropKitchen=false;throw new HttpRequestException("Lost kitchen reply");}} return new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent("{}")}; }
       // Bonus and pass commands share one counter and id set, with the same one-shot drop.
       if(r.RequestUri.AbsolutePath.EndsWith("customer_bonus_command")||r.RequestUri.AbsolutePath.EndsWith("customer_pass_command")) { var b=(Dictionary<string,object>)payload["payload"]; var o=Convert.ToString(b["operation_id"]); if(BenefitIds.Add(o))Benefits++; if(DropBenefit){DropBenefit=false;throw new HttpRequestException("Reply lost after commit");} return new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent("{}")}; }
       if(Convert.ToString(payload["action"])=="start_tournament" || Convert.ToString(payload["action"])=="create_tournament"){TournamentWrites++; return new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent("{}")};}
       if(Convert.ToString(payload["action"])!="save_customer") throw new Exception("Unexpected command");
       // Every save is counted, repeats included, and the id is echoed back.
       SavedId=Convert.ToString(((Dictionary<string,object>)payload["payload"])["id"]); Writes++; body=new{id=SavedId};
     } return Ok(body);
   }
   HttpResponseMessage Ok(object body){var r=new HttpResponseMessage(HttpStatusCode.OK);r.Content=new StringContent(new JavaScriptSerializer().Serialize(body));return r;}
  }
 }
}
