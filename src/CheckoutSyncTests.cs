/*
 * Builds a throwaway SQLite club with one finished session linked to cloud ids. It then runs
 * ClubService.Checkout against the in-process Server handler that answers every CloudApi request.
 * The checks cover a server rejection, a lost reply after the server recorded payment, and a retry
 * that must not pay twice. They also check that the local receipt and session use the cloud
 * totals. Local amounts in these fixtures are 100 times the cloud values: 2760000 locally against
 * 27600 on the server.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeRia {
 public static class CheckoutSyncTests {
  static void Check(bool ok,string message,List<string> log) { if(!ok)throw new Exception("FAIL CHECKOUT SYNC: "+message); log.Add("PASS CHECKOUT SYNC: "+message); }
  public static void Run(List<string> log) {
   var folder=Path.Combine(Path.GetTempPath(),"ZalmeRia-checkout-sync-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
   var server=new Server();using(var access=new CloudAccess(folder,new CloudApi(server)))
   using(var db=new Database(Path.Combine(folder,"test.sqlite"))){
    // Seeds a refresh token and an access token that expires an hour from now.
    access.State.RefreshToken="fixture";access.Api.AccessToken="fixture";access.Api.TokenExpires=DateTime.UtcNow.AddHours(1);
    var service=new ClubService(db);service.Setup("Owner","owner","password123","Club","T");
    // The product costs 100000 and one unit is added on the next line, so the local lines total
    // 100000 while the session row later claims items_amount 200000.
    service.SavePlace(0,"PS","PS","","ready");service.SaveTariff(0,"Hour",200000,60);service.SaveProduct(0,"Product","","unit",100000,0,false,0);service.OpenShift(0);
    var sid=service.StartOpen(1,1,"",1,"",0);service.AddLine(sid,1,1);
    var cloudSession=Guid.NewGuid().ToString();var cloudPlace=Guid.NewGuid().ToString();var cloudTariff=Guid.NewGuid().ToString();
    db.Run("UPDATE places SET cloud_id="+Database.Q(cloudPlace)+" WHERE id=1");db.Run("UPDATE tariffs SET cloud_id="+Database.Q(cloudTariff)+" WHERE id=1");
    // Marks the session as ended and writes final amounts directly, skipping the normal closing
    // flow.
    db.Run("UPDATE sessions SET cloud_id="+Database.Q(cloudSession)+",ended_at="+ClubService.Now+",play_amount=2560000,items_amount=200000,total_amount=2760000,amount=2560000 WHERE id="+sid);
    service.Sync=new CloudSync(db,access);service.Sync.EnsurePaymentMethods();
    // Goods is expected to return 200000, the stored session value, not the 100000 from the single
    // local line.
    Check(service.Goods(sid)==200000,"Cloud goods total wins over incomplete local lines (2000 versus 1000)",log);
    Check(ClubService.PlayAmount(service.Session(sid),ClubService.Now)==2560000,"Server finalized game amount is preserved",log);
    long card=db.Num("SELECT id FROM methods WHERE cloud_code='card'");
    // Server returns this snapshot for every action other than "session". Its amounts are in cloud
    // units.
    server.Snapshot=new{sessions=new[]{new{id=cloudSession,cabin_id=cloudPlace,tariff_id=cloudTariff,started_at=DateTime.UtcNow.AddHours(-12).ToString("o"),ended_at=DateTime.UtcNow.ToString("o"),session_type="closed",status="open",payment_status="paid",play_amount=25600,items_amount=2000,total=27600}}};
    // Reject makes the session action answer 400 with a code and a message. The test passes only
    // if that exact message reaches the caller.
    server.Reject=true;bool rejected=false;try{service.Checkout(sid,0,0,0,"",card,2760000,0,0,false);}catch(Exception ex){rejected=ex.Message=="Сумма оплат не совпадает с итогом";}
    Check(rejected &&db.Num("SELECT count(*) FROM sales")==0,"Server validation message visible; rejection does not create local receipt",log);
    // DropReply counts the payment and then throws, so the client sees a failure after the server
    // has recorded it.
    server.Reject=false;server.DropReply=true;bool uncertain=false;try{service.Checkout(sid,0,0,0,"",card,2760000,0,0,false);}catch{uncertain=true;}
    Check(uncertain && server.Payments==1 && db.Num("SELECT count(*) FROM sales")==0,"Lost response keeps payment uncertain, no invented local receipt",log);
    // Payments was already incremented before the dropped reply threw. Payments can stay 1 and
    // Paid 27600 only if this retry repeats an operation_id that Server has seen.
    service.Sync=new CloudSync(db,access);service.Checkout(sid,0,0,0,"",card,2760000,0,0,false);
    Check(server.Payments==1&&server.Paid==27600,"Checkout sends complete 27600 total to server",log);
    Check(db.Num("SELECT total FROM sales")==2760000&&db.Num("SELECT goods FROM sales")==200000,"Receipt uses the same authoritative totals",log);
    Check(db.One("SELECT status FROM sessions WHERE id="+sid).S("status")=="closed"&&db.Num("SELECT closed FROM sessions WHERE id="+sid)>0,"Confirmed cloud checkout closes local session with its closing time",log);
   }
  }
  sealed class Server:HttpMessageHandler{
   public object Snapshot;public decimal Paid;public int Payments;public bool Reject;public bool DropReply;public HashSet<string> Seen=new HashSet<string>();
   /// <summary>
   /// Deserializes the JSON envelope. The "session" action sums payment amounts and deduplicates by
   /// operation_id; any other action gets Snapshot.
   /// </summary>
   protected override async Task<HttpResponseMessage>SendAsync(HttpRequestMessage request,CancellationToken token){
    var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();var envelope=serializer.Deserialize<Dictionary<string,object>>(await request.Content.ReadAsStringAsync());
    if(Convert.ToString(envelope["action"])=="session"){
     if(Reject)return new HttpResponseMessage(HttpStatusCode.BadRequest){Content=new StringContent("{\"code\":\"P0001\",\"message\":\"Сумма оплат не совпадает с итогом\"}",Encoding.UTF8,"application/json")};
     // A repeated operation_id returns 200 with "{}" without adding to Paid or Payments.
     var payload=(Dictionary<string,object>)envelope["payload"];string operation=Convert.ToString(payload["operation_id"]);if(Seen.Contains(operation))return new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent("{}")};
     var fields=(Dictionary<string,object>)payload["payload"];foreach(var value in (System.Collections.IEnumerable)fields["payments"])Paid+=Convert.ToDecimal(((Dictionary<string,object>)value)["amount"]);Payments++;Seen.Add(operation);
     // DropReply clears itself, so only the first payment after it is set loses its reply.
     if(DropReply){DropReply=false;throw new HttpRequestException("Response lost after server committed payment");}
     return new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent("{}")};
    }
    return new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent(serializer.Serialize(Snapshot),Encoding.UTF8,"application/json")};
   }
  }
 }
}
