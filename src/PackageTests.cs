/*
 * Exercises package and open-time sessions in ClubService against a throwaway SQLite file in the
 * temp folder, then checks the cloud archive transport against a fake HTTP handler. Run builds an
 * owner, a club, a place, a package tariff and an open shift, starts sessions and compares the
 * stored minutes and amounts. Each Check appends a PASS line to the shared log or throws with the
 * test name, so the first failure ends the run. The database file is deleted in finally even when
 * a check throws.
 */
using System;using System.Collections.Generic;using System.Net;using System.Net.Http;using System.Text;using System.Threading;using System.Threading.Tasks;

namespace ZalmeRia {
 public static class PackageTests {
  static void Check(bool ok,string name,List<string> log){if(!ok)throw new Exception(name);log.Add("PASS PACKAGE: "+name);}
  public static void Run(List<string> log){
   var path=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"ZalmeRia-package-"+Guid.NewGuid()+".sqlite");
   try{using(var db=new Database(path)){
    var s=new ClubService(db);s.Setup("Owner","owner","password123","Club","T");
    s.SavePlace(0,"PS","PS","","ready");s.SaveTariff(0,"2+1",300000,180);s.OpenShift(0);
    // The new session must copy tariff 1's 180 minutes and 300000 amount at start.
    long p=s.StartPackage(1,1,0);Check(s.Session(p).N("minutes")==180&&s.Session(p).N("amount")==300000,"Package takes full duration and price",log);
    // Tariff 1 is raised to 400000 for 240 minutes and then archived; the running session must
    // keep the values it copied.
    s.SaveTariff(1,"2+1 updated",400000,240);s.Archive("tariffs",1);
    Check(s.Session(p).N("amount")==300000&&s.Session(p).N("minutes")==180,"Edit/archive preserve running package",log);
    // The retry goes to the free second place, so only the archived tariff can reject it.
    s.SavePlace(0,"PS2","PS","","ready");bool rejected=false;try{s.StartPackage(2,1,0);}catch{rejected=true;}Check(rejected,"Archived package cannot start",log);
    // A 60-minute tariff priced 200000 becomes tariff 2 and drives an open-ended session on the
    // second place.
    s.SaveTariff(0,"Hour",200000,60);long open=s.StartOpen(2,2,"",1,"",0);
    // Fifty-nine units after the start must still cost 0, and the sixtieth must cost exactly 3300.
    Check(ClubService.PlayAmount(s.Session(open),s.Session(open).N("started")+59)==0&&ClubService.PlayAmount(s.Session(open),s.Session(open).N("started")+60)==3300,"Open minute boundary and whole-tenge rounding match website",log);
    // An open session has no end, stored as 0, and its elapsed time measured at its own start is
    // 0.
    Check(s.Session(open).N("ends")==0&&ClubService.Elapsed(s.Session(open),s.Session(open).N("started"))==0,"Open time starts at zero without end",log);
   }}finally{System.IO.File.Delete(path);}
   // The handler always answers 200 with "[]", so a non-null empty array shows Request parsed the
   // body as rows. The flags show the request went out as PATCH with an Authorization header.
   var server=new Server();using(var api=new CloudApi(server){AccessToken="test-jwt"}){var rows=api.Request("/rest/v1/tariffs?id=eq."+Guid.NewGuid(),new{archived=false},new HttpMethod("PATCH")).GetAwaiter().GetResult() as object[];Check(server.Patch&&server.Authorized&&rows!=null&&rows.Length==0,"Archive transport uses authenticated PATCH and reads affected rows",log);}
  }
  /// <summary>
  /// Stub transport that remembers only the method and auth header of the last request it received.
  /// </summary>
  sealed class Server:HttpMessageHandler{
   public string Reply="[]";public bool Patch,Authorized;
   protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r,CancellationToken t){
    Patch=r.Method.Method=="PATCH";Authorized=r.Headers.Authorization!=null;
    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent(Reply,Encoding.UTF8,"application/json")});
   }
  }
 }
}
